using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GARSAVIA.BUD01;
using Stubs;
using Xunit;

namespace GARSAVIA.BUD01.Tests
{
	/// <summary>
	/// RFIDScanner の各機能を、擬似端末上のリーダーの代役に対して呼び出し元と同じ手順で動かす
	/// </summary>
	public class ScannerTests : IDisposable
	{
		/// <summary>
		/// EPC96 is twelve bytes, six words and PC 3000. EPC128 is sixteen bytes, eight words and
		/// PC 4000.
		/// </summary>
		private const String EPC96  = "300833B2DDD9014000000000";
		private const String EPC128 = "E280116060000200000000000000000A";

		private readonly ReaderStandIn mStandIn = new ReaderStandIn();
		private readonly RFIDScanner mScanner = new RFIDScanner();

		public ScannerTests()
		{
			mScanner.Open(mStandIn.PortName);
			mScanner.ControlUsb(true);
		}

		public void Dispose()
		{
			// 相手のいなくなったポートでは受信スレッドが空回りするため、代役より先に閉じる
			mScanner.Close();
			mStandIn.Dispose();
		}

		/// <summary>
		/// 最後に送られたフレームのコマンドとパラメータ
		/// </summary>
		private Byte[] LastSent()
		{
			Byte[] frame = mStandIn.Received.Last();
			// Drops the 0x50 header, the count byte and the trailing XOR byte, so Restart's frame
			// 0x50 0x01 0x01 0x03 XOR gives {0x01, 0x03}.
			return frame.Skip(2).Take(frame.Length - 3).ToArray();
		}

		private static void AssertCode(RFIDScannerException.ErrorCode code, Action call)
		{
			Assert.Equal(code, Assert.Throws<RFIDScannerException>(call).Code);
		}

		/// <summary>
		/// 検出を開始し、count 件の通知を待ってから停止する
		/// </summary>
		private List<TagInformation> Poll(Int32 count)
		{
			List<TagInformation> tags = new List<TagInformation>();
			CountdownEvent pushed = new CountdownEvent(count);
			mScanner.DataReceivedHandler = (sender, tag) =>
			{
				lock (tags)
				{
					tags.Add(tag);
					// Pushes beyond count are still collected, but they no longer signal, because
					// Signal on a set CountdownEvent throws.
					if (!pushed.IsSet)
					{
						pushed.Signal();
					}
				}
			};

			mScanner.StartPolling();
			// The test fails if count pushes do not arrive within five seconds.
			Assert.True(pushed.Wait(5000));
			mScanner.StopPolling();
			return tags;
		}

		[Fact]
		public void CloseKeepsProcessAliveAndPortReopens()
		{
			Assert.True(mScanner.IsOpened());

			mScanner.Close();
			Thread.Sleep(300);
			Assert.False(mScanner.IsOpened());

			mScanner.Open(mStandIn.PortName);
			mScanner.ControlUsb(true);
			Assert.True(mScanner.IsOpened());
		}

		[Fact]
		public void SettingCallsNeedUsbControl()
		{
			mScanner.ControlUsb(false);

			// With USB control off, a setting call fails with Closed, the same code a never-opened
			// scanner gives in DirectCommandErrorsMapToCodes.
			AssertCode(RFIDScannerException.ErrorCode.Closed, () => mScanner.Restart());
		}

		[Fact]
		public void RestartAndOperateSendTheirFrames()
		{
			mScanner.Restart();
			Assert.Equal(new Byte[] { 0x01, 0x03 }, LastSent());
			mScanner.OperateSuspend();
			Assert.Equal(new Byte[] { 0x08, 0x00, 0x00, 0x00 }, LastSent());
			// Without a time the bytes are 0x40, 0x00. With a time the first byte becomes 0xC0 and
			// the time follows, so 30 gives {0xC0, 30, 0x00}. The times 0 and 256 fail with
			// IllegalArgument.
			mScanner.OperateWorking();
			Assert.Equal(new Byte[] { 0x08, 0x40, 0x00, 0x00 }, LastSent());
			mScanner.OperateWorking(30);
			Assert.Equal(new Byte[] { 0x08, 0xC0, 30, 0x00 }, LastSent());

			AssertCode(RFIDScannerException.ErrorCode.IllegalArgument, () => mScanner.OperateWorking(0));
			AssertCode(RFIDScannerException.ErrorCode.IllegalArgument, () => mScanner.OperateWorking(256));
		}

