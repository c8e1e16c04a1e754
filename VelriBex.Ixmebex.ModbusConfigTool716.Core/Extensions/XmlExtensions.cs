namespace VelriBex.Ixmebex.ModbusConfigTool716.Core.Extensions;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Xml;
using VelriBex.Ixmebex.ModbusConfigTool716.Core.Helper;

/// <summary>Provides extension methods for <see cref="XmlNode" />.</summary>
public static class XmlExtensions
{
    /// <summary>Gets the value of the attribute with the specified name within the specified XML element.</summary>
    /// <param name="element">The XML element that contains the attribute with the specified <paramref name="name" />.</param>
    /// <param name="name">The name of the attribute within the specified <paramref name="element" />.</param>
    /// <returns>The value of the attribute with the specified name within the specified XML element.</returns>
    /// <exception cref="ArgumentException">
    ///   <para><paramref name="element" /> doesn't contain an attribute with the specified <paramref name="name" />.</para>
    ///   <para>-or-</para>
    ///   <para><paramref name="name" /> is an empty string.</para>
    /// </exception>
    /// <exception cref="ArgumentNullException">
    ///   <para><paramref name="element" /> is <see langword="null" /> (<b>Nothing</b> in Visual Basic).</para>
    ///   <para>-or-</para>
    ///   <para><paramref name="name" /> is <see langword="null" /> (<b>Nothing</b> in Visual Basic).</para>
    /// </exception>
    public static string GetAttributeValue(this XmlElement element, string name)
    {
        ArgumentChecker.CheckNull(element, "element");
        ArgumentChecker.CheckStringNullOrEmpty(name, "name");
        if (!element.HasAttribute(name))
        {
            throw new ArgumentException("The specified XML element doesn't contain an XML attribute with the name " + name + ".", "name");
        }

        // HasAttribute was checked above, so the indexer returns a node here and .Value can be
        // read.
        return element.Attributes[name].Value;
    }

    /// <summary>Gets the value of the attribute with the specified name within the specified XML element.</summary>
    /// <typeparam name="T">The type of the attribute within the specified <paramref name="element" />.</typeparam>
    /// <param name="element">The XML element that contains the attribute with the specified <paramref name="name" />.</param>
    /// <param name="name">The name of the attribute within the specified <paramref name="element" />.</param>
    /// <returns>The value of the attribute with the specified name within the specified XML element.</returns>
    /// <exception cref="ArgumentException">
    ///   <para><paramref name="element" /> doesn't contain an attribute with the specified <paramref name="name" />.</para>
    ///   <para>-or-</para>
    ///   <para><paramref name="name" /> is an empty string.</para>
    /// </exception>
    /// <exception cref="ArgumentNullException">
    ///   <para><paramref name="element" /> is <see langword="null" /> (<b>Nothing</b> in Visual Basic).</para>
    ///   <para>-or-</para>
    ///   <para><paramref name="name" /> is <see langword="null" /> (<b>Nothing</b> in Visual Basic).</para>
    /// </exception>
    public static T GetAttributeValue<T>(this XmlElement element, string name)
    {
        return (T)element.GetAttributeValue(name, typeof(T));
    }

