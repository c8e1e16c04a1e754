/*
 * Adds a mapping step between building the export XML and saving it. Execute sets the progress
 * range to 0–95 for the base export. Save first runs Transform, which reports within 95–100 and
 * applies three passes in order. MapElements renames setter and value elements to the names given
 * by Mapping, RemoveUnnessaryElements deletes elements matched by the subclass's selectors, and
 * TransformSetterElementsToArrays groups repeated setter elements into arrays. The array pass
 * searches for mapped names, so it must follow the mapping pass; without a Mapping both passes do
 * nothing.
 */
using VelriBex.Ixmebex.ModbusConfigTool716.Core.Extensions;
using VelriBex.Ixmebex.ModbusConfigTool716.Core.Helper;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Devices;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;

namespace VelriBex.Ixmebex.ModbusConfigTool716.Processors.Transformation
{
  public class ConfigurationExporter : Processors.ConfigurationExporter
  {
    public Mapping Mapping {
      get;
      private set;
    }

    /// <summary>
    /// Null means no removal pass; subclasses return their own selectors.
    /// </summary>
    protected virtual string[] RemoveUnnessaryElementsXPathSelectors => null;

    public ConfigurationExporter(IDeviceService deviceService, Stream stream, OffsetSettings[] offsetSettings, Mapping mapping,
      CancellationToken cancellationToken = default(CancellationToken))
      : base(deviceService, stream, offsetSettings, cancellationToken)
    {
      Mapping = mapping;
    }

    public override void Execute()
    {
      ProgressPercentageRange = new int[] {0, 95};
      base.Execute();
    }

    protected virtual void MapElements(XmlDocument exportDocument)
    {
      if (Mapping == null)
        return;

      ReportProgressChanged(ProgressMessages.MapElements, null, InformationLevel.Default, 1);

      BaseIndexType? baseIndexType = null;
      int? offsetSettingsIndex = null;
      // Elements are handled in document order, and setters carry state forward. A setter with
      // offsetSettingsIndex selects the offset settings and clears the base index type, a setter
      // without it sets the base index type, and the following value elements are looked up with
      // that state. A value element or base-index setter that comes before any offsetSettingsIndex
      // setter makes .Value throw InvalidOperationException.
      foreach (XmlElement element in exportDocument.DocumentElement.SelectNodes(XPathSelectors.AllSettersIndexesAndRelativeOffsets).OfType<XmlElement>().ToList())
      {
        if (element.Name == "set")
        {
          if (element.HasAttribute("offsetSettingsIndex"))
          {
            offsetSettingsIndex = element.GetAttributeValue<int>("offsetSettingsIndex");
            baseIndexType = null;
          }
          else
            baseIndexType = element.GetAttributeValue<BaseIndexType>("baseIndexType");
          MapSetterElement(element, Mapping.GetSetter(offsetSettingsIndex.Value, baseIndexType));
        }
        else
        {
          Mapping.Value valueMapping;
          // An element with an index attribute is looked up by that index alone. Otherwise, after
          // setters with offsetSettingsIndex 0 and baseIndexType Block, an element with
          // relativeOffset 3 is looked up as GetValue(0, Block, 3).
          if (element.HasAttribute("index"))
            valueMapping = Mapping.GetValue(element.GetAttributeValue<int>("index"));
          else
            valueMapping = Mapping.GetValue(offsetSettingsIndex.Value, baseIndexType.Value, element.GetAttributeValue<int>("relativeOffset"));

          MapValueElement(element, valueMapping);
        }
      }
    }

    protected virtual void MapSetterElement(XmlElement element, Mapping.Setter setterMapping)
    {
      ArgumentChecker.CheckNull(setterMapping, nameof(setterMapping));

      // Move element upwards n levels if applicable
      if (element.HasAttribute("offsetSettingsIndex"))
      {
        XmlElement tmpElement = element;
        // MoveUpwardCount must have a value for these setters. With 2, the walk goes from the
        // element to its parent A and then to A's parent B, and the element is placed just before
        // B in B's parent; with 0 it stays in its own parent.
        for (int i = 0; i < setterMapping.MoveUpwardCount.Value; i++)
          tmpElement = (XmlElement)tmpElement.ParentNode;
        tmpElement.ParentNode.InsertBefore(element, tmpElement);
      }

      // baseIndexType is dropped in both branches; then the element's current parent, after any
      // move, takes the mapped setter name.
      element.RemoveAttribute("baseIndexType");

      // Map
      ((XmlElement)element.ParentNode).Rename(setterMapping.MappedElementName);

      // Rewrite offset ids to one-based or remove unnessary entity
      if (element.HasAttribute("offsetSettingsIndex"))
        element.ParentNode.RemoveChild(element);
      else
      {
        // The element returned by Rename is the one the attribute changes are applied to.
        element = element.Rename("index");

        element.RenameAttribute("baseIndex", "value");
        // Converts the zero-based base index to one-based: baseIndex 0 becomes value 1.
        element.SetAttributeValue("value", element.GetAttributeValue<int>("value") + 1);
      }
    }