		[Fact]
		public void SetTimeIsReadBackWithLifetime()
		{
			DateTimeOffset time = new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.Zero);
			mStandIn.Lifetime = 123456;

			mScanner.SetTime(time);
			DeviceInformation info = mScanner.GetInformation();

			Assert.InRange((info.RtcDate - time).TotalSeconds, 0, 1);
			Assert.Equal(123456u, info.Lifetime);
			AssertCode(RFIDScannerException.ErrorCode.IllegalArgument, () => mScanner.SetTime(DateTimeOffset.FromUnixTimeSeconds(15)));
		}

		[Fact]
		public void FirmwareVersionsAreRead()
		{
			mStandIn.MainFirmwareActual = "01.00.07";
			mStandIn.MainFirmwareExpect = "01.00.08";
			mStandIn.BleFirmwareActual  = "03.10.00";

			FirmwareInformation main = mScanner.GetMainFirmwareInformation();

			Assert.Equal("01.00.07", main.ActualVersion);
			Assert.Equal("01.00.08", main.ExpectVersion);
			Assert.Equal("03.10.00", mScanner.GetBleFirmwareInformation().ActualVersion);
		}

		[Fact]
		public void PollingPushesTagsFilteredByTargetAndRssiSetting()
		{
			mStandIn.Tags.Add(new ReaderStandIn.Tag(EPC128, 0x53));
			mStandIn.Tags.Add(new ReaderStandIn.Tag(EPC96, 0x53));

			List<TagInformation> tags = Poll(2);

			Assert.Equal(new String[] { EPC96, EPC128 }, tags.Select(t => t.Epc).OrderBy(e => e));
			Assert.Equal("3000", tags.Single(t => t.Epc == EPC96).Pcbit);
			Assert.Equal("4000", tags.Single(t => t.Epc == EPC128).Pcbit);
			Assert.All(tags, t => Assert.Equal(-66, t.Rssi));

			mScanner.ControlRssiMonitor(false);
			mScanner.SetPollingTarget(EPCLength.bit96);
			tags = Poll(1);

			// 128 ビットのタグが先に通知されるはずなので、96 ビットのタグの通知時点で判定できる
			Assert.Equal(EPC96, tags.Single().Epc);
			// RSSI バイト 0x00 は -76 dBm
			Assert.Equal(-76, tags.Single().Rssi);
		}

		[Fact]
		public void PollingPolicyIsCheckedBeforeSending()
		{
			mScanner.SetPollingPolicy(ConnectMode.USB, ReadPolicy.Toggle);
			Assert.Equal(new Byte[] { 0x05, 0x02, 0x03 }, LastSent());

			Int32 sent = mStandIn.Received.Length;
			AssertCode(RFIDScannerException.ErrorCode.IllegalArgument, () => mScanner.SetPollingPolicy(ConnectMode.Handy, ReadPolicy.Toggle));
			AssertCode(RFIDScannerException.ErrorCode.IllegalArgument, () => mScanner.SetPollingPolicy(ConnectMode.Tabletop, ReadPolicy.Once));
			Assert.Equal(sent, mStandIn.Received.Length);
		}

		[Fact]
		public void PollingSettingKeepsLegalChannelsAndLbt()
		{
			mScanner.SetPollingSetting(Region.Code.Japan, new Int32[] { 5, 11, 99 }, true);
			Region region = mScanner.GetPollingSetting();

			Assert.Equal(Region.Code.Japan, region.RegionCode);
			Assert.True(region.UseLBT);
			// Channel 99 is dropped before sending. A list whose only channel is illegal fails
			// with IllegalArgument.
			Assert.Equal(new Int32[] { 5, 11 }, region.GetChannels());
			AssertCode(RFIDScannerException.ErrorCode.IllegalArgument, () => mScanner.SetPollingSetting(Region.Code.Japan, new Int32[] { 99 }, false));
		}

