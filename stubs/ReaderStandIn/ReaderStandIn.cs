// 読み取り装置（UHF RFID リーダー）の代役（stand-in）。実機は再現しない。
// 擬似端末のマスター側でリーダーのフレームに応答し、ライブラリはスレーブ側を本物のシリアルポートとして開く。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Stubs
{
	/// <summary>
	/// 擬似端末の上でリーダーのフレームに応答する代役
	/// </summary>
	public class ReaderStandIn : IDisposable
	{
		[DllImport("libc", SetLastError = true)]
		private static extern Int32 posix_openpt(Int32 flags);
		[DllImport("libc", SetLastError = true)]
		private static extern Int32 grantpt(Int32 fd);
		[DllImport("libc", SetLastError = true)]
		private static extern Int32 unlockpt(Int32 fd);
		[DllImport("libc", SetLastError = true)]
		private static extern IntPtr ptsname(Int32 fd);

		private const Int32 O_RDWR   = 0x002;
		private const Int32 O_NOCTTY = 0x100;

		/// <summary>
		/// 読み取り範囲にあるタグ
		/// </summary>
		public class Tag
		{
			public String Epc { get; set; }
			public Byte Rssi { get; set; }
			/// <summary>
			/// メモリバンク（バンク番号 → バイト列）
			/// </summary>
			public Dictionary<Int32, Byte[]> Banks { get; private set; }

			public Tag(String epc, Byte rssi)
			{
				this.Epc = epc;
				this.Rssi = rssi;
				this.Banks = new Dictionary<Int32, Byte[]>();
			}
		}

		/// <summary>
		/// スレーブ側のパス（RFIDScanner.Open に渡す）
		/// </summary>
		public String PortName { get; private set; }
		public List<Tag> Tags { get; private set; }
		public UInt32 Lifetime { get; set; }
		public String MainFirmwareActual { get; set; }
		public String MainFirmwareExpect { get; set; }
		public String BleFirmwareActual { get; set; }
		public String BleFirmwareExpect { get; set; }

		private FileStream mMaster;
		private Boolean mDisposed;
		private readonly Object mWriteLock = new Object();
		private readonly List<Byte[]> mReceived = new List<Byte[]>();
		private readonly Queue<Byte[]> mRecords = new Queue<Byte[]>();
		private readonly Dictionary<Int32, Byte> mFram = new Dictionary<Int32, Byte>();

		private Boolean mUsbEnabled;
		private Boolean mPolling;
		private Boolean mRssiMonitor = true;
		private Int32 mTargetWords = 0xFF;
		private TimeSpan mClockOffset = TimeSpan.Zero;
		private Byte mRegion = 0x00;
		private Boolean mLbt;
		private Byte[] mChannels = new Byte[] { 5, 11, 17, 23 };
		private Boolean mFramUnlocked;

		public ReaderStandIn()
		{
			Tags = new List<Tag>();
			MainFirmwareActual = MainFirmwareExpect = "01.02.03";
			BleFirmwareActual = BleFirmwareExpect = "02.00.01";

			Int32 fd = posix_openpt(O_RDWR | O_NOCTTY);
			if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0)
			{
				throw new IOException("擬似端末を開けません (errno=" + Marshal.GetLastWin32Error() + ")");
			}
			PortName = Marshal.PtrToStringAnsi(ptsname(fd));
			mMaster = new FileStream(new SafeFileHandle((IntPtr)fd, true), FileAccess.ReadWrite, 0);

			Thread server = new Thread(Serve);
			server.IsBackground = true;
			server.Start();
		}

		/// <summary>
		/// 受け取った要求フレーム（届いた順）
		/// </summary>
		public Byte[][] Received
		{
			get
			{
				lock (mReceived)
				{
					return mReceived.ToArray();
				}
			}
		}

		public void Dispose()
		{
			mDisposed = true;
			mPolling = false;
			mMaster.Dispose();
		}

		private void Serve()
		{
			List<Byte> pending = new List<Byte>();
			Byte[] buffer = new Byte[256];

			while (!mDisposed)
			{
				Int32 length = 0;
				try
				{
					length = mMaster.Read(buffer, 0, buffer.Length);
				}
				catch (Exception e) when (e is IOException || e is ObjectDisposedException)
				{
					// ライブラリがポートを閉じている間は EIO になる。再び開かれるまで待つ
				}
				if (length <= 0)
				{
					pending.Clear();
					Thread.Sleep(50);
					continue;
				}

				pending.AddRange(buffer.Take(length));
				while (0 < pending.Count)
				{
					if (pending[0] != 0x50)
					{
						pending.RemoveAt(0);
						continue;
					}
					if (pending.Count < 4 || pending.Count < pending[1] + 4)
					{
						break;
					}
					Byte[] frame = pending.Take(pending[1] + 4).ToArray();
					pending.RemoveRange(0, frame.Length);
					Answer(frame);
				}
			}
		}

		private void Answer(Byte[] frame)
		{
			lock (mReceived)
			{
				mReceived.Add(frame);
			}

			if (Xor(frame.Take(frame.Length - 1)) != frame[frame.Length - 1])
			{
				Send(0xF7);
				return;
			}

			Byte command = frame[2];
			Byte[] p = frame.Skip(3).Take(frame[1]).ToArray();

			if (!mUsbEnabled && command != 0x03)
			{
				Send(0xFB);
				return;
			}

			switch (command)
			{
				case 0x03:
					mUsbEnabled = (p[0] == 0x01);
					Send(mUsbEnabled ? (Byte)0x00 : (Byte)0xFB);
					break;
				case 0x01:
				case 0x08:
				case 0x05:
				case 0x04:
				case 0x0A:
					Send(0x00);
					break;
				case 0x06:
					mTargetWords = p[0];
					Send(0x00);
					break;
				case 0x07:
					mRssiMonitor = (p[0] == 0x01);
					Send(0x00);
					break;
				case 0x0B:
					mClockOffset = DateTimeOffset.FromUnixTimeSeconds(BitConverter.ToUInt32(p, 0)) - DateTimeOffset.UtcNow;
					Send(0x00);
					break;
				case 0x02:
					Send(0x00, BitConverter.GetBytes(ClockSeconds()).Concat(BitConverter.GetBytes(Lifetime)).ToArray());
					break;
				case 0x00:
					Send(0x00, Encoding.ASCII.GetBytes(MainFirmwareActual + MainFirmwareExpect));
					break;
				case 0x30:
					Send(0x00, Encoding.ASCII.GetBytes(BleFirmwareActual + BleFirmwareExpect));
					break;
				case 0x19:
					// モード 0x00 は LBT なし、0x01 は LBT あり
					mRegion = p[0];
					mLbt = (p[1] == 0x01);
					mChannels = p.Skip(2).ToArray();
					Send(0x00);
					break;
				case 0x11:
					Send(0x00, new Byte[] { mRegion, mLbt ? (Byte)0x01 : (Byte)0x00 }.Concat(mChannels).ToArray());
					break;
				case 0x23:
					mPolling = true;
					Send(0x00);
					Thread pusher = new Thread(Push);
					pusher.IsBackground = true;
					pusher.Start();
					break;
				case 0x24:
					mPolling = false;
					Send(0x00);
					break;
				case 0x68:
					lock (mRecords)
					{
						Send(0x00, BitConverter.GetBytes((UInt16)mRecords.Count));
					}
					break;
				case 0x6A:
					lock (mRecords)
					{
						Send(0x00, (mRecords.Count == 0) ? new Byte[0] : mRecords.Dequeue());
					}
					break;
				case 0x69:
					lock (mRecords)
					{
						mRecords.Clear();
					}
					Send(0x00);
					break;
				case 0x25:
					ReadTag(p);
					break;
				case 0x99:
					mFramUnlocked = (p[0] == 0x75);
					Send(0x00);
					break;
				case 0x52:
				case 0x51:
					Fram(command, p);
					break;
				default:
					Send(0xFE);
					break;
			}
		}

		/// <summary>
		/// 範囲内のタグを1つずつ、それぞれ1フレームで通知し、検出記録に残す
		/// </summary>
		private void Push()
		{
			Tag[] tags;
			lock (Tags)
			{
				tags = Tags.ToArray();
			}

			foreach (Tag tag in tags)
			{
				Thread.Sleep(30);

				Byte[] epc = Convert.FromHexString(tag.Epc);
				Int32 words = epc.Length / 2;
				if (mTargetWords < words)
				{
					continue;
				}

				// PC はワード数を上位5ビットに置いたビッグエンディアンの2バイト
				Byte[] pcEpc = new Byte[] { (Byte)(words << 3), 0x00 }.Concat(epc).ToArray();
				lock (mWriteLock)
				{
					if (!mPolling)
					{
						return;
					}
					Send(0x00, pcEpc.Concat(new Byte[] { mRssiMonitor ? tag.Rssi : (Byte)0x00, 0x00 }).ToArray());
				}
				lock (mRecords)
				{
					mRecords.Enqueue(pcEpc.Concat(BitConverter.GetBytes(ClockSeconds())).ToArray());
				}
			}
		}

		/// <summary>
		/// バンク、オフセット（ワード）、ワード数、マスク長、マスク位置、マスクを受け、先頭のタグから読み出す
		/// </summary>
		private void ReadTag(Byte[] p)
		{
			Tag tag;
			lock (Tags)
			{
				tag = Tags.FirstOrDefault();
			}
			if (tag == null)
			{
				// タグを探し続けるため応答しない
				return;
			}

			Int32 offset = BitConverter.ToUInt16(p, 1) * 2;
			Int32 length = p[3] * 2;
			Byte[] bank;
			if (!tag.Banks.TryGetValue(p[0], out bank) || bank.Length < offset + length)
			{
				Send(0xFD);
				return;
			}
			Send(0x00, bank.Skip(offset).Take(length).ToArray());
		}

		/// <summary>
		/// FRAM の書き込み（0x52）と読み出し（0x51）。アドレスは3バイト、続いて長さ
		/// </summary>
		private void Fram(Byte command, Byte[] p)
		{
			if (!mFramUnlocked)
			{
				Send(0xFB);
				return;
			}

			Int32 address = (p[0] << 16) | (p[1] << 8) | p[2];
			Byte[] data = new Byte[p[3]];
			for (Int32 i = 0; i < data.Length; i++)
			{
				if (command == 0x52)
				{
					mFram[address + i] = p[4 + i];
				}
				data[i] = mFram.GetValueOrDefault(address + i);
			}
			Send(0x00, (command == 0x51) ? data : new Byte[0]);
		}

		private UInt32 ClockSeconds()
		{
			return (UInt32)(DateTimeOffset.UtcNow + mClockOffset).ToUnixTimeSeconds();
		}

		private static Byte Xor(IEnumerable<Byte> bytes)
		{
			Byte bcc = 0x00;
			foreach (Byte b in bytes)
			{
				bcc ^= b;
			}
			return bcc;
		}

		/// <summary>
		/// 0x50、データ長、ステータス、データ、XOR の応答を書き込む
		/// </summary>
		private void Send(Byte status, params Byte[] data)
		{
			List<Byte> frame = new List<Byte> { 0x50, (Byte)data.Length, status };
			frame.AddRange(data);
			frame.Add(Xor(frame));

			lock (mWriteLock)
			{
				try
				{
					mMaster.Write(frame.ToArray(), 0, frame.Count);
				}
				catch (Exception e) when (e is IOException || e is ObjectDisposedException)
				{
					// ポートが閉じている間の応答は捨てる
				}
			}
		}
	}
}
