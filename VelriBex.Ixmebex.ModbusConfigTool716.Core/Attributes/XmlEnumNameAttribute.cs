namespace VelriBex.Ixmebex.ModbusConfigTool716.Core.Attributes;

using System;

/// <summary>Names the XML form of an enumeration member.</summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class XmlEnumNameAttribute : Attribute
{
    /// <summary>Initializes a new instance with the specified XML name.</summary>
    /// <param name="name">The XML name of the enumeration member.</param>
    public XmlEnumNameAttribute(string name)
    {
        Name = name;
    }

    /// <summary>Gets the XML name of the enumeration member.</summary>
    public string Name { get; }
}
