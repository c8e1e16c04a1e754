// Stand-in for the ETS SDK's logger: writes each line with its level through System.Diagnostics.Trace.
using System;
using System.Diagnostics;
using System.Globalization;

namespace Knx.Ets.Sdk
{
  public class Logger
  {
    private readonly string name;

    public Logger(string name)
    {
      this.name = name;
    }

    public void Debug(string message) => Write("DEBUG", message);

    public void DebugFormat(string format, params object[] args) => Write("DEBUG", string.Format(CultureInfo.InvariantCulture, format, args));

    public void Error(string message, Exception exception) => Write("ERROR", message + Environment.NewLine + exception);

    public void Info(string message) => Write("INFO", message);

    public void InfoFormat(string format, params object[] args) => Write("INFO", string.Format(CultureInfo.InvariantCulture, format, args));

    public void Warn(string message) => Write("WARN", message);

    private void Write(string level, string message)
    {
      Trace.WriteLine($"{level} [{name}] {message}");
    }
  }
}
