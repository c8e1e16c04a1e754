using Knx.Ets.Sdk;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Devices;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Transformation;

namespace VelriBex.Ixmebex.ModbusConfigTool716.Processors.ModbusGateway886
{
    /// <summary>
    /// Represents a configuration importer to import from a XML serialized configuration file stream.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class ConfigurationImporter : Transformation.Json.ConfigurationImporter
    {
        private readonly Logger logger = new Logger("ConfigurationImporter [886]");

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationImporter"/> class.
        /// </summary>
        /// <param name="deviceService">The device service.</param>
        /// <param name="stream">The stream.</param>
        /// <param name="cancellationToken">The cancellation token. This is used to request/trigger cancellation.</param>
        public ConfigurationImporter(IDeviceService deviceService, Stream stream, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
            : this(deviceService, stream, Common.OffsetSettings, Common.Mapping, cancellationToken)
        { }


        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationImporter"/> class.
        /// </summary>
        /// <param name="deviceService">The device service.</param>
        /// <param name="stream">The stream.</param>
        /// <param name="offsetSettings">The offset settings to read blocks from one or many devices.</param>
        /// <param name="mapping">The mapping to map the imported XML document back to the exported XML document.</param>
        /// <param name="cancellationToken">The cancellation token. This is used to request/trigger cancellation.</param>
        public ConfigurationImporter(IDeviceService deviceService, Stream stream, OffsetSettings[] offsetSettings, Mapping mapping, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
            : base(deviceService, stream, offsetSettings, mapping, cancellationToken)
        { }



        /// <summary>
        /// Rewrites the older JSON layout into the paged data point layout, then hands the
        /// rewritten stream to the base load.
        /// </summary>
        protected override XmlDocument Load()
        {
            logger.Info($"Convert xml document to format 886.1");

            // Open the Stream as JSON file
            JObject json = null;
            // The reader leaves the stream open because the stream is closed and replaced
            // explicitly below.
            using (JsonTextReader reader = new JsonTextReader(new StreamReader(this.Stream, Encoding.UTF8, true, DefaultBufferSize, true)))
            {
                // read the serialized configuration stream
                json = JObject.Load(reader);
            }

            logger.Info($"Convert key telegram_rate_limit");
            // check every data point on json level and add non existent "rate limitation" as disabled
            var keys = json.SelectTokens("$..telegram_rate_limit");
            foreach (var key in keys)
            {
                // Every data point with rate limiting turned off gets an explicit disabled
                // telegram rate.
                if (!key.Value<bool>())
                {
                    (key.Parent as JProperty).Parent.Add(new JProperty("time_telegram_rate", "disabled"));
                }
            }

            if (this.Mapping.RenamePaths.Count > 0)
            {
                foreach (var renamePath in this.Mapping.RenamePaths)
                {
                    string path = renamePath.Key;
                    string mappedName = renamePath.Value.MappedElementName;
                    var nodesToRename = json.SelectTokens(path);
                    foreach (var nodeToRename in nodesToRename)
                    {
                        // replace this node by substituting it with another node that has the desired name
                        nodeToRename.Parent.Replace(new JProperty(mappedName, nodeToRename));
                    }
                }
                logger.Info($"Renamed properties based on mapping rules");
            }


            // convert to new single pages data point format (by splitting all data into multiple pages)
            JObject dataPointsSection = new JObject();
            JArray dataPointPages = new JArray();

            // all data points needs to be splited in seriers of 10 per page. 

            var dataPoints = json["data_points"] as JArray;
            if (dataPoints != null)
            {
                // Data points are grouped by rounding id divided by the block object count up, so
                // with a count of 10, ids 1 to 10 fall on page 1 and 11 to 20 on page 2.
                foreach (var pageAndIndex in dataPoints.Cast<JObject>().GroupBy(x => (int)Math.Ceiling((double)x.GetValue("id") / this.OffsetSettings[0].BlockObjectCount)).ToDictionary(k => k.Key, v => v.ToList()))
                {
                    var dataPointsOfPage = new JArray();
                    foreach (var dataPoint in pageAndIndex.Value)
                    {
                        JToken id = dataPoint.GetValue("id");
                        JProperty oldId = new JProperty("index", id);
                        // The id is moved to the first position under the name "index".
                        dataPoint.AddFirst(oldId);
                        dataPoint.Remove("id");
                        dataPointsOfPage.Add(dataPoint);
                    }
                    // store all data in a new page of JSON model
                    this.CreateAndAddPage(pageAndIndex.Key, dataPointsOfPage, dataPointPages);
                }
                json.Remove("data_points");
                logger.Info($"Converted key data_points");
            }


            var slaveAddressTypes = json["slave_address_types"] as JArray;
            if (slaveAddressTypes != null)
            {
                foreach (JObject slaveAddressType in slaveAddressTypes)
                {
                    string id = (string)slaveAddressType.GetValue("id");
                    // The page index is the number after the first underscore divided by 10 with
                    // integer division, for example "x_25" gives page 2; an id without an
                    // underscore throws.
                    var pageIndex = int.Parse(id.Split('_')[1]) / 10;
                    var page = dataPointPages.Cast<JObject>().Where(p => (int)p.GetValue("index") == pageIndex).FirstOrDefault();
                    if (page == null)
                    {
                        // A slave address type without data points on its page still gets an empty
                        // page.
                        page = this.CreateAndAddPage(pageIndex, new JArray(), dataPointPages);
                    }
                    var slaveAddressUsed = new JProperty("slave_address_used", slaveAddressType.GetValue("address_type").Value<string>().ToLower());
                    // New properties are each added right after the first page property, so the
                    // last added ends up first; the slave properties therefore appear in the
                    // reverse order of insertion.
                    JProperty previousSibling = page.First as JProperty;

                    // self position and slave_address need to be flipped when 886.1 is returned
                    previousSibling.AddAfterSelf(slaveAddressUsed);
                    int? slaveAddress = slaveAddressType.GetValue("slave_address")?.Value<int>();
                    if (slaveAddress != null)
                    {
                        var slaveAddressNew = new JProperty("slave_address", slaveAddress);
                        previousSibling.AddAfterSelf(slaveAddressNew);
                    }
                    string slaveDescription = slaveAddressType.GetValue("description")?.Value<string>();
                    if (slaveDescription != null)
                    {
                        var slaveDescriptionNew = new JProperty("slave_description", slaveDescription);
                        previousSibling.AddAfterSelf(slaveDescriptionNew);
                    }
                }
                json.Remove("slave_address_types");
                logger.Info($"Converted key slave_address_types");
            }

            dataPointsSection.Add("dataPointsPages", dataPointPages);
            json.Add("dataPointsSection", dataPointsSection);

            // The original stream is closed and replaced with a memory stream holding the
            // converted JSON, positioned at the start for the base load.
            this.Stream.Close();
            // update stream with new json format
            this.Stream = new MemoryStream();

            JsonTextWriter txtw = new JsonTextWriter(new StreamWriter(this.Stream));
            json.WriteTo(txtw);
            txtw.Flush();
            this.Stream.Seek(0, SeekOrigin.Begin);

            return base.Load();
        }


        private JObject CreateAndAddPage(int pageIndex, JArray dataPoints, JArray dataPointPages)
        {
            var dataPointPage = new JObject
            {
                { "index", pageIndex },
                { "dataPoints", dataPoints }
            };
            dataPointPages.Add(dataPointPage);
            return dataPointPage;
        }

        /// <summary>
        /// Converts and sets the value attribute of the specified value element.
        /// </summary>
        /// <param name="valueElement">The value element.</param>
        /// <param name="value">The value.</param>
        protected override void ConvertAndSetValueAttribute(XmlElement valueElement, object value)
        {
            Mapping.Value valueMapping = this.Mapping.GetValue(valueElement.Name);
            if (valueMapping == null)
            {
                // When the name is not a mapping name, mappings whose mapped name equals it are
                // tried; an ambiguous match is resolved from the enclosing setter.
                var potentialMappings = this.Mapping.GetValue(x => x.MappedElementName == valueElement.Name);
                if (potentialMappings.Count == 1)
                {
                    valueMapping = potentialMappings[0];
                }
                else if (potentialMappings.Count > 1)
                {
                    // try to find correct mapping, using the offsetSettingsIndex of the current setter element
                    // 2nd attemp for ambigous mapping of "slave_save (0x21)"
                    XmlNode parentNode = valueElement;
                    XmlNode indexElement = null;
                    int i = 0;
                    do
                    {
                        // The walk up the ancestors stops with an error after about ten levels, or
                        // at the document node when no ancestor has an index.
                        if (i++ > 10 /* MaxLoopCounter */ || parentNode.ParentNode == null)
                        {
                            throw new ArgumentException("Could not find mapping for value " + valueElement.Name);
                        }
                        parentNode = parentNode.ParentNode;
                        indexElement = parentNode?.SelectSingleNode("index");
                        if (indexElement != null)
                        {
                            // workaround for flat arrays
                            if (parentNode.Name == Transformation.Common.ElementNames.ArrayItem)
                            {
                                parentNode = parentNode.ParentNode;
                            }
                            Mapping.Setter setterMapping = this.Mapping.GetSetter(parentNode.Name, false);
                            valueMapping = this.Mapping.GetValue(valueElement.Name, null, setterMapping.OffsetSettingsIndex);
                            break;
                        }
                    }
                    while (parentNode != null || indexElement == null);
                }
            }

            if (valueMapping?.ReferencedEnumeration != null)
            {
                // Enumeration values are matched in lower case; a value without a matching item
                // fails here.
                Mapping.EnumerationItem enumerationItem = valueMapping.ReferencedEnumeration.GetItem(value.ToString().ToLower());
                valueElement.SetAttribute("value", enumerationItem.MappedValue);
            }
            else
            {
                base.ConvertAndSetValueAttribute(valueElement, value);
            }
        }
    }
}
