/*
 * Holds one tag read: PC bits and EPC as hex, RSSI in dBm, and a timestamp. ValueOf decodes a
 * pushed tag frame's other-info bytes. Bytes 0–1 are the PC, the bytes up to the last two are the
 * EPC, and the second-to-last byte is RSSI, split into two 4-bit parts that a log formula turns
 * into dBm. ReadDate is taken as the local time at decoding.
 */
using System;
using System.Globalization;
using System.Text;

namespace GARSAVIA.BUD01
{
	public class TagInformation
	{
		public String Pcbit { get; private set; }
		public String Epc { get; private set; }
		public Int32 Rssi { get; private set; }
		public DateTimeOffset ReadDate { get; private set; }

		public TagInformation(String pcbit, String epc, Int32 rssi, DateTimeOffset readDate)
		{
			this.Pcbit = pcbit;
			this.Epc = epc;
			this.Rssi = rssi;
			this.ReadDate = readDate;
		}

		public override String ToString()
		{
			StringBuilder builder = new StringBuilder();
			builder.Append("Pcbit=" + Pcbit);
			builder.Append(", Epc=" + Epc);
			builder.Append(", Rssi=" + Rssi);
			builder.Append(", ReadDate=" + ReadDate);
			return builder.ToString();
		}

		public static TagInformation ValueOf(Byte[] tagData)
		{
			String pcbit  = BitConverter.ToString(new Byte[] { tagData[0], tagData[1] }).Replace("-", String.Empty);
			// The four bytes left out are the two PC bytes and the two trailing bytes; 4 bytes in
			// gives an empty EPC.
			Int32 epcSize = tagData.Length - 4;
			String epc    = BitConverter.ToString(tagData, 2, epcSize).Replace("-", String.Empty);

			String rssi   = tagData[tagData.Length-2].ToString("X2");

			UInt32 rssi1 = 0;
			UInt32.TryParse(rssi.Substring(0, 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rssi1);

			UInt32 rssi2 = 0;
			UInt32.TryParse(rssi.Substring(1, 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rssi2);

			Double amp = Math.Max(rssi1, rssi2);
			Double amp2 = Math.Abs((Int64)rssi1 - (Int64)rssi2);
			// For example, RSSI byte 0x86 gives parts 8 and 6, so amp is 8 and amp2 is 2. The
			// formula gives 16.8 + 2.125 − 79.5 = −60.575, which the cast truncates to −60.
			Int32 rssiDbm = (Int32)((2.1 * amp) + (10 * Math.Log10(1 + Math.Pow(10, -1 * amp2 / 10))) - 79.5);

			// The time of decoding, not a time supplied by the device.
			DateTimeOffset readTime = DateTimeOffset.Now;

			return new TagInformation(pcbit, epc, rssiDbm, readTime);
		}
	}
}
