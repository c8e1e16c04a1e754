/*
 * Builds an XML mapping document for the device's read-write parameters and saves it to the
 * constructor's stream. A first pass over the parameter instance references collects each
 * restriction type once by name and writes its enumeration items with snake-case mapped values; an
 * empty Setters section follows. A second pass writes one RelativeValue or AbsoluteValue element
 * per distinct key, derived from the parameter's position through the offset settings. Each
 * element's Context attribute comes from AddConditionContexts, which reads the when conditions of
 * the device's dynamic configuration that refer to the parameter. Progress runs 0 to 49 in the
 * first pass and 50 to 99 in the second.
 */
using Knx.Ets.Common.Types.Enumerations;
using Knx.Ets.Sdk.Product;
using Knx.Ets.Sdk.Project;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using VelriBex.Ixmebex.ModbusConfigTool716.Core.Extensions;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Devices;
using Parameter = Knx.Ets.Sdk.Product.Parameter;

namespace VelriBex.Ixmebex.ModbusConfigTool716.Processors.DebugExporters
{
    [ExcludeFromCodeCoverage]
    public class StandardMappingExporter : Processor
    {
        #region # static class ProgressMessages...
        /// <summary>
        /// Message templates for ReportProgressChanged; SkipParameterForValueMapping takes the
        /// value key as {0} and the parameter ref id as {1}.
        /// </summary>
        public static class ProgressMessages
        {
            public const String CheckParameterForEnumerationMapping = "Checking parameter \"{0}\" for enumeration mapping...";
            public const String CheckParameterForValueMapping = "Checking parameter \"{0}\" for value mapping...";
            public const String ExecutionCompleted = "Export has been completed.";
            public const String ExportEnumerationMapping = "Exporting enumeration mapping \"{0}\"...";
            public const String ExportValueMapping = "Exporting value mapping \"{0}\"...";
            public const String SkipParameterForValueMapping = "Skipping parameter {0} (\"{1}\") for value mapping as it has been exported already...";
            public const String StartExecution = "Exporting standard mapping for the parameters of the ETS device...";
        }
        #endregion

        #region # [+] public StandardMappingExporter(...)
        public StandardMappingExporter(IDeviceService deviceService, Stream stream, OffsetSettings[] offsetSettings, CancellationToken cancellationToken = default) : base(deviceService, stream, offsetSettings, cancellationToken)
        {
        }
        #endregion               

