/*
 * Loads device files from the test output folder or from inline XML, runs a processor over an
 * in-memory stream and reads back its text. It also reads parameter values from a loaded device.
 * Run is the common path: each test supplies a factory that builds a processor around the stream
 * Run provides.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Knx.Ets.Sdk.Project;
using Newtonsoft.Json.Linq;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Devices;

namespace VelriBex.Ixmebex.ModbusConfigTool716.Tests
{
  /// <summary>Loads the sample devices and runs processors the way MainViewModel does.</summary>
  internal static class Sample
  {
    public const string Gateway8861 = "ModbusGateway8861.xml";
    public const string Gateway716 = "ModbusGateway716.xml";

    /// <summary>
    /// Sample devices are read from a devices folder beside the test assembly, and data files from
    /// a data folder.
    /// </summary>
    public static Device Load(string name) => DeviceFile.Load(Path.Combine(AppContext.BaseDirectory, "devices", name));

    public static Device LoadFromText(string deviceXml)
    {
      // DeviceFile.Load reads from a path, so inline XML goes through a temporary file. The file
      // is deleted in finally even when loading throws.
      string path = Path.GetTempFileName();
      File.WriteAllText(path, deviceXml);
      try
      {
        return DeviceFile.Load(path);
      }
      finally
      {
        File.Delete(path);
      }
    }

    public static string ReadData(string name) => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", name));

    /// <summary>Runs the processor created over the stream and returns what was written to it.</summary>
    public static string Run(Func<MemoryStream, Processor> createProcessor, MemoryStream stream = null)
    {
      // A caller may pass a stream that already holds input, such as one built by EditorText.
      // Otherwise an empty stream is used.
      stream = stream ?? new MemoryStream();
      // The processor is disposed before the stream is read. MemoryStream.ToArray still works
      // after the stream has been closed.
      using (Processor processor = createProcessor(stream))
        processor.Execute();
      // A leading UTF-8 byte order mark is dropped so the text can be parsed directly as XML or
      // JSON.
      return Encoding.UTF8.GetString(stream.ToArray()).TrimStart('\uFEFF');
    }

    public static MemoryStream EditorText(string json) => new MemoryStream(Encoding.UTF8.GetBytes(json));

    public static JObject Export8861(Device device) =>
      JObject.Parse(Run(stream => new Processors.ModbusGateway8861.ConfigurationExporter(new DeviceService(device), stream)));

    /// <summary>
    /// Single throws when the id matches no parameter instance or more than one.
    /// </summary>
    public static object Value(Device device, string id) =>
      device.ParameterInstanceRefs.Single(x => x.ParameterRef.Id == id).Value;

    /// <summary>
    /// Lists each parameter that differs from its default as id=value.
    /// </summary>
    public static string[] ChangedParameters(Device device) =>
      device.ParameterInstanceRefs.Where(x => !x.IsDefault).Select(x => $"{x.ParameterRef.Id}={x.Value}").ToArray();
  }
}
