/*
 * Runs one processor job from the command line. Main takes a job name, a device file and a path,
 * builds a DeviceService over the loaded device and passes the matching exporter or importer to
 * Run, which reports progress, executes the processor and disposes it. After an import, each
 * parameter whose value differs from its default is printed. The exit code is 0 on success, 2 for
 * a usage error and 1 for any exception; for an exception, every message in its chain is printed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Knx.Ets.Sdk.Project;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.DebugExporters;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Devices;
using VelriBex.Ixmebex.ModbusConfigTool716.Processors.Exceptions;

namespace VelriBex.Ixmebex.ModbusConfigTool716.Example
{
  /// <summary>
  /// Plays the host's part for the processors: reads a device file through the ETS SDK stand-in
  /// and runs one processor over a DeviceService, as MainViewModel creates it.
  /// </summary>
  public static class Program
  {
    private const string Usage = "usage: export-json|export-csv|export-mapping|export-716|export-xml <device> <out>\n" +
      "       import-json <device> <in> [886] [--restore-defaults] | import-716|import-xml <device> <in>";

    public static int Main(string[] args)
    {
      // Job, device and path are the minimum; only import-json reads any further arguments.
      if (args.Length < 3)
      {
        Console.Error.WriteLine(Usage);
        return 2;
      }

      try
      {
        Device device = DeviceFile.Load(args[1]);
        var deviceService = new DeviceService(device);
        string path = args[2];
        // An unknown job reaches the default branch and returns 2 only after the device has been
        // loaded.
        switch (args[0])
        {
          case "export-json":
            // File.Create creates the output file, or truncates an existing one, before the
            // processor runs.
            Run(new Processors.ModbusGateway8861.ConfigurationExporter(deviceService, File.Create(path)));
            break;
          case "import-json":
            // Both options are matched exactly anywhere in args, so their order after the path
            // does not matter.
            ConfigurationImporter importer = args.Contains("886")
              ? new Processors.ModbusGateway886.ConfigurationImporter(deviceService, ReadEditorText(path))
              : new Processors.ModbusGateway8861.ConfigurationImporter(deviceService, ReadEditorText(path));
            importer.RestoreParameterDefaultValues = args.Contains("--restore-defaults");
            Run(importer);
            PrintChangedParameters(device);
            break;
          case "export-csv":
            Run(new ParameterExporter(deviceService, File.Create(path), GetDebugOffsetSettings(device)));
            break;
          case "export-mapping":
            Run(new StandardMappingExporter(deviceService, File.Create(path), GetDebugOffsetSettings(device)));
            break;
          case "export-716":
            Run(new Processors.ModbusGateway716.ConfigurationExporter(deviceService, File.Create(path)));
            break;
          case "import-716":
            Run(new Processors.ModbusGateway716.ConfigurationImporter(deviceService, ReadEditorText(path)));
            PrintChangedParameters(device);
            break;
          case "export-xml":
            Run(new Processors.ModbusGateway886.ConfigurationExporter(deviceService, File.Create(path)));
            break;
          case "import-xml":
            // The XML job reads the file directly rather than through ReadEditorText, and it uses
            // the 886 offset settings.
            Run(new ConfigurationImporter(deviceService, File.OpenRead(path), Processors.ModbusGateway886.Common.OffsetSettings));
            PrintChangedParameters(device);
            break;
          default:
            Console.Error.WriteLine(Usage);
            return 2;
        }

        return 0;
      }
      catch (Exception exception)
      {
        // ItemPath locates the part of the input that failed, for example
        // general_settings.heartbeat for broken JSON.
        if (exception is ExecuteException executeException)
          Console.Error.WriteLine("Path of causing item: " + executeException.ItemPath);
        // Walking InnerException prints each wrapped cause, such as a FormatException under an
        // ExecuteException.
        for (Exception inner = exception; inner != null; inner = inner.InnerException)
          Console.Error.WriteLine("- " + inner.Message);
        return 1;
      }
    }

    /// <summary>The offset settings that MainViewModel picks for the debug exports.</summary>
    private static OffsetSettings[] GetDebugOffsetSettings(Device device)
    {
      // Only an exact match of the 886 program name selects its settings; any other program,
      // including 886.1, gets the 8861 settings.
      if (device.Hardware2Program.ApplicationProgram.Name == "KNX Modbus RTU Gateway 886")
        return Processors.ModbusGateway886.Common.OffsetSettings;
      return Processors.ModbusGateway8861.Common.OffsetSettings;
    }

    private static void PrintChangedParameters(Device device)
    {
      foreach (ParameterInstanceRef parameter in device.ParameterInstanceRefs.Where(x => !x.IsDefault))
        Console.WriteLine($"{parameter.ParameterRef.Id} = {parameter.Value}");
    }

    /// <summary>Reads the JSON as MainViewModel hands the editor's text to an importer.</summary>
    private static Stream ReadEditorText(string path)
    {
      // The file is decoded from UTF-8 into a string and encoded back to UTF-8 bytes. ReadAllText
      // drops a byte order mark and GetBytes writes none, so the importer gets the bytes an editor
      // string would give.
      return new MemoryStream(Encoding.UTF8.GetBytes(File.ReadAllText(path, Encoding.UTF8)));
    }

    private static void Run(Processor processor)
    {
      // The using block disposes the processor even when Execute throws, and the exception still
      // reaches the catch in Main.
      using (processor)
      {
        // Progress goes to standard error, which keeps standard output for the list of changed
        // parameters.
        processor.ProgressChanged += (sender, e) => Console.Error.WriteLine(e.Message);
        processor.Execute();
      }
    }
  }
}
