/*
 * Immutable event data for a progress report: a message, its information level, a percentage and
 * whether the message should be flushed. All are stored exactly as passed, with no range check on
 * the percentage.
 */
using System;

namespace VelriBex.Ixmebex.ModbusConfigTool716.Processors.EventArgs
{
  public class ProgressChangedEventArgs : System.EventArgs
  {
    public bool FlushMessage {
      get;
      private set;
    }

    public InformationLevel InformationLevel {
      get;
      private set;
    }

    public string Message {
      get;
      private set;
    }

    public int ProgressPercentage {
      get;
      private set;
    }

    public ProgressChangedEventArgs(string message, InformationLevel informationLevel, int progressPercentage, bool flushMessage)
    {
      Message = message;
      InformationLevel = informationLevel;
      ProgressPercentage = progressPercentage;
      FlushMessage = flushMessage;
    }
  }
}
