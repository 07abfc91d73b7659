/*
 * Holds the reader clock time and a lifetime counter, fixed once ValueOf decodes them from an
 * eight-byte reply.
 */
using System;
using System.Text;

namespace GARSAVIA.BUD01
{
	/// <summary>
	/// 装置情報（RTCの日時と装置寿命）
	/// </summary>
	public class DeviceInformation
	{
		public DateTimeOffset RtcDate { get; private set; }
		public UInt32 Lifetime { get; private set; }

		private DeviceInformation(DateTimeOffset rtcDate, UInt32 lifetime)
		{
			this.RtcDate = rtcDate;
			this.Lifetime = lifetime;
		}

		public override String ToString()
		{
			StringBuilder builder = new StringBuilder();
			builder.Append("RtcDate=" + RtcDate);
			builder.Append(", Lifetime=" + Lifetime);
			return builder.ToString();
		}

		/// <summary>
		/// 日時情報取得の応答を解析する
		/// 0～3バイト目：RTC（UNIX秒、リトルエンディアン）、4～7バイト目：装置寿命（リトルエンディアン）
		/// </summary>
		public static DeviceInformation ValueOf(Byte[] otherInfo)
		{
			// A reply shorter than eight bytes makes BitConverter throw.
			UInt32 seconds = BitConverter.ToUInt32(otherInfo, 0);
			UInt32 lifetime = BitConverter.ToUInt32(otherInfo, 4);

			// The seconds are read as unsigned, so 0xB2D05E00 (3000000000) stays positive. The
			// instant is then shown at this machine's local offset.
			return new DeviceInformation(DateTimeOffset.FromUnixTimeSeconds(seconds).ToLocalTime(), lifetime);
		}
	}
}
