/*
 * Holds two firmware version strings, the actual one and the expected one, fixed after
 * construction, and formats them for printing.
 */
using System;
using System.Text;

namespace GARSAVIA.BUD01
{
	/// <summary>
	/// ファームウェア情報（実際のバージョンと期待するバージョン）
	/// </summary>
	public class FirmwareInformation
	{
		public String ActualVersion { get; private set; }
		public String ExpectVersion { get; private set; }

		/// <summary>
		/// Either argument may be null, and ToString then shows nothing after its equals sign.
		/// </summary>
		public FirmwareInformation(String actual, String expect)
		{
			this.ActualVersion = actual;
			this.ExpectVersion = expect;
		}

		public override String ToString()
		{
			StringBuilder builder = new StringBuilder();
			builder.Append("ActualVersion=" + ActualVersion);
			builder.Append(", ExpectVersion=" + ExpectVersion);
			return builder.ToString();
		}
	}
}