    /// <summary>Gets the value of the attribute with the specified name within the specified XML element.</summary>
    /// <param name="element">The XML element that contains the attribute with the specified <paramref name="name" />.</param>
    /// <param name="name">The name of the attribute within the specified <paramref name="element" />.</param>
    /// <param name="type">The type of the attribute within the specified <paramref name="element" />.</param>
    /// <returns>The value of the attribute with the specified name within the specified XML element.</returns>
    /// <exception cref="ArgumentException">
    ///   <para><paramref name="element" /> doesn't contain an attribute with the specified <paramref name="name" />.</para>
    ///   <para>-or-</para>
    ///   <para><paramref name="name" /> is an empty string.</para>
    /// </exception>
    /// <exception cref="ArgumentNullException">
    ///   <para><paramref name="element" /> is <see langword="null" /> (<b>Nothing</b> in Visual Basic).</para>
    ///   <para>-or-</para>
    ///   <para><paramref name="name" /> is <see langword="null" /> (<b>Nothing</b> in Visual Basic).</para>
    ///   <para>-or-</para>
    ///   <para><paramref name="type" /> is <see langword="null" /> (<b>Nothing</b> in Visual Basic).</para>
    /// </exception>
    public static object GetAttributeValue(this XmlElement element, string name, Type type)
    {
        // type is checked here because the string overload below validates only element and name.
        ArgumentChecker.CheckNull(type, "type");
        var value = element.GetAttributeValue(name);
        if (type.IsEnum)
        {
            // Enum names match case-insensitively, so "auto" and "Auto" parse to the same member.
            return Enum.Parse(type, value, true);
        }

        if (type == typeof(IPAddress))
        {
            return IPAddress.Parse(value);
        }

        // Only the exact spellings that Convert.ToString writes for bool in SetAttributeValue are
        // treated as booleans, so "True" can also convert to a numeric type as 1.
        if ((value == "False") || (value == "True"))
        {
            return Convert.ChangeType(bool.Parse(value), type, CultureInfo.InvariantCulture);
        }

        // The invariant culture matches SetAttributeValue, so numbers round-trip with '.' as
        // decimal separator regardless of the user's locale.
        return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }

