/*
 * Defines the device operations processors rely on: reading parameters, two events around that
 * read, and looking parameters up by index or reference id. It also covers getting and setting
 * their values and active state, restoring defaults, and returning dynamic configuration XML. The
 * exporters call ReadParameters before walking parameters and query GetDynamicConfiguration for
 * when conditions.
 */
using System;
using System.Threading;
using System.Xml;

namespace VelriBex.Ixmebex.ModbusConfigTool716.Processors.Devices
{
    public interface IDeviceService
    {
        #region # events...
        event EventHandler AfterReadParameters;
        event EventHandler BeforeReadParameters;
        #endregion

        #region # properties...
        String Description { get; }
        Boolean HasChangedParameters { get; }
        String Name { get; }
        Parameter[] Parameters { get; }
        #endregion

        #region # methods...
        XmlDocument GetDynamicConfiguration();
        Parameter GetParameter(Int32 index);
        Parameter GetParameter(String referenceId);
        Boolean GetParameterIsActive(Parameter parameter);
        Object GetParameterValue(Parameter parameter);
        void ReadParameters();
        void RestoreParameterDefaultValues(CancellationToken cancellationToken);
        void SetParameterValue(Parameter parameter, Object value);
        #endregion
    }
}