        #region # [+] public void Execute()
        public override void Execute()
        {
            CancellationToken.ThrowIfCancellationRequested();

            // start execution
            ReportProgressChanged(ProgressMessages.StartExecution, null, InformationLevel.Default, 0, 0, true);
            // Parameters are read before the device's collection is walked and before the dynamic
            // configuration is requested.
            DeviceService.ReadParameters();

            XmlDocument mappingDocument = new XmlDocument();
            mappingDocument.AppendChild(mappingDocument.CreateXmlDeclaration("1.0", Encoding.UTF8.WebName, null));
            // Sections are appended to Mapping in a fixed order: comment, Enumerations, comment,
            // Setters, comment, Values.
            XmlElement rootElement = (XmlElement)mappingDocument.AppendChild(mappingDocument.CreateElement("Mapping"));

            ParameterInstanceRefCollection parameterInstanceRefs = ((DeviceService)DeviceService).Device.ParameterInstanceRefs;
            rootElement.AppendChild(mappingDocument.CreateComment("\r\n    All enumeration mappings are placed in the following section. \r\n    Please note, that all values and mapped values within an enumeration mapping must be unique \r\n    (this is also verified via XML schema file \"Mapping.xsd\"). \r\n  "));

            // Starts at -1 because it is incremented at the top of the loop, before any continue.
            // It therefore equals the position of the current parameter, skipped ones included.
            Int32 iteratorIndex = -1;
            // Keyed by restriction type name; the sorted dictionary makes Enumeration elements
            // come out ordered by name. When several parameters share a type, only the first one's
            // items are kept.
            SortedDictionary<String, TypeRestrictionEnumeration[]> enumerations = new SortedDictionary<String, TypeRestrictionEnumeration[]>();

            foreach (ParameterInstanceRef parameterInstanceRef in parameterInstanceRefs)
            {
                CancellationToken.ThrowIfCancellationRequested();

                iteratorIndex++;
                Int32 progress = iteratorIndex * 100 / parameterInstanceRefs.Count;
                // The first pass fills the lower half of the bar: row 10 of 20 gives 50, halved to
                // 25.
                progress /= 2;

                ParameterRef parameterRef = parameterInstanceRef.ParameterRef;
                Parameter parameter = parameterRef.Parameter;
                ReportProgressChanged(ProgressMessages.CheckParameterForEnumerationMapping, new Object[] { parameterRef.Id }, InformationLevel.Default, 0, progress);

                // Only read-write parameters take part, here and in the value pass below.
                if (parameterRef.Access != Access.ReadWrite)
                    continue;

                if (parameter.ParameterType is ParameterTypeRestriction parameterTypeRestriction)
                {
                    if (!enumerations.ContainsKey(parameterTypeRestriction.Name))
                    {
                        enumerations.Add(parameterTypeRestriction.Name, parameterTypeRestriction.Enumerations.OfType<TypeRestrictionEnumeration>().ToArray());
                    }
                }
            }

            XmlElement enumerationsElement = (XmlElement)rootElement.AppendChild(mappingDocument.CreateElement("Enumerations"));

            foreach (KeyValuePair<String, TypeRestrictionEnumeration[]> enumeration in enumerations)
            {
                ReportProgressChanged(ProgressMessages.ExportEnumerationMapping, new Object[] { enumeration.Key });

                // EnumerationElement
                XmlElement enumerationElement = (XmlElement)enumerationsElement.AppendChild(mappingDocument.CreateElement("Enumeration"));
                // Id is the restriction type name, which value elements later cite in
                // EnumerationReference.
                enumerationElement.SetAttributeValue("Id", enumeration.Key);

                foreach (TypeRestrictionEnumeration typeRestrictionEnumeration in enumeration.Value)
                {
                    XmlElement itemElement = (XmlElement)enumerationElement.AppendChild(mappingDocument.CreateElement("Item"));
                    // Value is the numeric enumeration value; MappedValue is its symbolic name.
                    itemElement.SetAttributeValue("Value", typeRestrictionEnumeration.Value);

                    // the following conversion is necessary, because typeRestrictionEnumeration.Text is the raw value with spaces and stuff like that
                    String mappedValue = typeRestrictionEnumeration.Text.ConvertToSnakeCase(true);
                    // Falls back to the raw text when the conversion yields null or empty, so
                    // MappedValue is empty only if Text itself is.
                    mappedValue = !String.IsNullOrEmpty(mappedValue) ? mappedValue : typeRestrictionEnumeration.Text;
                    itemElement.SetAttributeValue("MappedValue", mappedValue);
                }
            }

            rootElement.AppendChild(mappingDocument.CreateComment("\r\n    All setter mappings are placed in the following section. \r\n    Please note, that the mapped XML element names must be unique across the whole file. \r\n  "));
            // Written empty; this exporter produces no setter mappings.
            rootElement.AppendChild(mappingDocument.CreateElement("Setters"));
            rootElement.AppendChild(mappingDocument.CreateComment("\r\n    All value mappings are placed in the following section. \r\n    An absolute value maps an absolute index to the corresponding XML element name. \r\n    A relative value maps an offset settings index, base index type, base index and relative offset to the corresponding XML element name. \r\n    Please note, that the mapped XML element names including the context (and the offset settings \r\n    index for relative values) must be unique for absolute and relative values. \r\n    (this is also verified via XML schema file \"Mapping.xsd\"). \r\n    \r\n    To ensure uniqueness there are two different possibilities: \r\n    1. Make sure that the mapped XML element name is unique across the whole file. \r\n    2. If the same mapped XML element names are used, the context must be specified to identify the value regarding values that have been read previously. \r\n       The context must be in the format: \"name_1=v_1,v_2,...,v_n;name_2=values;...;name_n=values\". \r\n       Sometimes, it's necessary to clear values that have been read previously (because they are not read for each object). \r\n       This can be done via the ContextToClear attribute. The context to clear must be in the format: \"name_1;name_2;...;name_n\". \r\n  "));

            // value mapping

            XmlDocument dynamicConfiguration = DeviceService.GetDynamicConfiguration();

            // The dynamic configuration fetched just above is searched per parameter for
            // conditions that fill the Context attribute.
            XmlElement valuesElement = (XmlElement)rootElement.AppendChild(mappingDocument.CreateElement("Values"));

            // Reset so the second pass sees the same positions as the first, which
            // GetOffsetSettingsIndex takes as absolute indexes.
            iteratorIndex = -1;
            // Keys already written: @5 for absolute index 5, or 0-Block:3 for a relative value.
            // The first parameter reaching a key wins, and later ones are only reported as
            // skipped.
            HashSet<String> exportedValueMappings = new HashSet<String>();

            // A typed sequence for the LINQ lookups in AddConditionContexts, created once rather than
            // per parameter.
            IEnumerable<ParameterInstanceRef> parameterInstanceRefsAsIEnumerable = parameterInstanceRefs.Cast<ParameterInstanceRef>();

            foreach (ParameterInstanceRef parameterInstanceRef in parameterInstanceRefs)
            {
                CancellationToken.ThrowIfCancellationRequested();

                iteratorIndex++;
                Int32 progress = iteratorIndex * 100 / parameterInstanceRefs.Count;
                // The second pass fills the upper half: row 10 of 20 gives 50, then 50 / 2 + 50 =
                // 75.
                progress = progress / 2 + 50;

                ParameterRef parameterRef = parameterInstanceRef.ParameterRef;
                Parameter parameter = parameterRef.Parameter;
                ReportProgressChanged(ProgressMessages.CheckParameterForValueMapping, new Object[] { parameterRef.Id }, InformationLevel.Default, 0, progress);

                if (parameterRef.Access != Access.ReadWrite)
                    continue;

                // Stays empty for non-restriction types, which then get no EnumerationReference
                // attribute.
                String enumerationReference = "";

                if (parameter.ParameterType is ParameterTypeRestriction parameterTypeRestriction)
                    enumerationReference = parameterTypeRestriction.Name;

                // A negative index means no offset settings cover this position, so an absolute
                // value is written instead of a relative one.
                Int32 offsetSettingsIndex = GetOffsetSettingsIndex(iteratorIndex);
                XmlElement valueElement;
                String valueMappingKey, context, mappedElementName;


                if (offsetSettingsIndex >= 0)
                {
                    OffsetSettings offsetSettings = OffsetSettings[offsetSettingsIndex];

                    BaseIndexType baseIndexType; Int32 relativeOffset = -1;

                    if (offsetSettings.CheckIsBlockRelative(iteratorIndex))
                    {
                        baseIndexType = BaseIndexType.Block;
                        relativeOffset = offsetSettings.GetBlockRelativeOffset(iteratorIndex);
                    }

                    else
                    {
                        baseIndexType = BaseIndexType.Object;
                        relativeOffset = offsetSettings.GetObjectRelativeOffset(iteratorIndex);
                    }

                    // Settings index 0 with block-relative offset 3 gives key 0-Block:3. Any later
                    // parameter producing the same key is skipped, so repeated blocks or objects
                    // yield one element.
                    valueMappingKey = String.Format(CultureInfo.InvariantCulture, "{0}-{1}:{2}", offsetSettingsIndex, baseIndexType, relativeOffset);

                    if (exportedValueMappings.Contains(valueMappingKey))
                    {
                        ReportProgressChanged(ProgressMessages.SkipParameterForValueMapping, new Object[] { valueMappingKey, parameterRef.Id });
                        continue;
                    }

                    ReportProgressChanged(ProgressMessages.ExportValueMapping, new Object[] { valueMappingKey });

                    // ValueElement
                    valueElement = (XmlElement)valuesElement.AppendChild(mappingDocument.CreateElement("RelativeValue"));
                    valueElement.SetAttributeValue("OffsetSettingsIndex", offsetSettingsIndex);
                    valueElement.SetAttributeValue("BaseIndexType", baseIndexType);
                    valueElement.SetAttributeValue("RelativeOffset", relativeOffset);
                }

                else
                {
                    // The @ prefix keeps absolute keys apart from relative ones, which start with
                    // the non-negative settings index.
                    valueMappingKey = String.Format(CultureInfo.InvariantCulture, "@{0}", iteratorIndex);

                    if (exportedValueMappings.Contains(valueMappingKey))
                    {
                        ReportProgressChanged(ProgressMessages.SkipParameterForValueMapping, new Object[] { valueMappingKey, parameterRef.Id });
                        continue;
                    }

                    ReportProgressChanged(ProgressMessages.ExportValueMapping, new Object[] { valueMappingKey });

                    // ValueElement
                    valueElement = (XmlElement)valuesElement.AppendChild(mappingDocument.CreateElement("AbsoluteValue"));
                    valueElement.SetAttributeValue("Index", iteratorIndex);
                }

                context = "";

                // Finds every ParameterRefRef naming this parameter ref directly inside a when
                // element, at any depth of the configuration.
                XmlNodeList conditionParameterRefRefs = dynamicConfiguration.SelectNodes("//when/ParameterRefRef[@RefId='" + parameterRef.Id + "']");
                // Entries are collected under parameter.Id, and only that entry is read below.
                Dictionary<String, List<String>> contexts = new Dictionary<String, List<String>>();

                foreach (XmlNode conditionParameterRefRef in conditionParameterRefRefs)
                {
                    AddConditionContexts(conditionParameterRefRef, parameterInstanceRefsAsIEnumerable, contexts, parameter);
                }

                // Entries are joined with semicolons, giving a form like a=x,y;b=z. With no
                // matching conditions, Context is written as an empty string.
                if (contexts.ContainsKey(parameter.Id))
                    context = String.Join(";", contexts[parameter.Id]);

                valueElement.SetAttributeValue("Context", context);
                mappedElementName = parameter.Text.ConvertToSnakeCase(false);
                // Same fallback as for enumeration items: the raw parameter text is used when the
                // snake-case conversion gives nothing.
                mappedElementName = !String.IsNullOrEmpty(mappedElementName) ? mappedElementName : parameter.Text;
                valueElement.SetAttributeValue("MappedElementName", mappedElementName);

                if (!String.IsNullOrEmpty(enumerationReference))
                    valueElement.SetAttributeValue("EnumerationReference", enumerationReference);

                // Recorded only after the element is complete, so the skip checks above see only
                // keys already written.
                exportedValueMappings.Add(valueMappingKey);
            }

            // Nothing reaches the stream until this point, so a cancellation during either pass
            // leaves it untouched.
            mappingDocument.Save(Stream);
            ReportProgressChanged(ProgressMessages.ExecutionCompleted, null, InformationLevel.Default, 0, 100, true);
        }