    /// <summary>Gets the index of the specified child XML element by element name.</summary>
    /// <param name="element">The element whose child to get the index of.</param>
    /// <param name="childElement">The child element to get the index of.</param>
    /// <param name="considerSingularElements">
    ///   <para>
    ///     <see langword="true" /> to calculate and return the index of XML elements with a name that exists only once within
    ///     <paramref name="element" />; otherwise, <see langword="false" />.
    ///   </para>
    /// </param>
    /// <returns>The index of the specified child XML element by element name.</returns>
    public static int IndexOfByName(this XmlElement element, XmlElement childElement, bool considerSingularElements)
    {
        // A null child gives -1 rather than an exception, the same result as "not found".
        if (childElement == null)
        {
            return -1;
        }

        // The element name is used as an XPath expression relative to element, so only direct
        // children with that name are matched.
        var childElements = element.SelectNodes(childElement.Name);
        if (childElements.Count == 0)
        {
            return -1;
        }

        // A name that occurs once has no index to tell it apart; it returns -1 unless the caller
        // asks for 0.
        if (childElements.Count == 1)
        {
            if (!considerSingularElements)
            {
                return -1;
            }

            return 0;
        }

        // Returns the position among same-named siblings only, not among all children.
        for (var i = 0; i < childElements.Count; i++)
        {
            if (childElements.Item(i) == childElement)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>Renames the specified XML element and considers descendents.</summary>
    /// <param name="element">The XML element to rename.</param>
    /// <param name="newName">The new name of the specified <paramref name="element" />.</param>
    /// <returns>The renamed XML element.</returns>
    /// <exception cref="ArgumentException">
    ///   <para><paramref name="newName" /> is an empty string.</para>
    /// </exception>
    /// <exception cref="ArgumentNullException">
    ///   <para><paramref name="element" /> is <see langword="null" /> (<b>Nothing</b> in Visual Basic).</para>
    ///   <para>-or-</para>
    ///   <para><paramref name="newName" /> is <see langword="null" /> (<b>Nothing</b> in Visual Basic).</para>
    /// </exception>
    public static XmlElement Rename(this XmlElement element, string newName)
    {
        ArgumentChecker.CheckNull(element, "element");
        ArgumentChecker.CheckStringNullOrEmpty(newName, "newName");
        // Same name returns the original element untouched; no new node is created.
        if (element.Name == newName)
        {
            return element;
        }

        // The element must have a parent (the document itself for the root element); the new element
        // is created in the same document so nodes can be moved into it.
        var renamedElement = element.OwnerDocument.CreateElement(newName);
        // Attributes are copied into a list first because appending one to another element removes
        // it from this live collection, which would break the enumeration.
        var attributes = new List<XmlAttribute>();
        foreach (XmlAttribute attrib in element.Attributes)
        {
            attributes.Add(attrib);
        }

        foreach (var attribute in attributes)
        {
            renamedElement.Attributes.Append(attribute);
        }

        // Same reason for child nodes: AppendChild moves each node out of element.ChildNodes.
        var nodes = new List<XmlNode>();
        foreach (XmlNode childNode in element.ChildNodes)
        {
            nodes.Add(childNode);
        }

        foreach (var node in nodes)
        {
            renamedElement.AppendChild(node);
        }

        // ReplaceChild keeps the renamed element at the original position among its siblings.
        // Callers must use the returned element, since the old one is detached.
        element.ParentNode.ReplaceChild(renamedElement, element);
        return renamedElement;
    }

    /// <summary>Renames the specified attribute within the specified XML element.</summary>
    /// <param name="element">The XML element whose attribute to rename.</param>
    /// <param name="name">The name of the attribute within the specified <paramref name="element" />.</param>
    /// <param name="newName">The new name of the attribute with the specified <paramref name="name" /> within <paramref name="element" />.</param>
    /// <returns>The renamed attribute.</returns>
    /// <exception cref="ArgumentException">
    ///   <para><paramref name="element" /> doesn't contain an attribute with the specified <paramref name="name" />.</para>
    /// </exception>
    /// <exception cref="ArgumentNullException">
    ///   <para><paramref name="element" /> is <see langword="null" /> (<b>Nothing</b> in Visual Basic).</para>
    ///   <para>-or-</para>
    ///   <para><paramref name="name" /> is <see langword="null" /> (<b>Nothing</b> in Visual Basic).</para>
    ///   <para>-or-</para>
    ///   <para><paramref name="newName" /> is <see langword="null" /> (<b>Nothing</b> in Visual Basic).</para>
    /// </exception>
    public static XmlAttribute RenameAttribute(this XmlElement element, string name, string newName)
    {
        ArgumentChecker.CheckNull(element, "element");
        ArgumentChecker.CheckStringNullOrEmpty(name, "name");
        ArgumentChecker.CheckStringNullOrEmpty(newName, "newName");
        if (!element.HasAttribute(name))
        {
            throw new ArgumentException("The specified XML element doesn't contain an XML attribute with the name " + name + ".", "name");
        }

        // The value is copied to the new name before the old attribute is removed. The new
        // attribute goes where SetAttribute puts it, not in the old position.
        element.SetAttribute(newName, element.GetAttribute(name));
        element.RemoveAttribute(name);
        // The returned node is the attribute now stored under newName.
        return element.GetAttributeNode(newName);
    }

    /// <summary>Sets the value of the attribute with the specified name.</summary>
    /// <param name="element">The XML element whose attribute to set the value.</param>
    /// <param name="name">The name of the attribute within the specified <paramref name="element" />.</param>
    /// <param name="value">The value to set.</param>
    /// <exception cref="ArgumentNullException">
    ///   <para><paramref name="element" /> is <see langword="null" /> (<b>Nothing</b> in Visual Basic).</para>
    ///   <para>-or-</para>
    ///   <para><paramref name="name" /> is <see langword="null" /> (<b>Nothing</b> in Visual Basic).</para>
    /// </exception>
    public static void SetAttributeValue(this XmlElement element, string name, object value)
    {
        ArgumentChecker.CheckNull(element, "element");
        ArgumentChecker.CheckStringNullOrEmpty(name, "name");
        // A null value is written as an empty string. Booleans are written as "True"/"False",
        // which GetAttributeValue recognises.
        element.SetAttribute(name, Convert.ToString(value, CultureInfo.InvariantCulture));
    }
}
