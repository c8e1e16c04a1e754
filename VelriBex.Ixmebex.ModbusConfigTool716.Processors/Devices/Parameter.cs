/*
 * Immutable description of one device parameter: its position, reference id, snake-case name,
 * value type and access type, all set once by the constructor.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using VelriBex.Ixmebex.ModbusConfigTool716.Core.Helper;

namespace VelriBex.Ixmebex.ModbusConfigTool716.Processors.Devices
{
  public class Parameter
  {
    public AccessType AccessType {
      get;
      private set;
    }

    public int Index {
      get;
      private set;
    }

    public string Name {
      get;
      private set;
    }

    public string ReferenceId
    {
      get;
      private set;
    }

    public Type Type {
      get;
      private set;
    }

    /// <summary>
    /// Rejects a null or empty reference id or name and a null type; the index is stored without a
    /// range check.
    /// </summary>
    public Parameter(int index, string referenceId, string name, Type type, AccessType accessType)
    {
      ArgumentChecker.CheckStringNullOrEmpty(referenceId, nameof(referenceId));
      ArgumentChecker.CheckStringNullOrEmpty(name, nameof(name));
      ArgumentChecker.CheckNull(type, nameof(type));

      Index = index;
      ReferenceId = referenceId;
      Name = name;
      Type = type;
      AccessType = accessType;
    }

    [ExcludeFromCodeCoverage]
    public override string ToString()
    {
      // AccessType is not part of the text.
      return $"{nameof(Index)} = {Index}, {nameof(ReferenceId)} = {ReferenceId}, " +
        $"{nameof(Name)} = {Name}, {nameof(Type)} = {Type}";
    }
  }
}
