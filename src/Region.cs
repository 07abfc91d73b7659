/*
 * Models a radio region with its LBT flag and channel list. SetChannels filters the requested
 * numbers against a per-region table of allowed channels. ValueOf rebuilds a region from a
 * settings reply without that filter. GetChannelsByte gives the list as bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GARSAVIA.BUD01
{
	/// <summary>
	/// 電波法の地域と、その地域で使用するチャネルと LBT
	/// </summary>
	public class Region
	{
		/// <summary>
		/// 地域コード（機器に送る値）
		/// </summary>
		public enum Code
		{
			Japan = 0x00
		}

		/// <summary>
		/// 地域ごとに使用できるチャネル番号
		/// </summary>
		private static readonly Dictionary<Code, Int32[]> mLegalChannels = new Dictionary<Code, Int32[]>()
		{
			{ Code.Japan, new Int32[] { 5, 11, 17, 23, 24, 25, 26, 27, 28, 29, 30, 31, 32 } }
		};

		private List<Int32> mChannels;

		public Code RegionCode { get; private set; }
		public Boolean UseLBT { get; set; }

		public Region(Code name)
		{
			this.RegionCode = name;
			mChannels = new List<Int32>();
		}

		public override String ToString()
		{
			StringBuilder builder = new StringBuilder();
			builder.Append("RegionCode=" + RegionCode);
			builder.Append(", UseLBT=" + UseLBT);
			builder.Append(", Channels=" + String.Join(" ", mChannels));
			return builder.ToString();
		}

		/// <summary>
		/// 使用するチャネルの設定
		/// 地域で使用できないチャネルと重複したチャネルは除外する
		/// </summary>
		/// <param name="channels">チャネル番号</param>
		public void SetChannels(Int32[] channels)
		{
			// Keeps request order and first occurrences, so for Japan {11, 5, 6, 11, 33, 24} gives
			// {11, 5, 24}. A region code missing from the table makes the dictionary lookup throw.
			mChannels = channels.Where(c => mLegalChannels[RegionCode].Contains(c)).Distinct().ToList();
		}

		public Int32[] GetChannels()
		{
			return mChannels.ToArray();
		}

		public Byte[] GetChannelsByte()
		{
			// The cast keeps only the low eight bits, and every channel allowed for Japan is below
			// 256.
			return mChannels.Select(c => (Byte)c).ToArray();
		}

		/// <summary>
		/// チャネル設定取得の応答を解析する
		/// 0バイト目：地域コード、1バイト目：LBT（0x01 : 使用する）、2バイト目以降：チャネル番号
		/// </summary>
		public static Region ValueOf(Byte[] data)
		{
			Region region = new Region((Code)data[0]);
			region.UseLBT = (data[1] == 0x01);
			// Channels read from the device are not checked against the table.
			region.mChannels = data.Skip(2).Select(b => (Int32)b).ToList();
			return region;
		}
	}
}
