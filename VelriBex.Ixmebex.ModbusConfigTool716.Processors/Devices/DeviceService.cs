/*
 * Wraps one ETS device and exposes its parameter instances as Parameter objects that are built on
 * first use. ReadParameters fills three caches together: the ordered parameter list, a lookup by
 * reference id, and a map from each Parameter object back to its ETS instance reference. Every
 * getter and setter calls it first, so callers never need an explicit read. Values are read and
 * written through the instance references, not through the Parameter objects.
 * RestoreParameterDefaultValues clears all three caches, so the next access rebuilds them with new
 * Parameter objects and raises both read events again.
 */
using VelriBex.Ixmebex.ModbusConfigTool716.Core.Extensions;
using VelriBex.Ixmebex.ModbusConfigTool716.Core.Helper;
using Knx.Ets.Sdk.Project;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Xml;

namespace VelriBex.Ixmebex.ModbusConfigTool716.Processors.Devices
{
  [ExcludeFromCodeCoverage]
  public class DeviceService : IDeviceService
  {
    /// <summary>
    /// Null means not yet read, and ReadParameters checks only this field to decide whether to
    /// rebuild.
    /// </summary>
    private List<Parameter> parameters;
    private Dictionary<string, Parameter> parameterReferenceIdMapping;
    /// <summary>
    /// Keyed by Parameter instance, and Parameter does not override equality. Lookups therefore
    /// succeed only with objects from the current cache, and objects kept from before a restore
    /// throw KeyNotFoundException.
    /// </summary>
    private Dictionary<Parameter, ParameterInstanceRef> parameterInstanceReferenceMapping;
    
    public Device Device {
      get;
      private set;
    }

    public string Description
    {
      get { return Device.Description; }
    }
    
    public bool HasChangedParameters
    {
      get {
        ReadParameters();
        // False when the device has no parameter instances.
        return parameterInstanceReferenceMapping.Values.Any((parameter) => !parameter.IsDefault);
      }
    }

    public string Name
    {
      get { return Device.Product.ToString(); }
    }

    public Parameter[] Parameters
    {
      get {
        ReadParameters();
        // ToArray hands out a new array, so callers cannot replace entries in the cache.
        return parameters.ToArray();
      }
    }

    public DeviceService(Device device)
    {
      ArgumentChecker.CheckNull(device, nameof(device));

      Device = device;
    }
    
    public event EventHandler AfterReadParameters;
    public event EventHandler BeforeReadParameters;

    public XmlDocument GetDynamicConfiguration()
    {
      return Device.Hardware2Program.ApplicationProgram.Dynamic;
    }

    public Parameter GetParameter(int index)
    {
      ReadParameters();

      // Out-of-range indexes give null instead of throwing: with three parameters, both 3 and -1
      // return null.
      if (index >= 0 && index < parameters.Count)
        return parameters[index];
      return null;
    }

    public Parameter GetParameter(string referenceId)
    {
      ReadParameters();

      return parameterReferenceIdMapping.GetValue(referenceId);
    }

    public bool GetParameterIsActive(Parameter parameter)
    {
      ArgumentChecker.CheckNull(parameter, nameof(parameter));
      ReadParameters();

      return parameterInstanceReferenceMapping[parameter].IsActive;
    }

    public object GetParameterValue(Parameter parameter)
    {
      ArgumentChecker.CheckNull(parameter, nameof(parameter));
      ReadParameters();

      return parameterInstanceReferenceMapping[parameter].Value;
    }

    public void RestoreParameterDefaultValues(CancellationToken cancellationToken)
    {
      // Walks the device's instance references directly rather than the cache, so it works before
      // any read.
      foreach (ParameterInstanceRef parameter in Device.ParameterInstanceRefs)
      {
        cancellationToken.ThrowIfCancellationRequested();

        // Copies the ParameterRef value onto the instance when the instance is not at its default
        // or when it is active.
        if (!parameter.IsDefault || parameter.IsActive)
          parameter.Value = parameter.ParameterRef.Value;
      }
      // Reached only after the whole loop; a cancellation thrown mid-loop keeps the old caches and
      // leaves the values already reset.
      parameters = null;
      parameterReferenceIdMapping = null;
      parameterInstanceReferenceMapping = null;
    }

    public void ReadParameters()
    {
      if (parameters != null)
        return;

      // Raised only when the caches are actually rebuilt, not on calls that find them filled.
      OnBeforeReadParameters();

      var readParameters = new List<Parameter>();
      parameterReferenceIdMapping = new Dictionary<string, Parameter>();
      parameterInstanceReferenceMapping = new Dictionary<Parameter, ParameterInstanceRef>();
      int index = 0;
      foreach (ParameterInstanceRef parameterInstanceReference in Device.ParameterInstanceRefs)
      {
        Knx.Ets.Sdk.Product.ParameterRef parameterReference = parameterInstanceReference.ParameterRef;
        // Index follows enumeration order from zero. The name is the parameter text in snake case,
        // and the type is the runtime type of the parameter's value. The access type is parsed
        // case-insensitively from the ETS access name, so Enum.Parse throws if AccessType has no
        // member with that name.
        Parameter parameter = new Parameter(index, parameterReference.Id, parameterReference.Parameter.Text.ConvertToSnakeCase(),
          parameterReference.Parameter.Value.GetType(), (AccessType)Enum.Parse(typeof(AccessType), parameterReference.Access.ToString(), true));
        readParameters.Add(parameter);
        // A duplicate reference id overwrites the earlier entry, so lookup by id returns the last
        // parameter read.
        parameterReferenceIdMapping[parameter.ReferenceId] = parameter;
        parameterInstanceReferenceMapping[parameter] = parameterInstanceReference; 
        index++;
      }
      // Set only once every parameter has been read, so a failure leaves no partial cache behind.
      parameters = readParameters;
      
      OnAfterReadParameters();
    }

    public void SetParameterValue(Parameter parameter, object value)
    {
      ArgumentChecker.CheckNull(parameter, nameof(parameter));
      ReadParameters();

      parameterInstanceReferenceMapping[parameter].Value = value;
    }

    protected virtual void OnAfterReadParameters()
    {
      AfterReadParameters?.Invoke(this, System.EventArgs.Empty);
    }

    protected virtual void OnBeforeReadParameters()
    {
      BeforeReadParameters?.Invoke(this, System.EventArgs.Empty);
    }
  }
}