    protected virtual void MapValueElement(XmlElement element, Mapping.Value valueMapping)
    {
      // Without a mapping the element is left as it is, id attributes included.
      if (valueMapping == null)
        return;

      // Remove ids
      element.RemoveAttribute("index");
      element.RemoveAttribute("relativeOffset");

      // Map
      element = element.Rename(valueMapping.MappedElementName);

      if (valueMapping.ReferencedEnumeration != null)
      {
        // The value is read as an unsigned integer. If the enumeration has no item for it, the
        // value stays unchanged; otherwise it is replaced by the item's mapped value.
        Mapping.EnumerationItem enumerationItem = valueMapping.ReferencedEnumeration.GetItem(element.GetAttributeValue<uint>("value"));
        if (enumerationItem != null)
          element.SetAttributeValue("value", enumerationItem.MappedValue);
      }
    }

    protected virtual void RemoveUnnessaryElements(XmlDocument exportDocument)
    {
      // Remove uneccessary items
      if (RemoveUnnessaryElementsXPathSelectors == null || RemoveUnnessaryElementsXPathSelectors.Length == 0)
        return;

      ReportProgressChanged(ProgressMessages.RemoveUnnessaryElements, null, InformationLevel.Default, 1);

      // Each selector runs on the document left by the previous ones, and its matches are copied
      // to a list before removal.
      foreach (string xPathSelector in RemoveUnnessaryElementsXPathSelectors)
        foreach (XmlElement element in exportDocument.DocumentElement.SelectNodes(xPathSelector).OfType<XmlElement>().ToList())
          element.ParentNode.RemoveChild(element);
    }

    protected virtual void TransformSetterElementsToArrays(XmlDocument exportDocument)
    {
      if (Mapping == null)
        return;

      ReportProgressChanged(ProgressMessages.TransformSetterElementsToArrays, null, InformationLevel.Default, 1);

      foreach (Mapping.Setter setter in Mapping.GetSettersWithArrayNames())
      {
        XmlElement oldElementParent = null;
        XmlElement arrayElement = null;
        foreach (XmlElement element in exportDocument.DocumentElement.SelectNodes(string.Format(System.Globalization.CultureInfo.InvariantCulture, XPathSelectors.AllElementsWithName, setter.MappedElementName)).OfType<XmlElement>().ToList())
        {
          // Matches with the same parent in document order share one array, and a new parent
          // starts a new one. Two matches under P1 and one under P2 give P1 one array of two items
          // and P2 an array of its own.
          if (element.ParentNode != oldElementParent)
            arrayElement = null;
          // Recorded before the move below, so the next match under the same original parent still
          // joins this group even though this element now sits in the array.
          oldElementParent = (XmlElement)element.ParentNode;

          if (arrayElement == null)
          {
            // A parent already named like the array is reused instead of nesting a new array
            // inside it.
            if (element.ParentNode.Name == setter.ArrayName)
              arrayElement = (XmlElement)element.ParentNode;
            else
            {
              arrayElement = exportDocument.CreateElement(setter.ArrayName);
              // The new array takes the place of the group's first element.
              element.ParentNode.InsertBefore(arrayElement, element);
            }
          }

          arrayElement.AppendChild(element);
          // The JSON writer turns an element whose first child is an array item into an array.
          element.Rename(Common.ElementNames.ArrayItem);
        }
      }
    }

    protected override void Save(XmlDocument exportDocument)
    {
      // The document is transformed before it is written out.
      Transform(exportDocument);
      base.Save(exportDocument);
    }

    protected virtual void Transform(XmlDocument exportDocument)
    {
      ProgressPercentageRange = new int[] {95, 100};
      ReportProgressChanged(ProgressMessages.StartTransform, null, InformationLevel.Default, 0, 0);

      MapElements(exportDocument);
      RemoveUnnessaryElements(exportDocument);
      TransformSetterElementsToArrays(exportDocument);

      ReportProgressChanged(ProgressMessages.TransformCompleted, null, InformationLevel.Default, 0, 100);
    }

    public static class ProgressMessages
    {
      public const string MapElements = "Mapping XML elements...";
      public const string RemoveUnnessaryElements = "Removing unnessary XML elements...";
      public const string StartTransform = "Transforming export...";
      public const string TransformCompleted = "Transformation has been completed.";
      public const string TransformSetterElementsToArrays = "Transforming setter XML elements to arrays...";
    }
  }
}