		[Fact]
		public void ReadTagReturnsWordsAsHexAndChecksArguments()
		{
			ReaderStandIn.Tag tag = new ReaderStandIn.Tag(EPC96, 0x53);
			tag.Banks[3] = new Byte[] { 0x12, 0xAB, 0xcd, 0xef, 0x01, 0x02 };
			mStandIn.Tags.Add(tag);

			// Offset 1 word and length 2 words select bytes 2 to 5 of bank 3, returned as
			// CDEF0102. In the frame the offset and mask position are little-endian 16-bit values,
			// and the mask "a5" becomes 0xA5.
			Assert.Equal("CDEF0102", mScanner.ReadTag(3, 1, 2, 8, 32, "a5"));
			Assert.Equal(new Byte[] { 0x25, 3, 1, 0, 2, 8, 32, 0, 0xA5 }, LastSent());

			Action[] illegal = new Action[]
			{
				() => mScanner.ReadTag(0, 0, 1),
				() => mScanner.ReadTag(1, -1, 1),
				() => mScanner.ReadTag(1, 0, 9),
				() => mScanner.ReadTag(1, 0, 1, 256, 32, "00"),
				() => mScanner.ReadTag(1, 0, 1, 8, 32, "A"),
				() => mScanner.ReadTag(1, 0, 1, 8, 32, "ZZ"),
			};
			// Each call breaks one rule: bank 0, a negative offset, nine words, mask length 256,
			// an odd-length mask or a non-hex mask.
			foreach (Action call in illegal)
			{
				AssertCode(RFIDScannerException.ErrorCode.IllegalArgument, call);
			}

			mStandIn.Tags.Clear();
			AssertCode(RFIDScannerException.ErrorCode.Timeout, () => mScanner.ReadTag(3, 0, 1));
		}

		[Fact]
		public void RecordsAreCountedTakenOutAndDeleted()
		{
			mStandIn.Tags.Add(new ReaderStandIn.Tag(EPC128, 0x53));
			mStandIn.Tags.Add(new ReaderStandIn.Tag(EPC96, 0x53));
			Poll(2);

			// Each pushed tag is also queued as a record in push order, so records come out with
			// the 128-bit tag first, as the tags were added.
			Assert.Equal(2, mScanner.GetRecordCount());
			TagInformation first = mScanner.GetOutRecord();
			Assert.Equal("4000", first.Pcbit);
			Assert.Equal(EPC128, first.Epc);
			Assert.Equal(EPC96, mScanner.GetOutRecord().Epc);
			Assert.Null(mScanner.GetOutRecord());

			Poll(2);
			mScanner.DeleteRecords();
			Assert.Equal(0, mScanner.GetRecordCount());
		}

		[Fact]
		public void FunctionsAndBuzzerSendTheirBits()
		{
			mScanner.SetFunctions(true, true, false, false, false);
			// The arguments true, true, false, false, false give 0x0D, binary 00001101. Buzzer
			// setting 1 sends 0x01, 0x7B, 0x00, and 2 fails with IllegalArgument.
			Assert.Equal(new Byte[] { 0x04, 0x0D }, LastSent());
			mScanner.SetBuzzerSetting(1);
			Assert.Equal(new Byte[] { 0x0A, 0x01, 0x7B, 0x00 }, LastSent());

			AssertCode(RFIDScannerException.ErrorCode.IllegalArgument, () => mScanner.SetBuzzerSetting(2));
		}

		[Fact]
		public void QValueIsWrittenAndReadBack()
		{
			mScanner.SetQValue(4);

			Assert.Equal(4, mScanner.GetQValue());
			AssertCode(RFIDScannerException.ErrorCode.IllegalArgument, () => mScanner.SetQValue(9));
		}

		[Fact]
		public void DirectCommandErrorsMapToCodes()
		{
			AssertCode(RFIDScannerException.ErrorCode.UndefinedCommand, () => mScanner.SendDirectCommand(new USBCommandBuilder(0x77).Build()).ThrowException());

			Byte[] broken = new USBCommandBuilder(0x01).Build();
			broken[broken.Length - 1] ^= 0xFF;
			AssertCode(RFIDScannerException.ErrorCode.MismatchBcc, () => mScanner.SendDirectCommand(broken).ThrowException());

			// A never-opened scanner throws Closed from SendDirectCommand itself.
			AssertCode(RFIDScannerException.ErrorCode.Closed, () => new RFIDScanner().SendDirectCommand(broken));
		}
	}
}
