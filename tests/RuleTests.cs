/*
 * Checks, without a reader, the frame layout built by USBCommandBuilder and the split of a pushed
 * tag payload into PC, EPC and RSSI. It also checks the mapping from status to error code, Region
 * channel filtering and reply parsing, and DeviceInformation decoding.
 */
using System;
using GARSAVIA.BUD01;
using Xunit;

namespace GARSAVIA.BUD01.Tests
{
	/// <summary>
	/// 機器なしで確かめられる規則（フレーム、タグ解析、ステータス、チャネル、装置情報）
	/// </summary>
	public class RuleTests
	{
		[Fact]
		public void BuildFramesHeaderCountCommandParametersAndXor()
		{
			USBCommandBuilder builder = new USBCommandBuilder(0x0A);
			builder.AddParameter(0x01);
			builder.AddParameters(new Byte[] { 0x7B, 0x00 });

			// The frame holds 0x50, the parameter count 3, the command, the parameters, and then
			// the XOR of all earlier bytes: 0x50^0x03^0x0A^0x01^0x7B^0x00 = 0x23.
			Assert.Equal(new Byte[] { 0x50, 0x03, 0x0A, 0x01, 0x7B, 0x00, 0x23 }, builder.Build());
		}

		[Fact]
		public void TagValueOfSplitsPcEpcAndRssi()
		{
			// The sixteen bytes are two PC bytes, twelve EPC bytes, RSSI byte 0x53 and a trailing
			// zero. The top five bits of 0x30 give six words, which is twelve EPC bytes.
			TagInformation tag = TagInformation.ValueOf(new Byte[] { 0x30, 0x00, 0x30, 0x08, 0x33, 0xB2, 0xDD, 0xD9, 0x01, 0x40, 0x00, 0x00, 0x00, 0x00, 0x53, 0x00 });

			Assert.Equal("3000", tag.Pcbit);
			Assert.Equal("300833B2DDD9014000000000", tag.Epc);
			Assert.Equal(-66, tag.Rssi);
		}

		[Theory]
		[InlineData(0xEF, RFIDScannerException.ErrorCode.Timeout)]
		[InlineData(0xF7, RFIDScannerException.ErrorCode.MismatchBcc)]
		[InlineData(0xFB, RFIDScannerException.ErrorCode.InvalidOperation)]
		[InlineData(0xFD, RFIDScannerException.ErrorCode.IllegalArgument)]
		[InlineData(0xFE, RFIDScannerException.ErrorCode.UndefinedCommand)]
		[InlineData(0x42, RFIDScannerException.ErrorCode.Unexpected)]
		public void ThrowExceptionMapsStatusToCode(Byte status, RFIDScannerException.ErrorCode code)
		{
			RFIDScannerException e = Assert.Throws<RFIDScannerException>(() => new ResponseData(status, null).ThrowException());

			Assert.Equal(code, e.Code);
			// The message carries the status as two uppercase hex digits, so 0x42 appears as 42.
			Assert.Contains(status.ToString("X2"), e.Message);
		}

		[Fact]
		public void RegionKeepsLegalChannelsOnceAndParsesReply()
		{
			Region region = new Region(Region.Code.Japan);
			region.SetChannels(new Int32[] { 11, 5, 6, 11, 33, 24 });

			Assert.Equal(new Int32[] { 11, 5, 24 }, region.GetChannels());
			Assert.Equal(new Byte[] { 11, 5, 24 }, region.GetChannelsByte());

			Region reply = Region.ValueOf(new Byte[] { 0x00, 0x01, 5, 17 });

			Assert.Equal(Region.Code.Japan, reply.RegionCode);
			Assert.True(reply.UseLBT);
			Assert.Equal(new Int32[] { 5, 17 }, reply.GetChannels());
			Assert.False(Region.ValueOf(new Byte[] { 0x00, 0x00, 5 }).UseLBT);
		}

		[Fact]
		public void DeviceInformationReadsLittleEndianClockAndLifetime()
		{
			DeviceInformation info = DeviceInformation.ValueOf(new Byte[] { 0x00, 0x5E, 0xD0, 0xB2, 0x39, 0x30, 0x00, 0x00 });

			// Bytes 0x39 0x30 read little-endian give 0x3039 = 12345. RtcDate compares equal
			// despite ToLocalTime because DateTimeOffset equality compares the instant.
			Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(0xB2D05E00), info.RtcDate);
			Assert.Equal(12345u, info.Lifetime);
		}
	}
}
