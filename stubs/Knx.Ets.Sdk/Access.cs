// Stand-in for the ETS SDK's parameter access enumeration.
namespace Knx.Ets.Common.Types.Enumerations
{
  public enum Access
  {
    None,
    Read,
    ReadWrite,
  }
}
