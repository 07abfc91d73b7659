/*
 * Operating states whose values match the first parameter byte that OperateSuspend and
 * OperateWorking send.
 */
namespace GARSAVIA.BUD01
{
	public enum OperationState
	{
		Suspended = 0x00,
		Working = 0x40
	}
}
