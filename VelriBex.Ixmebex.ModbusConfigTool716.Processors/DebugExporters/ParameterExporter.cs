/*
 * Writes every parameter instance of the device into the constructor's stream as one
 * semicolon-separated row of a text table, after a header row. Execute first asks the device
 * service to read its parameters. It then walks the device's parameter instance references in
 * order, using the loop position both as the row index and as the absolute index for the
 * offset-settings lookup. Values holding quotes, semicolons or line breaks are quoted. Progress is
 * reported per row, and cancellation is checked before each row.
 */
using Knx.Ets.Sdk.Product;
using Knx.Ets.Sdk.Project;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Devices;
using Parameter = Knx.Ets.Sdk.Product.Parameter;

namespace VelriBex.Ixmebex.ModbusConfigTool716.Processors.DebugExporters
{
    [ExcludeFromCodeCoverage]
    public class ParameterExporter : Processor
    {
        #region # static class ProgressMessages...
        /// <summary>
        /// Message templates for ReportProgressChanged; ExportParameter receives the parameter ref
        /// id as its only argument.
        /// </summary>
        public static class ProgressMessages
        {
            public const String ExecutionCompleted = "Export has been completed.";
            public const String ExportParameter = "Exporting parameter \"{0}\"...";
            public const String StartExecution = "Exporting parameters of the ETS device...";
        }
        #endregion

        #region # [+] public ParameterExporter(...)
        public ParameterExporter(IDeviceService deviceService, Stream stream, OffsetSettings[] offsetSettings, CancellationToken cancellationToken = default) : base(deviceService, stream, offsetSettings, cancellationToken)
        {
        }
        #endregion               

