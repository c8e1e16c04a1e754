/*
 * Serializable exception that records, besides the message and an optional inner exception, the
 * path of the item where the failure occurred; the JSON importer fills it with the reader's JSON
 * path.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace VelriBex.Ixmebex.ModbusConfigTool716.Processors.Exceptions
{
  [Serializable]
  public class ExecuteException : Exception
  {
    public string ItemPath {
      get;
      private set;
    }

    public ExecuteException(string message, string itemPath, Exception innerException = null)
      : base(message, innerException)
    {
      ItemPath = itemPath;
    }

    [ExcludeFromCodeCoverage]
    protected ExecuteException(SerializationInfo info, StreamingContext context)
      : base(info, context)
    {
    }
  }
}
