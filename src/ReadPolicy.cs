/*
 * Read policy values sent as the second SetPollingPolicy parameter byte.
 */
namespace GARSAVIA.BUD01
{
	public enum ReadPolicy
	{
		Unknown = 0xFF,
		Once = 0x01,
		Continuous = 0x00,
		Depulication = 0x02,
		Toggle = 0x03
	}
}
