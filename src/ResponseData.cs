/*
 * Holds a reply's status byte and payload bytes. ThrowException turns the status into an
 * RFIDScannerException whose code names the known error statuses.
 */
using System;
using System.Text;

namespace GARSAVIA.BUD01
{
	/// <summary>
	/// 機器からの応答データ（ステータスと OTHER INFORMATION）
	/// </summary>
	public class ResponseData
	{
		public Byte Status { get; private set; }
		public Byte[] OtherInfo { get; private set; }

		public ResponseData(Byte status, Byte[] otherInfo)
		{
			this.Status = status;
			this.OtherInfo = otherInfo;
		}

		public override String ToString()
		{
			StringBuilder builder = new StringBuilder();
			builder.Append("Status=" + Status.ToString("X2"));
			// A null payload prints as empty, and any other payload prints as uppercase hex
			// without separators, so {0x0A, 0xFF} prints as 0AFF.
			builder.Append(", OtherInfo=" + (OtherInfo == null ? String.Empty : BitConverter.ToString(OtherInfo).Replace("-", String.Empty)));
			return builder.ToString();
		}

		/// <summary>
		/// ステータスに応じたエラーコードで例外をスローする
		/// </summary>
		public void ThrowException()
		{
			RFIDScannerException.ErrorCode code;
			switch (Status)
			{
				case 0xEF: code = RFIDScannerException.ErrorCode.Timeout;          break;
				case 0xF7: code = RFIDScannerException.ErrorCode.MismatchBcc;      break;
				case 0xFB: code = RFIDScannerException.ErrorCode.InvalidOperation; break;
				case 0xFD: code = RFIDScannerException.ErrorCode.IllegalArgument;  break;
				case 0xFE: code = RFIDScannerException.ErrorCode.UndefinedCommand; break;
				// Any other status, 0x00 included, maps to Unexpected, and the method throws
				// whatever the status is.
				default:   code = RFIDScannerException.ErrorCode.Unexpected;       break;
			}

			throw new RFIDScannerException(code, "コマンドの実行に失敗しました (ステータス=0x" + Status.ToString("X2") + ")");
		}
	}
}
