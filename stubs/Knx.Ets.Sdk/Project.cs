// Stand-in for the ETS SDK's project types: a device and its parameter instances.
using System.Collections;
using System.Collections.Generic;
using Knx.Ets.Sdk.Product;

namespace Knx.Ets.Sdk.Project
{
  public class Device
  {
    public string Description { get; set; }

    public Product.Product Product { get; set; }

    public Hardware2Program Hardware2Program { get; set; }

    public ParameterInstanceRefCollection ParameterInstanceRefs { get; } = new ParameterInstanceRefCollection();
  }

  public class ParameterInstanceRef
  {
    public ParameterRef ParameterRef { get; set; }

    public object Value { get; set; }

    public bool IsDefault => Equals(Value, ParameterRef.Value);

    public bool IsActive { get; set; }
  }

  public class ParameterInstanceRefCollection : IEnumerable<ParameterInstanceRef>
  {
    private readonly List<ParameterInstanceRef> items = new List<ParameterInstanceRef>();

    public int Count => items.Count;

    public void Add(ParameterInstanceRef item) => items.Add(item);

    public IEnumerator<ParameterInstanceRef> GetEnumerator() => items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }
}
