// Stand-in for the ETS SDK's product (catalog) types: only the members the add-in calls.
using System.Collections.Generic;
using System.Xml;
using Knx.Ets.Common.Types.Enumerations;

namespace Knx.Ets.Sdk.Product
{
  public class Product
  {
    public string Name { get; set; }

    public override string ToString() => Name;
  }

  public class ApplicationProgram
  {
    public string Name { get; set; }

    /// <summary>The dynamic section of the application program (channels, blocks, conditions).</summary>
    public XmlDocument Dynamic { get; set; }
  }

  public class Hardware2Program
  {
    public ApplicationProgram ApplicationProgram { get; set; }
  }

  public class ParameterType
  {
    public string Name { get; set; }
  }

  public class ParameterTypeRestriction : ParameterType
  {
    public List<TypeRestrictionEnumeration> Enumerations { get; } = new List<TypeRestrictionEnumeration>();
  }

  public class TypeRestrictionEnumeration
  {
    public string Text { get; set; }

    public uint Value { get; set; }
  }

  public class Parameter
  {
    public string Id { get; set; }

    public string Text { get; set; }

    /// <summary>The default value; its runtime type is the parameter's value type.</summary>
    public object Value { get; set; }

    public ParameterType ParameterType { get; set; }
  }

  public class ParameterRef
  {
    public string Id { get; set; }

    public string Name { get; set; }

    public string Text { get; set; }

    public Access Access { get; set; }

    public Parameter Parameter { get; set; }

    /// <summary>The default value.</summary>
    public object Value { get; set; }
  }
}
