/*
 * Device connection types; each value is sent as a byte when setting the read policy.
 */
namespace GARSAVIA.BUD01
{
	public enum ConnectMode
	{
		Handy   = 0x00,
		Tabletop= 0x01,
		USB     = 0x02
	}
}