        #region # [+] public void Execute()
        public override void Execute()
        {
            CancellationToken.ThrowIfCancellationRequested();

            // leaveOpen is true, so the stream stays open for the caller. The writer is never
            // disposed, which is why the explicit Flush at the end is needed.
            StreamWriter writer = new StreamWriter(Stream, Encoding.UTF8, DefaultBufferSize, true);

            #region # local method WriteValue()...
            void WriteValue(Object value, Boolean addSeparator)
            {
                // Convert.ToString with the invariant culture keeps numbers culture-independent
                // and turns null into an empty string, so missing values become empty cells.
                String valueAsString = Convert.ToString(value, CultureInfo.InvariantCulture);

                // Example: the text Say "hi"; now is written as "Say ""hi""; now". Embedded quotes
                // are doubled and the whole value is wrapped, so a semicolon inside it does not
                // split the cell.
                if (valueAsString.Contains("\"") || valueAsString.Contains(";") || valueAsString.Contains("\r") || valueAsString.Contains("\n"))
                {
                    writer.Write("\"");
                    writer.Write(valueAsString.Replace("\"", "\"\""));
                    writer.Write("\"");
                }

                else
                    writer.Write(valueAsString);

                // The last column of each row passes false, so rows carry no trailing separator.
                if (addSeparator)
                    writer.Write(";");
            }
            #endregion

            // start execution
            ReportProgressChanged(ProgressMessages.StartExecution, null, InformationLevel.Default, 0, 0, true);
            // Parameters are read before the header is written and before the device's parameter
            // collection is walked.
            DeviceService.ReadParameters();

            // write header
            WriteValue("Index", true);
            WriteValue("Offsets", true);
            WriteValue("Id", true);
            WriteValue("Name", true);
            WriteValue("Access", true);
            WriteValue("Text", true);
            WriteValue("DefaultValue", true);
            WriteValue(".NET Type", true);
            WriteValue("Type", true);
            WriteValue("EnumerationName", true);
            // Eleven header cells in all; each row below writes its cells in the same order, so
            // adding a column means changing both places.
            WriteValue("EnumerationValues", false);
            writer.WriteLine();

            // write parameters
            Int32 progress = 0;
            Int32 iteratorIndex = 0;
            // The cast to the concrete DeviceService class is needed for the Device property,
            // which IDeviceService does not expose. Any other implementation passed to the
            // constructor makes this cast throw InvalidCastException.
            ParameterInstanceRefCollection parameterInstanceRefs = ((DeviceService)DeviceService).Device.ParameterInstanceRefs;

            foreach (ParameterInstanceRef parameterInstanceRef in parameterInstanceRefs)
            {
                CancellationToken.ThrowIfCancellationRequested();
                // Integer percentage of rows done before this one: row 5 of 20 gives 5 * 100 / 20
                // = 25. An empty collection never enters the loop, so Count is never zero here.
                progress = iteratorIndex * 100 / parameterInstanceRefs.Count;
                ParameterRef parameterRef = parameterInstanceRef.ParameterRef;
                Parameter parameter = parameterRef.Parameter;
                ReportProgressChanged(ProgressMessages.ExportParameter, new Object[] { parameterRef.Id }, InformationLevel.Default, 0, progress);

                WriteValue(iteratorIndex, true);
                // A negative result means no offset settings cover this index, and the Offsets
                // cell becomes ---.
                Int32 offsetSettingsIndex = GetOffsetSettingsIndex(iteratorIndex);

                if (offsetSettingsIndex >= 0)
                {
                    OffsetSettings offsetSettings = OffsetSettings[offsetSettingsIndex];
                    BaseIndexType baseIndexType; Int32 offset = -1;

                    // Block-relative is checked first; only an index that is not block-relative
                    // gets an object-relative offset.
                    if (offsetSettings.CheckIsBlockRelative(iteratorIndex))
                    {
                        baseIndexType = BaseIndexType.Block;
                        offset = offsetSettings.GetBlockRelativeOffset(iteratorIndex);
                    }

                    else
                    {
                        baseIndexType = BaseIndexType.Object;
                        offset = offsetSettings.GetObjectRelativeOffset(iteratorIndex);
                    }

                    // The cell holds settings index, base type and offset: settings 1 with
                    // block-relative offset 3 gives 1-Block:3.
                    WriteValue(String.Format(CultureInfo.InvariantCulture, "{0}-{1}:{2}", offsetSettingsIndex, baseIndexType, offset), true);
                }

                else
                    WriteValue("---", true);

                WriteValue(parameterRef.Id, true);
                WriteValue(parameterRef.Name, true);
                WriteValue(parameterRef.Access, true);
                WriteValue(parameter.Text, true);
                Object defaultValue = parameter.Value;
                WriteValue(defaultValue, true);
                // A null default value has no runtime type, so System.Object is written instead.
                WriteValue((defaultValue?.GetType() ?? typeof(Object)).FullName, true);
                // This is the SDK class name of the parameter type object, not the type's name in
                // the product data.
                WriteValue(parameter.ParameterType.GetType().FullName, true);

                String typeName = "";
                String enumerations = "";

                // Only restriction types fill the last two cells, e.g. EnumerationValues "Off" = 0
                // / "On" = 1; other types leave both cells empty.
                if (parameter.ParameterType is ParameterTypeRestriction parameterTypeRestriction)
                {
                    typeName = parameterTypeRestriction.Name;

                    enumerations = String.Join(" / ", parameterTypeRestriction.Enumerations.OfType<TypeRestrictionEnumeration>().Select(x => $"\"{x.Text}\" = {Convert.ToString(x.Value, CultureInfo.InvariantCulture)}"));
                }

                WriteValue(typeName, true);
                WriteValue(enumerations, false);
                writer.WriteLine();
                // Incremented at the end, so the Index cell and the offset lookup both use the
                // zero-based position of the row.
                iteratorIndex++;
            }

            // Without this, the buffered tail of the table would not reach the stream, since the
            // writer is not disposed.
            writer.Flush();
            ReportProgressChanged(ProgressMessages.ExecutionCompleted, null, InformationLevel.Default, 0, 100, true);
        }
        #endregion
    }
}
