/*
 * Loads an XML mapping document into in-memory lookup tables that translate between register-style
 * addresses (absolute indexes, or an offset-settings index plus base index type and relative
 * offset) and named elements. The constructor fills enumerations, setters, values and rename paths
 * in sequence, and the loaded tables are not changed afterwards. Each setter and value is stored
 * under several string keys, so callers can find it either by address or by name through the
 * GetSetter and GetValue overloads. Values can be restricted to a context, a set of name/value
 * pairs supplied by the caller, and ClearContext removes names from that context once a value has
 * been handled.
 */
namespace VelriBex.Ixmebex.ModbusConfigTool716.Processors.Transformation
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using System.Xml;
    using VelriBex.Ixmebex.ModbusConfigTool716.Core.Extensions;
    using VelriBex.Ixmebex.ModbusConfigTool716.Core.Helper;

    /// <summary>
    /// Holds the parsed lookup tables for one mapping document; every table is built in the
    /// constructor and only read afterwards.
    /// </summary>
    public class Mapping
    {
        /// <summary>
        /// Enumerations by their Id attribute; LoadValueMapping resolves a value's
        /// EnumerationReference against this table, so it must be filled first.
        /// </summary>
        private Dictionary<string, Enumeration> enumerationMapping;

        /// <summary>
        /// Setters under two or three keys each: an offset key ("#n" or "#n-type"), the plain
        /// mapped element name, and "#" plus the array name when one is set.
        /// </summary>
        private Dictionary<string, Setter> setterMapping;

        /// <summary>
        /// Values under two keys each; a key maps to a list because several context-dependent
        /// values may share one address or name, and each list is ordered from most to least
        /// specific context.
        /// </summary>
        private Dictionary<string, List<Value>> valueMapping;

        /// <summary>
        /// Kept only for GetXmlElementByName, which searches the raw XML again.
        /// </summary>
        private XmlDocument mappingDocument;

        /// <summary>
        /// Rename entries keyed by the JPath attribute of each RenamePath element.
        /// </summary>
        private Dictionary<string, RenameConfig> renamePathMapping;

        /// <summary>
        /// Context text has the form "Name=v1,v2;Other=v3": pairs are split on ';', name and values
        /// on '=', and the values on ','.
        /// </summary>
        private const char ContextPairNameValueSeparator = '=';

        private const char ContextPairSeparator = ';';

        private const char ContextToClearNameSeparator = ';';

        private const char ContextValueSeparator = ',';

        /// <summary>
        /// Prefix for numeric item keys so they share ItemMapping with mapped-value keys, e.g.
        /// value 3 is stored as "#3".
        /// </summary>
        private const string EnumerationItemValuePrefix = "#";

        /// <summary>
        /// Array-name keys are stored as "#" plus the array name to set them apart from plain
        /// mapped-element-name keys.
        /// </summary>
        private const string SetterArrayNamePrefix = "#";

        /// <summary>
        /// Every distinct context name used by any value in the document, in no defined order;
        /// callers can use it to know which element names feed the context.
        /// </summary>
        public ReadOnlyCollection<string> ContextElementNames
        {
            get;
            private set;
        }

        /// <summary>
        /// Order matters: enumerations must be loaded before values because value loading looks
        /// them up; a duplicate key in any table makes Dictionary.Add throw and aborts
        /// construction.
        /// </summary>
        public Mapping(XmlDocument mappingDocument)
        {
            ArgumentChecker.CheckNull(mappingDocument, "mappingDocument");

            this.LoadEnumerationMapping(mappingDocument);
            this.LoadSetterMapping(mappingDocument);
            this.LoadValueMapping(mappingDocument);
            this.LoadRenamePaths(mappingDocument);
            this.mappingDocument = mappingDocument;
        }

        /// <summary>
        /// Removes each name listed in the value's ContextToClear attribute; names absent from the
        /// context are ignored, and a value without that attribute leaves the context unchanged.
        /// </summary>
        public void ClearContext(IDictionary<string, string> context, Value value)
        {
            if (value.ContextToClearElementNames == null)
                return;

            foreach (string nameToRemove in value.ContextToClearElementNames)
                context.Remove(nameToRemove);
        }

        /// <summary>
        /// Finds a setter by offset settings index; with a base index type the key is "#n-type",
        /// otherwise "#n", so a setter declared with a base index type is found only when the same
        /// type is passed. Returns null when nothing matches.
        /// </summary>
        public Setter GetSetter(int offsetSettingsIndex, BaseIndexType? baseIndexType = null)
        {
            string key;
            if (baseIndexType != null)
                key = string.Format(CultureInfo.InvariantCulture, SetterMappingKeyFormats.OffsetSettingsIndexAndBaseIndexType, offsetSettingsIndex, baseIndexType);
            else
                key = string.Format(CultureInfo.InvariantCulture, SetterMappingKeyFormats.OffsetSettingsIndex, offsetSettingsIndex);

            return setterMapping.GetValue(key, null);
        }

        /// <summary>
        /// With isMappedElementName true the name is looked up as stored; with false it is treated
        /// as an array name and prefixed with "#", e.g. "Pumps" becomes "#Pumps".
        /// </summary>
        public Setter GetSetter(string name, bool isMappedElementName)
        {
            ArgumentChecker.CheckStringNullOrEmpty(name, "name");

            if (!isMappedElementName)
                name = SetterArrayNamePrefix + name;
            return setterMapping.GetValue(name, null);
        }

        /// <summary>
        /// Setters without an ArrayName attribute hold an empty string and are skipped; Distinct
        /// removes the repeats that come from each setter being stored under several keys, using
        /// the default reference equality of Setter.
        /// </summary>
        public Setter[] GetSettersWithArrayNames()
        {
            return setterMapping.Values.Where(x => !string.IsNullOrEmpty(x.ArrayName)).Distinct().ToArray();
        }

        public Value GetValue(int index)
        {
            return valueMapping.GetValue(string.Format(CultureInfo.InvariantCulture, ValueMappingKeyFormats.Index, index), null)?[0];
        }

        /// <summary>
        /// Looks up a relative value by the "#offset-type:relative" key, e.g. "#3-T:10" for offset
        /// settings index 3, base index type T and relative offset 10; context is not checked here.
        /// </summary>
        public Value GetValue(int offsetSettingsIndex, BaseIndexType baseIndexType, int relativeOffset)
        {
            return valueMapping.GetValue(string.Format(CultureInfo.InvariantCulture, ValueMappingKeyFormats.OffsetSettingsIndexBaseIndexTypeAndRelativeOffset, offsetSettingsIndex, baseIndexType, relativeOffset), null)?[0];
        }

        /// <summary>
        /// Finds a value by name, optionally within an offset settings index, and picks the first
        /// entry whose context conditions all hold for the supplied context.
        /// </summary>
        public Value GetValue(string mappedElementName, IDictionary<string, string> context = null, int? offsetSettingsIndex = null)
        {
            ArgumentChecker.CheckStringNullOrEmpty(mappedElementName, "mappedElementName");

            string key;
            // Relative values are registered by name as "offset-name", e.g. "3-Temp", while
            // absolute values use the bare name, so the offset must be given exactly when the
            // value is relative.
            if (offsetSettingsIndex != null)
            {
                key = string.Format(CultureInfo.InvariantCulture, ValueMappingKeyFormats.OffsetSettingsIndexAndMappedElementName, offsetSettingsIndex, mappedElementName);
            }
            else
            {
                key = mappedElementName;
            }

            List<Value> values = valueMapping.GetValue(key, null);
            if (values == null)
                return null;

            // The list is sorted by descending number of context pairs, so the most specific
            // matching value wins and a value without context acts as the fallback at the end.
            foreach (Value value in values)
            {
                if (value.ContextMapping == null)
                    return value;

                bool isContextMatching = true;
                // Every pair must match: the context has to contain the name and its current value
                // must be one of the allowed values. Example: for "Mode=A,B;Unit=1", the context
                // {Mode=B, Unit=1} matches, while {Mode=C, Unit=1} or a null context does not.
                foreach (KeyValuePair<string, string[]> contextPair in value.ContextMapping)
                    isContextMatching &= context != null && context.ContainsKey(contextPair.Key) && Array.IndexOf(contextPair.Value, context[contextPair.Key]) > -1;

                if (isContextMatching)
                    return value;
            }

            return null;
        }

        /// <summary>
        /// Exposes the rename table itself rather than a copy, so callers can change it.
        /// </summary>
        public Dictionary<string, RenameConfig> RenamePaths
        {
            get
            {
                return this.renamePathMapping;
            }
        }

        /// <summary>
        /// Flattens all lists, filters them with the predicate, then removes the duplicates that
        /// arise because every value sits under two keys; ValueComparer treats entries with equal
        /// hash codes as the same value.
        /// </summary>
        public List<Value> GetValue(Predicate<Value> predicate)
        {
            return valueMapping.Values.SelectMany(x => x).Where(v => predicate(v)).ToList().Distinct(new ValueComparer()).ToList();
        }

        /// <summary>
        /// Searches the AbsoluteValue and RelativeValue elements under the root element named
        /// "Mapping" and returns the first whose MappedElementName attribute equals the name, or
        /// null when none does.
        /// </summary>
        public XmlNode GetXmlElementByName(string name)
        {
            foreach (XmlNode valueNode in this.mappingDocument["Mapping"].SelectNodes(Mapping.XPathSelectors.AllValueMappings))
            {
                if (valueNode.Attributes?.GetNamedItem("MappedElementName")?.Value == name)
                    return valueNode;
            }

            return null;
        }

        /// <summary>
        /// Each Enumeration element becomes an Enumeration, and each of its Item children is
        /// registered under two keys so it can be found by number or by text.
        /// </summary>
        private void LoadEnumerationMapping(XmlDocument mappingDocument)
        {
            this.enumerationMapping = new Dictionary<string, Enumeration>();
            foreach (XmlElement enumerationElement in mappingDocument.DocumentElement.SelectNodes(Mapping.XPathSelectors.AllEnumerationMappings))
            {
                Enumeration enumeration = new Enumeration(enumerationElement.GetAttributeValue(AttributeNames.Id));
                foreach (XmlElement itemElement in enumerationElement.SelectNodes(Mapping.XPathSelectors.EnumerationMappingItems))
                {
                    EnumerationItem enumerationItem = new EnumerationItem(itemElement.GetAttributeValue<uint>(AttributeNames.Value), itemElement.GetAttributeValue(AttributeNames.MappedValue));
                    // Both keys go into the same dictionary: an item with Value 3 and MappedValue
                    // "On" is stored as "#3" and "On", so a repeated number or mapped value within
                    // one enumeration makes Add throw.
                    enumeration.ItemMapping.Add(EnumerationItemValuePrefix + enumerationItem.Value.ToString(CultureInfo.InvariantCulture), enumerationItem);
                    enumeration.ItemMapping.Add(enumerationItem.MappedValue, enumerationItem);
                }

                // Enumeration ids must be unique across the document, or Add throws.
                this.enumerationMapping.Add(enumeration.Id, enumeration);
            }
        }

        private void LoadSetterMapping(XmlDocument mappingDocument)
        {
            this.setterMapping = new Dictionary<string, Setter>();
            foreach (XmlElement setterElement in mappingDocument.DocumentElement.SelectNodes(Mapping.XPathSelectors.AllSetterMappings))
            {
                BaseIndexType? setterBaseIndextype = null;
                // BaseIndexType and MoveUpwardCount are optional and remain null when their
                // attributes are absent.
                if (setterElement.HasAttribute(AttributeNames.BaseIndexType))
                {
                    setterBaseIndextype = setterElement.GetAttributeValue<BaseIndexType>(AttributeNames.BaseIndexType);
                }

                int? setterMoveUpwardCount = null;
                if (setterElement.HasAttribute(AttributeNames.MoveUpwardCount))
                {
                    setterMoveUpwardCount = setterElement.GetAttributeValue<int>(AttributeNames.MoveUpwardCount);
                }

                // XmlElement.GetAttribute returns an empty string for a missing ArrayName, which
                // the later IsNullOrEmpty checks rely on.
                Setter setter = new Setter(
                    setterElement.GetAttributeValue<int>(AttributeNames.OffsetSettingsIndex),
                    setterElement.GetAttributeValue(AttributeNames.MappedElementName),
                    setterBaseIndextype,
                    setterMoveUpwardCount,
                    setterElement.GetAttribute(AttributeNames.ArrayName));

                // Uses the same key formats as GetSetter(int, BaseIndexType?): offset 2 with no
                // base index type gives "#2", and with type T gives "#2-T".
                string key;
                if (setterElement.HasAttribute(AttributeNames.BaseIndexType))
                    key = string.Format(CultureInfo.InvariantCulture, SetterMappingKeyFormats.OffsetSettingsIndexAndBaseIndexType, setter.OffsetSettingsIndex, setter.BaseIndexType);
                else
                    key = string.Format(CultureInfo.InvariantCulture, SetterMappingKeyFormats.OffsetSettingsIndex, setter.OffsetSettingsIndex);

                // Registering under several keys means two setters with the same offset key, the
                // same mapped element name or the same array name make Add throw.
                this.setterMapping.Add(key, setter);
                this.setterMapping.Add(setter.MappedElementName, setter);

                if (string.IsNullOrEmpty(setter.ArrayName) == false)
                    this.setterMapping.Add(SetterArrayNamePrefix + setter.ArrayName, setter);
            }
        }

        /// <summary>
        /// Builds valueMapping from AbsoluteValue and RelativeValue elements, sorts each key's list
        /// by context specificity, then gathers ContextElementNames.
        /// </summary>
        private void LoadValueMapping(XmlDocument mappingDocument)
        {
            // Appends to the list for the key, creating the list on first use, so several values
            // can share one key while every stored list holds at least one entry.
            void AddToValueMapping(string key, Value value)
            {
                if (!valueMapping.TryGetValue(key, out var values))
                {
                    values = new List<Value>();
                    valueMapping.Add(key, values);
                }

                values.Add(value);
            }

            valueMapping = new Dictionary<string, List<Value>>();
            foreach (XmlElement valueElement in mappingDocument.DocumentElement.SelectNodes(Mapping.XPathSelectors.AllValueMappings))
            {
                Value value;
                string key = null;
                string keyByName = null;

                Enumeration referencedEnumeration = null;   // NULL == no reference
                // An unknown enumeration id raises KeyNotFoundException, which stops loading the
                // whole mapping.
                if (valueElement.HasAttribute(AttributeNames.EnumerationReference))
                {
                    try
                    {
                        referencedEnumeration = this.enumerationMapping[valueElement.GetAttributeValue(AttributeNames.EnumerationReference)];
                    }
                    catch (KeyNotFoundException ex)
                    {
                        throw ex;
                    }
                }

                // An Index attribute marks an absolute value; without it the element is read as a
                // relative value that needs OffsetSettingsIndex, BaseIndexType and RelativeOffset.
                if (valueElement.HasAttribute(AttributeNames.Index))
                {
                    // A missing AccessType attribute comes back as an empty string and is replaced
                    // with "ReadWrite"; any other text must name an AccessType member or
                    // Enum.Parse throws.
                    string accessType = valueElement.GetAttribute("AccessType");
                    if (accessType == "")
                        accessType = "ReadWrite";
                    value = new Value(
                        valueElement.GetAttributeValue<int>(AttributeNames.Index),
                        valueElement.GetAttributeValue(AttributeNames.Context),
                        valueElement.GetAttribute(AttributeNames.ContextToClear),
                        valueElement.GetAttributeValue(AttributeNames.MappedElementName),
                        referencedEnumeration,
                        accessType);
                    // Absolute values are keyed as "@index" and by their bare mapped element name.
                    key = string.Format(CultureInfo.InvariantCulture, ValueMappingKeyFormats.Index, value.Index);
                    keyByName = value.MappedElementName;
                }
                else
                {
                    value = new Value(
                        valueElement.GetAttributeValue<int>(AttributeNames.OffsetSettingsIndex),
                        valueElement.GetAttributeValue<BaseIndexType>(AttributeNames.BaseIndexType),
                        valueElement.GetAttributeValue<int>(AttributeNames.RelativeOffset),
                        valueElement.GetAttributeValue(AttributeNames.Context),
                        valueElement.GetAttribute(AttributeNames.ContextToClear),
                        valueElement.GetAttributeValue(AttributeNames.MappedElementName),
                        referencedEnumeration);

                    // Relative values are keyed by address, e.g. "#3-T:10", and by "offset-name",
                    // e.g. "3-Temp"; the relative constructor does not set AccessType, so it keeps
                    // its default.
                    key = string.Format(CultureInfo.InvariantCulture, ValueMappingKeyFormats.OffsetSettingsIndexBaseIndexTypeAndRelativeOffset, value.OffsetSettingsIndex, value.BaseIndexType, value.RelativeOffset);
                    keyByName = string.Format(CultureInfo.InvariantCulture, ValueMappingKeyFormats.OffsetSettingsIndexAndMappedElementName, value.OffsetSettingsIndex, value.MappedElementName);
                }

                AddToValueMapping(key, value);
                AddToValueMapping(keyByName, value);
            }

            HashSet<string> contextElementNames = new HashSet<string>();
            foreach (List<Value> overloads in this.valueMapping.Values)
            {
                // Sorts descending by the number of context pairs, treating no context as 0, which
                // gives GetValue its most-specific-first order; List.Sort is not stable, so
                // entries with equal counts may not keep document order.
                overloads.Sort((firstValue, secondValue) =>
                    {
                        int firstValueDimension = firstValue.ContextMapping == null ? 0 : firstValue.ContextMapping.Count;
                        int secondValueDimension = secondValue.ContextMapping == null ? 0 : secondValue.ContextMapping.Count;
                        return -firstValueDimension.CompareTo(secondValueDimension);
                    });

                // Only values with a context add names; values without one are skipped.
                foreach (Value v in overloads)
                {
                    if (v.ContextMapping == null)
                        continue;

                    foreach (string contextName in v.ContextMapping.Keys)
                        contextElementNames.Add(contextName);
                }
            }

            // Copies the set into a read-only collection so callers cannot change the collected
            // names.
            string[] array = new string[contextElementNames.Count];
            contextElementNames.CopyTo(array, 0);
            this.ContextElementNames = new ReadOnlyCollection<string>(array);
        }

        /// <summary>
        /// Reads RenamePath elements under any RenamePaths element in the document; each names a
        /// JPath key and an XPath that must select a node carrying a MappedElementName attribute.
        /// </summary>
        private void LoadRenamePaths(XmlDocument mappingDocument)
        {
            this.renamePathMapping = new Dictionary<string, RenameConfig>();
            foreach (XmlElement renamePathElement in mappingDocument.SelectNodes("//RenamePaths/RenamePath"))
            {
                string jPath = renamePathElement.Attributes["JPath"].Value;
                string xPath = renamePathElement.Attributes["XPath"].Value;
                // Only the first Where child is used, and only line breaks are trimmed from its
                // text, so spaces and tabs stay in the constraint.
                string whereExpression = renamePathElement.GetElementsByTagName("Where")
                                                          .Cast<XmlElement>()
                                                          .FirstOrDefault()?
                                                          .InnerText
                                                          .Trim('\n', '\r');
                // When the XPath selects nothing the entry is skipped silently, while a repeated
                // JPath makes Add throw.
                XmlNode innerNode = mappingDocument.SelectSingleNode(xPath);
                if (innerNode != null)
                {
                    RenameConfig renameConfig = new RenameConfig(innerNode.Attributes["MappedElementName"].Value,
                                                                 whereExpression);
                    this.renamePathMapping.Add(jPath, renameConfig);
                }
            }
        }

        /// <summary>
        /// Target element name for a rename plus an optional constraint taken from the Where
        /// element's text.
        /// </summary>
        public class RenameConfig
        {
            /// <summary>
            /// True whenever a Where element was present, even if its trimmed text is empty,
            /// because only null counts as no constraint.
            /// </summary>
            public bool HasConstraint()
            {
                return this.Constraint != null;
            }
            public string MappedElementName { get; private set; }
            public string Constraint { get; private set; }

            public RenameConfig(string mappedElementName, string constraint = null)
            {
                this.MappedElementName = mappedElementName;
                this.Constraint = constraint;
            }
        }

        /// <summary>
        /// Equality used by GetValue(Predicate): two values count as equal when their GetHashCode
        /// results match; a null value hashes to 0.
        /// </summary>
        private class ValueComparer : IEqualityComparer<Value>
        {
            #region Implementation of IEqualityComparer<in MappingValue>

            public bool Equals(Value x, Value y)
            {
                return x.GetHashCode() == y.GetHashCode();
            }

            public int GetHashCode(Value obj)
            {
                if (obj == null)
                {
                    return 0;
                }

                return obj.GetHashCode();
            }
            #endregion
        }

        /// <summary>
        /// XML attribute names read from the mapping document.
        /// </summary>
        public class AttributeNames
        {
            public const string ArrayName = "ArrayName";

            public const string BaseIndexType = "BaseIndexType";

            public const string Context = "Context";

            public const string ContextToClear = "ContextToClear";

            public const string EnumerationReference = "EnumerationReference";

            public const string Id = "Id";

            public const string Index = "Index";

            public const string MappedElementName = "MappedElementName";

            public const string MappedValue = "MappedValue";

            public const string MoveUpwardCount = "MoveUpwardCount";

            public const string OffsetSettingsIndex = "OffsetSettingsIndex";

            public const string RelativeOffset = "RelativeOffset";

            public const string Value = "Value";
        }

        /// <summary>
        /// Named enumeration whose ItemMapping holds every item twice, under "#number" and under
        /// its mapped value.
        /// </summary>
        public class Enumeration
        {
            public string Id { get; private set; }

            public Dictionary<string, EnumerationItem> ItemMapping { get; private set; }

            public Enumeration(string id)
            {
                ArgumentChecker.CheckStringNullOrEmpty(id, "id");

                Id = id;
                ItemMapping = new Dictionary<string, EnumerationItem>();
            }

            [ExcludeFromCodeCoverage]
            public override string ToString()
            {
                return "Id = " + Id;
            }

            /// <summary>
            /// Looks up by number using the "#" prefix, e.g. 5 becomes "#5"; returns null when the
            /// number is not defined.
            /// </summary>
            public EnumerationItem GetItem(uint value)
            {
                return ItemMapping.GetValue(EnumerationItemValuePrefix + value.ToString(CultureInfo.InvariantCulture), null);
            }

            /// <summary>
            /// Looks up by mapped value text as stored, so the match is case-sensitive; returns
            /// null when absent.
            /// </summary>
            public EnumerationItem GetItem(string mappedValue)
            {
                ArgumentChecker.CheckStringNullOrEmpty(mappedValue, "mappedValue");

                return ItemMapping.GetValue(mappedValue, null);
            }
        }

        /// <summary>
        /// One enumeration entry pairing a numeric value with its required non-empty text.
        /// </summary>
        public class EnumerationItem
        {
            public string MappedValue { get; private set; }

            public uint Value { get; private set; }

            public EnumerationItem(uint value, string mappedValue)
            {
                ArgumentChecker.CheckStringNullOrEmpty(mappedValue, "mappedValue");
                
                this.Value = value;
                MappedValue = mappedValue;
            }

            [ExcludeFromCodeCoverage]
            public override string ToString()
            {
                return $"{nameof(this.Value)} = {this.Value}, {nameof(MappedValue)} = {MappedValue}";
            }
        }

        /// <summary>
        /// Setter entry read from a Setter element; ArrayName is empty rather than null when the
        /// attribute is missing.
        /// </summary>
        public class Setter
        {
            public string ArrayName { get; private set; }

            public BaseIndexType? BaseIndexType { get; private set; }

            public string MappedElementName { get; private set; }

            public int OffsetSettingsIndex { get; private set; }

            public int? MoveUpwardCount { get; private set; }

            public Setter(int offsetSettingsIndex, string mappedElementName, BaseIndexType? baseIndexType, int? moveUpwardCount, string arrayName)
            {
                ArgumentChecker.CheckStringNullOrEmpty(mappedElementName, "mappedElementName");

                this.OffsetSettingsIndex = offsetSettingsIndex;
                MappedElementName = mappedElementName;
                BaseIndexType = baseIndexType;
                MoveUpwardCount = moveUpwardCount;
                ArrayName = arrayName;
            }

            [ExcludeFromCodeCoverage]
            public override string ToString()
            {
                return $"{nameof(this.OffsetSettingsIndex)} = {this.OffsetSettingsIndex}, " +
                       $"{nameof(this.BaseIndexType)} = {this.BaseIndexType}, " +
                       $"{nameof(MappedElementName)} = {MappedElementName}";
            }
        }

        /// <summary>
        /// One AbsoluteValue or RelativeValue entry; which constructor ran decides whether Index or
        /// the offset fields are set, and the parsed context drives GetValue's matching.
        /// </summary>
        public class Value
        {
            private string context;

            private string contextToClear;

            public BaseIndexType? BaseIndexType { get; private set; }

            public string Context
            {
                get
                {
                    return this.context;
                }

                // Setting the raw text also rebuilds ContextMapping; null or empty text leaves
                // ContextMapping null, which GetValue treats as matching any context.
                private set
                {
                    this.context = value;
                    if (string.IsNullOrEmpty(this.context) == false)
                    {
                        ContextMapping = new Dictionary<string, string[]>();

                        string[] rawContexValues = this.context.Split(Mapping.ContextPairSeparator);
                        foreach (string c in rawContexValues)
                        {
                            string[] pair = c.Split(Mapping.ContextPairNameValueSeparator);
                            // Each pair is split once on '=' and its values on ','; e.g.
                            // "Mode=A,B" gives Mode -> [A, B], and a name repeated later in the
                            // text overwrites the earlier entry.
                            ContextMapping[pair[0]] = pair[1].Split(Mapping.ContextValueSeparator);
                        }
                    }
                }
            }

            public Dictionary<string, string[]> ContextMapping { get; private set; }

            public string ContextToClear
            {
                get
                {
                    return this.contextToClear;
                }

                // Splitting on ';' turns "Mode;Unit" into the names ClearContext removes; null or
                // empty text leaves ContextToClearElementNames null.
                private set
                {
                    this.contextToClear = value;
                    if (string.IsNullOrEmpty(this.contextToClear) == false)
                    {
                        this.ContextToClearElementNames = new ReadOnlyCollection<string>(this.contextToClear.Split(Mapping.ContextToClearNameSeparator));
                    }
                }
            }

            public ReadOnlyCollection<string> ContextToClearElementNames { get; private set; }

            public int? Index { get; private set; }

            public string MappedElementName { get; private set; }

            public int? OffsetSettingsIndex { get; private set; }

            public Enumeration ReferencedEnumeration { get; private set; }

            public AccessType AccessType { get; private set; }

            public int? RelativeOffset { get; private set; }

            /// <summary>
            /// Constructor for absolute values; Index is set while OffsetSettingsIndex,
            /// BaseIndexType and RelativeOffset stay null.
            /// </summary>
            public Value(int index, string context, string contextToClear, string mappedElementName, Enumeration referencedEnumeration = null, string accessType = "ReadWrite")
            {
                ArgumentChecker.CheckStringNullOrEmpty(mappedElementName, "mappedElementName");

                this.Index = index;
                this.Context = context;
                this.ContextToClear = contextToClear;
                this.MappedElementName = mappedElementName;
                this.ReferencedEnumeration = referencedEnumeration;
                // The access type text must exactly name an AccessType member, or Enum.Parse
                // throws.
                this.AccessType = (AccessType)Enum.Parse(typeof(AccessType), accessType);
            }

            /// <summary>
            /// Constructor for relative values; Index stays null, which ToString uses to choose its
            /// format.
            /// </summary>
            public Value(int offsetSettingsIndex, BaseIndexType baseIndexType, int relativeOffset, string context, string contextToClear, string mappedElementName, Enumeration referencedEnumeration = null)
            {
                ArgumentChecker.CheckStringNullOrEmpty(mappedElementName, "mappedElementName");

                this.OffsetSettingsIndex = offsetSettingsIndex;
                this.BaseIndexType = baseIndexType;
                this.RelativeOffset = relativeOffset;
                this.Context = context;
                this.ContextToClear = contextToClear;
                this.MappedElementName = mappedElementName;
                this.ReferencedEnumeration = referencedEnumeration;
            }

            [ExcludeFromCodeCoverage]
            public override string ToString()
            {
                if (this.Index.HasValue)
                {
                    return $"{nameof(this.Index)} = {this.Index}, " + $"{nameof(this.Context)} = {this.Context}, {nameof(this.MappedElementName)} = {this.MappedElementName}, " + $"{nameof(this.ReferencedEnumeration)} = {this.ReferencedEnumeration}";
                }

                return $"{nameof(this.OffsetSettingsIndex)} = {this.OffsetSettingsIndex}, " +
                       $"{nameof(this.BaseIndexType)} = {this.BaseIndexType}, " +
                       $"{nameof(this.RelativeOffset)} = {this.RelativeOffset}, " +
                       $"{nameof(this.Context)} = {this.Context}, {nameof(this.MappedElementName)} = {this.MappedElementName}, " + 
                       $"{nameof(this.ReferencedEnumeration)} = {this.ReferencedEnumeration}";
            }
        }

        /// <summary>
        /// Setter key formats; "#" followed by a number marks an offset key.
        /// </summary>
        private class SetterMappingKeyFormats
        {
            public const string OffsetSettingsIndex = "#{0}";

            public const string OffsetSettingsIndexAndBaseIndexType = "#{0}-{1}";
        }

        private class ValueMappingKeyFormats
        {
            public const string Index = "@{0}";

            public const string OffsetSettingsIndexAndMappedElementName = "{0}-{1}";

            public const string OffsetSettingsIndexBaseIndexTypeAndRelativeOffset = "#{0}-{1}:{2}";
        }

        /// <summary>
        /// XPath expressions evaluated relative to the document element.
        /// </summary>
        private class XPathSelectors
        {
            public const string EnumerationMappingItems = "Item";

            public static string AllEnumerationMappings
            {
                get
                {
                    return $"{Mapping.ElementNames.Enumerations}/{Mapping.ElementNames.Enumeration}";
                }
            }

            public static string AllSetterMappings
            {
                get
                {
                    return $"{Mapping.ElementNames.Setters}/{Mapping.ElementNames.Setter}";
                }
            }

            /// <summary>
            /// Union of both value kinds so absolute and relative values are loaded and searched in
            /// a single pass, in document order.
            /// </summary>
            public static string AllValueMappings
            {
                get
                {
                    return $"{Mapping.ElementNames.Values}/{Mapping.ElementNames.AbsoluteValue}|{Mapping.ElementNames.Values}/{Mapping.ElementNames.RelativeValue}";
                }
            }
        }

        /// <summary>
        /// XML element names that make up the mapping document's structure.
        /// </summary>
        public static class ElementNames
        {
            public const string AbsoluteValue = "AbsoluteValue";

            public const string Enumeration = "Enumeration";

            public const string Enumerations = "Enumerations";

            public const string Item = "Item";

            public const string RelativeValue = "RelativeValue";

            public const string Setter = "Setter";

            public const string Setters = "Setters";

            public const string Values = "Values";
        }
    }

}