        /// <summary>
        /// Adds context entries for one ParameterRefRef found under a when element. The when's
        /// parent is the selector whose ParamRefId names the tested parameter. The test attribute
        /// becomes a predicate over that parameter's enumeration values, and the matching entries
        /// form one entry under contexts[parameter.Id]. If the selector itself sits inside a when,
        /// the method calls itself with the selector in place of the ParameterRefRef, so outer
        /// conditions add their entries after the inner ones.
        /// </summary>
        private void AddConditionContexts(XmlNode conditionParameterRefRef, IEnumerable<ParameterInstanceRef> parameterInstanceRefsAsIEnumerable, Dictionary<String, List<String>> contexts, Parameter parameter)
        {
            XmlElement conditionElement = conditionParameterRefRef.ParentNode as XmlElement;
            XmlElement selectorElement = conditionElement.ParentNode as XmlElement;

            // A default branch has no test, and so adds no entry of its own.
            String test = conditionElement.GetAttribute("test");
            String paramRefIdAttribute = selectorElement.GetAttributeValue("ParamRefId");
            // ParamRefId must name a parameter ref of the device; otherwise FirstOrDefault yields
            // null and the next line throws NullReferenceException.
            ParameterInstanceRef refParameterInstanceRef = parameterInstanceRefsAsIEnumerable.Where(x => x.ParameterRef.Id == paramRefIdAttribute).FirstOrDefault();
            ParameterRef refParameterRef = refParameterInstanceRef.ParameterRef;
            ParameterType refParameterType = refParameterRef.Parameter.ParameterType;
            Func<TypeRestrictionEnumeration, Boolean> predicate = null;

            // Conditions on parameters without a restriction type, and branches with an empty
            // test, add no entry but still continue the climb below.
            if (refParameterType is ParameterTypeRestriction refParameterTypeRestriction && !String.IsNullOrEmpty(test))
            {
                // Two-character operators are tested before their one-character prefixes. Checking
                // > first would also match >=2 and leave =2, which Convert.ToUInt32 rejects.
                if (test.StartsWith(">="))
                {
                    test = test.Remove(0, 2).Trim();

                    // The operand must be a non-negative integer within UInt32, or Convert throws
                    // FormatException or OverflowException. Example: >= 2 over values 1, 2 and 3
                    // selects 2 and 3.
                    UInt32 numericalTestValue = Convert.ToUInt32(test, CultureInfo.InvariantCulture);
                    predicate = x => x.Value >= numericalTestValue;
                }

                else if (test.StartsWith(">"))
                {
                    test = test.Remove(0, 1).Trim();

                    UInt32 numericalTestValue = Convert.ToUInt32(test, CultureInfo.InvariantCulture);
                    predicate = x => x.Value > numericalTestValue;
                }

                else if (test.StartsWith("<="))
                {
                    test = test.Remove(0, 2).Trim();

                    UInt32 numericalTestValue = Convert.ToUInt32(test, CultureInfo.InvariantCulture);
                    predicate = x => x.Value <= numericalTestValue;
                }

                else if (test.StartsWith("<"))
                {
                    test = test.Remove(0, 1).Trim();

                    UInt32 numericalTestValue = Convert.ToUInt32(test, CultureInfo.InvariantCulture);
                    predicate = x => x.Value < numericalTestValue;
                }

                else if (test.StartsWith("!="))
                {
                    test = test.Remove(0, 2).Trim();

                    UInt32 numericalTestValue = Convert.ToUInt32(test, CultureInfo.InvariantCulture);
                    predicate = x => x.Value != numericalTestValue;
                }

                else
                {
                    // Plain equality: =1 3 and 1 3 both become the set {1, 3}. Values must be
                    // separated by single spaces, because an empty piece from a double space makes
                    // Convert.ToUInt32 throw.
                    if (test.StartsWith("="))
                        test = test.Remove(0, 1).Trim();

                    UInt32[] values = Array.ConvertAll(test.Split(' '), x => Convert.ToUInt32(x.Trim(), CultureInfo.InvariantCulture));
                    predicate = x => values.Contains(x.Value);
                }

                // This filter is lazy: Cast needs every item to be a TypeRestrictionEnumeration,
                // and it runs only when the texts are joined below.
                IEnumerable<TypeRestrictionEnumeration> enumerations = refParameterTypeRestriction.Enumerations.Cast<TypeRestrictionEnumeration>().Where(predicate);

                if (enumerations is not null)
                {
                    // A referenced parameter whose snake-case text equals
                    // par_hidden_in_listening_1 contributes no entry.
                    if (refParameterRef.Text.ConvertToSnakeCase(false) != "par_hidden_in_listening_1")
                    {
                        if (!contexts.ContainsKey(parameter.Id))
                            contexts.Add(parameter.Id, new List<String>());

                        // The snake-case forms of the matching texts are joined by commas. If
                        // nothing matches, the entry ends with nothing after the equals sign.
                        String symbolicValues = String.Join(",", enumerations.Select(x => x.Text.ConvertToSnakeCase(true)));
                        contexts[parameter.Id].Add(refParameterRef.Text.ConvertToSnakeCase(false) + "=" + symbolicValues);
                    }
                }
            }

            // Recursion stops at the first selector whose parent is not a when; a missing parent
            // makes the null-conditional comparison false.
            if (selectorElement.ParentNode?.Name == "when")
                AddConditionContexts(selectorElement, parameterInstanceRefsAsIEnumerable, contexts, parameter);
        }
        #endregion
    }
}
