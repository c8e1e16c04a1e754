// Part of the ETS SDK stand-in: the host hands the add-in a device, so here a device is read
// from a small XML device file (see stubs/devices/).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Knx.Ets.Common.Types.Enumerations;
using Knx.Ets.Sdk.Product;

namespace Knx.Ets.Sdk.Project
{
  /// <summary>
  /// Reads a device: product and application program names, the parameters in index order and the
  /// dynamic section. Indexes the file doesn't list, up to its highest, get inactive placeholder
  /// parameters without access.
  /// </summary>
  public static class DeviceFile
  {
    public static Device Load(string path)
    {
      var file = new XmlDocument();
      file.Load(path);
      XmlElement root = file.DocumentElement;

      var types = new Dictionary<string, ParameterType>
      {
        ["Number"] = new ParameterType { Name = "Number" },
        ["Text"] = new ParameterType { Name = "Text" },
      };
      foreach (XmlElement typeElement in root.SelectNodes("ParameterTypes/ParameterType"))
      {
        var restriction = new ParameterTypeRestriction { Name = typeElement.GetAttribute("Name") };
        foreach (XmlElement item in typeElement.SelectNodes("Enumeration"))
          restriction.Enumerations.Add(new TypeRestrictionEnumeration
          {
            Text = item.GetAttribute("Text"),
            Value = uint.Parse(item.GetAttribute("Value"), CultureInfo.InvariantCulture),
          });
        types.Add(restriction.Name, restriction);
      }

      var listed = new SortedDictionary<int, ParameterInstanceRef>();
      foreach (XmlElement element in root.SelectNodes("Parameters/Parameter"))
      {
        ParameterType type = types[Attribute(element, "Type", "Number")];
        object defaultValue = Convert(element.GetAttribute("Default"), type);
        string id = element.GetAttribute("Id");
        string text = element.GetAttribute("Text");
        var parameterRef = new ParameterRef
        {
          Id = id,
          Name = Attribute(element, "Name", id),
          Text = text,
          Access = Enum.Parse<Access>(Attribute(element, "Access", nameof(Access.ReadWrite))),
          Parameter = new Parameter { Id = id, Text = text, Value = defaultValue, ParameterType = type },
          Value = defaultValue,
        };
        listed.Add(int.Parse(element.GetAttribute("Index"), CultureInfo.InvariantCulture), new ParameterInstanceRef
        {
          ParameterRef = parameterRef,
          Value = element.HasAttribute("Value") ? Convert(element.GetAttribute("Value"), type) : defaultValue,
          IsActive = Attribute(element, "Active", "true") == "true",
        });
      }

      var dynamic = new XmlDocument();
      dynamic.AppendChild(dynamic.ImportNode(root.SelectSingleNode("Dynamic"), true));

      var device = new Device
      {
        Description = root.GetAttribute("Description"),
        Product = new Product.Product { Name = root.GetAttribute("Product") },
        Hardware2Program = new Hardware2Program
        {
          ApplicationProgram = new ApplicationProgram { Name = root.GetAttribute("ApplicationProgram"), Dynamic = dynamic },
        },
      };

      int highestIndex = listed.Count == 0 ? -1 : listed.Keys.Max();
      for (int index = 0; index <= highestIndex; index++)
        device.ParameterInstanceRefs.Add(listed.TryGetValue(index, out var instance) ? instance : Placeholder(index, types["Number"]));

      return device;
    }

    private static string Attribute(XmlElement element, string name, string defaultValue)
    {
      return element.HasAttribute(name) ? element.GetAttribute(name) : defaultValue;
    }

    private static object Convert(string value, ParameterType type)
    {
      if (type is ParameterTypeRestriction)
        return uint.Parse(value, CultureInfo.InvariantCulture);
      if (type.Name == "Text")
        return value;
      return long.Parse(value, CultureInfo.InvariantCulture);
    }

    private static ParameterInstanceRef Placeholder(int index, ParameterType type)
    {
      string id = "placeholder-" + index.ToString(CultureInfo.InvariantCulture);
      var parameterRef = new ParameterRef
      {
        Id = id,
        Name = id,
        Text = "Placeholder",
        Access = Access.None,
        Parameter = new Parameter { Id = id, Text = "Placeholder", Value = 0L, ParameterType = type },
        Value = 0L,
      };
      return new ParameterInstanceRef { ParameterRef = parameterRef, Value = 0L, IsActive = false };
    }
  }
}
