/*
 * Drives an RFID reader over a serial port with framed byte commands. Open starts a listener
 * thread that rebuilds 'P'-headed reply frames from the port and checks their XOR checksum. Each
 * reply is stored in one shared slot, except that while the last request was start polling, each
 * tag frame goes to DataReceivedHandler on its own thread. Public commands build a frame with
 * USBCommandBuilder, then SendDirectCommand writes it and polls the slot until the listener fills
 * it or a timeout status is set. A second thread closes the port once the device leaves the
 * system's device list, and most commands also need ControlUsb(true) after Open.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text;

namespace GARSAVIA.BUD01
{
	public class RFIDScanner
	{
		/// <summary>
		/// Command bytes go third in each request frame, where the listener reads them back through
		/// mRequest[2].
		/// </summary>
		private const Byte CMD_RESTART						= 0x01;
		private const Byte CMD_OPERATE						= 0x08;
		private const Byte CMD_SET_TIME						= 0x0B;
		private const Byte CMD_GET_INFORMATION				= 0x02;
		private const Byte CMD_GET_MAIN_FIRM_INFO			= 0x00;
		private const Byte CMD_GET_BLE_FIRM_INFO			= 0x30;
		private const Byte CMD_CONTROL_USB					= 0x03;
		private const Byte CMD_START_POLLING				= 0x23;
		private const Byte CMD_STOP_POLLING					= 0x24;
		private const Byte CMD_SET_POLLING_POLICY			= 0x05;
		private const Byte CMD_SET_POLLING_TARGET			= 0x06;
		private const Byte CMD_SET_POLLING_SETTING			= 0x19;
		private const Byte CMD_GET_POLLING_SETTING			= 0x11;
		private const Byte CMD_CONTROL_RSSI					= 0x07;
		private const Byte CMD_READ_TAG						= 0x25;
		private const Byte CMD_DELETE_RECORDS				= 0x69;
		private const Byte CMD_GET_RECORD_COUNT				= 0x68;
		private const Byte CMD_GET_OUT_RECORD				= 0x6A;
		private const Byte CMD_SET_FUNCTIONS				= 0x04;
		private const Byte CMD_SET_BUZZER_SETTING			= 0x0A;
		private const Byte CMD_FRAM_READ					= 0x51;
		private const Byte CMD_FRAM_WRITE					= 0x52;
		private const Byte CMD_DEBUG_MODE					= 0x99;

		/// <summary>
		/// Smallest reply frame: header, other-info length, command/status byte and BCC, with no
		/// other-info bytes.
		/// </summary>
		private const Int32 RESULT_LEN_MIN					= 4;

		/// <summary>
		/// Runs once per tag frame received while start polling is the last request, each time on a
		/// newly started thread.
		/// </summary>
		public delegate void DataReceived(RFIDScanner sender, TagInformation tag);
		public DataReceived DataReceivedHandler { get; set; }

		private SerialPort					mComPort;
		/// <summary>
		/// Last frame written by SendDirectCommand; while it is null the listener buffers bytes but
		/// does not parse them.
		/// </summary>
		private Byte[]						mRequest;
		/// <summary>
		/// Bytes received but not yet parsed, filled and drained only by the listener thread.
		/// </summary>
		private Queue<Byte>					mReceiveData;
		/// <summary>
		/// Single reply slot: null while a reply is pending, set by the listener or by the
		/// SendDirectCommand timeout. Only one command can be outstanding, because request and
		/// reply share these fields.
		/// </summary>
		private ResponseData				mResponse;
		private System.Threading.Thread		mComPortListener;
		private System.Threading.Thread		mComPortConnectionMonitor;

		/// <summary>
		/// Maps each connection mode to the read policies SetPollingPolicy accepts for it.
		/// </summary>
		private Dictionary<ConnectMode, HashSet<ReadPolicy>> mEffectivePolicies;

		/// <summary>
		/// Set true only by ControlUsb; Close clears it, and CheckOpenState requires it along with
		/// an open port.
		/// </summary>
		private Boolean mOpenState;

		private List<TagInformation> mTagList;

		/// <summary>
		/// デフォルト コンストラクター
		/// </summary>
		public RFIDScanner()
		{
			mReceiveData = new Queue<Byte>();

			// 適用可能なポリシーを定義する
			mEffectivePolicies = new Dictionary<ConnectMode, HashSet<ReadPolicy>>();
			// Handy takes three policies, Tabletop only Toggle, and USB all four;
			// ReadPolicy.Unknown is in no set.
			mEffectivePolicies.Add(ConnectMode.Handy    , new HashSet<ReadPolicy>(new ReadPolicy[] { ReadPolicy.Continuous, ReadPolicy.Once, ReadPolicy.Depulication }));
			mEffectivePolicies.Add(ConnectMode.Tabletop , new HashSet<ReadPolicy>(new ReadPolicy[] { ReadPolicy.Toggle }));
			mEffectivePolicies.Add(ConnectMode.USB      , new HashSet<ReadPolicy>(new ReadPolicy[] { ReadPolicy.Continuous, ReadPolicy.Once, ReadPolicy.Depulication, ReadPolicy.Toggle }));

			mOpenState = false;

			mTagList = new List<TagInformation>();
		}

		/// <summary>
		/// ファイナライザ
		/// </summary>
		~RFIDScanner()
		{
			// The port is closed here only if it is still open when the object is collected.
			if (IsOpened())
			{
				mComPort.Close();
			}
		}

		/// <summary>
		/// USB通信の開始(実態:シリアルポートオープン)
		/// </summary>
		/// <param name="port">COMポート番号</param>
		public void Open(String port)
		{
			// A second Open while the port is open does nothing, so the original port and its two
			// threads stay in use.
			if (IsOpened()) {
				return;
			}

			// 送受信用のシリアルポートを開く
			{
				mComPort = new SerialPort();
				mComPort.BaudRate = 115200;
				mComPort.DataBits = 8;
				mComPort.Parity = Parity.None;
				mComPort.StopBits = StopBits.One;
				mComPort.Handshake = Handshake.None;
				mComPort.PortName = port;

				// If SerialPort.Open throws, the exception leaves Open before either thread is
				// started.
				mComPort.Open();
			}

			// 通信用シリアルポートの受信ポーリングスレッドを開始する
			mComPortListener = new System.Threading.Thread(() =>
			{
				// Read returns whatever is available, up to the driver's read buffer size.
				Byte[] buffer = new Byte[mComPort.ReadBufferSize];

				while(true)
				{
					try {
						// Blocks until at least one byte arrives; closing the port elsewhere makes
						// it throw, which the catch below handles.
						Int32 actualLen = mComPort.Read(buffer, 0, buffer.Length);

						for (Int32 i = 0; i < actualLen; i++) {
							// 受信バッファが空の時に、読み込んだ値が“P”でなければ、
							// 読み込みデータをなかったことにする。
							if (mReceiveData.Count == 0 && buffer[i] != 'P')
							{
								// A byte that cannot start a frame (queue empty and not 'P') is
								// dropped, and status 0xF7 is stored so a waiting
								// SendDirectCommand returns at once.
								mResponse = new ResponseData(0xF7, null);
							
								// 受信データはなかったことにする
								continue;
							}

							// Only bytes from a 'P' onward are queued, so the queue always begins
							// at a frame header.
							mReceiveData.Enqueue(buffer[i]);
						}

						// リクエストが無いときは、スキップ
						if (mRequest == null || mReceiveData.Count < RESULT_LEN_MIN) {
							// Before any request, or with fewer bytes than a minimal frame,
							// parsing waits for the next read.
							continue;
						}
					}
					catch (TimeoutException)
					{
						// なにもしない
					}
					catch (Exception e) when (e is System.IO.IOException || e is ObjectDisposedException || e is NullReferenceException)
					{
						// COMポートクローズ
						if (!IsOpened())
						{
							// 通信バッファをクリアしておく
							mReceiveData.Clear();
							// Once the port is closed, the queue is cleared and the thread ends; a
							// later Open starts a new listener.
							break;
						}
					}

					// データをパースして、データ要求分があるか確認する
					while(RESULT_LEN_MIN <= mReceiveData.Count)
					{
						// OTHER INFORMATION sizeを取得する
						UInt16 otherInfoLen = mReceiveData.ElementAt(1);
						// The second byte gives the other-info length; for example, 3 gives a
						// 7-byte frame (header, length, command, three bytes, BCC).
						Int32 length = (otherInfoLen == 0) ? RESULT_LEN_MIN : (otherInfoLen + RESULT_LEN_MIN);

						// リクエストした応答レスポンスデータを受信できていない場合は
						// まだキューにデータが来ていない可能性があるため、次の処理に進む
						if (mReceiveData.Count < length) {
							// A partial frame stays queued untouched until later reads complete
							// it.
							break;
						}

						Byte bcc = 0x00;

						// RESULT ZONE
						Byte header = mReceiveData.Dequeue();				// 0x50「P」
						// The BCC is the XOR of every byte before it, the same rule
						// USBCommandBuilder.Build uses for requests.
						bcc ^= header;

						Byte OtherInfoByteSize = mReceiveData.Dequeue();	// データサイズ
						bcc ^= OtherInfoByteSize;

						Byte cmd = mReceiveData.Dequeue();					// コマンド
						bcc ^= cmd;

						// OTHER INFORMATION ZONE
						List<Byte> OtherInfoZone = new List<Byte>();
						// Other-info bytes are removed in order, and each one is folded into the
						// running BCC.
						for(int i=0; i<otherInfoLen; i++)
						{
							Byte other = mReceiveData.Dequeue();
							OtherInfoZone.Add(other);
							bcc ^= other;
						}

						// RESULT ZONE
						Byte bccValue = mReceiveData.Dequeue();				// チェックサム（bcc）

						// BCCチェック
						if (bcc != bccValue)
						{
							// On a checksum mismatch, status 0xF7 is stored and parsing stops for
							// this pass; any bytes that follow stay queued.
							mResponse = new ResponseData(0xF7, null);
							break;
						}

						// [200]グループの応答以外は「COMMAND RESULT STATUS」が全てになるので、
						// 「200」以外はレスポンスを返却して、処理を終了する
						if (OtherInfoZone.Count == 0)
						{
							// A frame with no other info is a plain status reply, so it fills the
							// slot even during polling; this completes StartPolling's own
							// acknowledgement.
							mResponse = new ResponseData(cmd, OtherInfoZone.ToArray());
							break;
						}

						// Index 2 of the stored request frame is its command byte.
						Byte reqCmd = mRequest[2];

						// リクエストコマンドが、0x23「連続読み出し開始」コマンドの場合は、
						// タグ情報取得(PUSH通知)を意図している
						if (reqCmd == CMD_START_POLLING)
						{
							if (DataReceivedHandler != null)
							{
								// The tag is decoded on the listener thread, and only the handler
								// call runs on the new thread.
								TagInformation tag = TagInformation.ValueOf(OtherInfoZone.ToArray());

								// A separate thread per tag keeps a slow handler from holding up
								// frame parsing, so handlers can run concurrently and out of
								// order.
								System.Threading.Thread h = new System.Threading.Thread(() =>
								{
									DataReceivedHandler(this, tag);
								});
								h.Start();
							}
						}
						// それ以外は、データを返却する
						else
						{
							// Any request other than start polling receives its data reply through
							// the shared slot.
							mResponse = new ResponseData(cmd, OtherInfoZone.ToArray());
						}
					}
				}
			});
			// As a background thread, the listener does not keep the process alive.
			mComPortListener.IsBackground = true;
			mComPortListener.Start();

			// COMポートの接続監視スレッドを開始する
			mComPortConnectionMonitor = new System.Threading.Thread(() =>
			{
				do
				{
					try
					{
						// The device list is checked every 3 seconds.
						System.Threading.Thread.Sleep(3000);

						Boolean exists = false;

						// WMI lists every Plug and Play device; the port counts as present if any
						// device caption contains "(COMn)" for this port.
						using (ManagementClass cls = new ManagementClass("Win32_PnPEntity"))
						using (ManagementObjectCollection instances = cls.GetInstances())
						foreach (ManagementObject prop in instances) using (prop) {
							object val = prop.GetPropertyValue("Caption");
							// The name is upper-cased because it is compared case-sensitively
							// against the device captions, which end in "(COMn)".
							if (val != null && val.ToString().Contains("(" + mComPort.PortName.ToUpper() + ")")) {
								exists = true;
								break;
							}
						}

						// 対象のCOMポートが切り離されていたら、閉じる
						if (!exists)
						{
							// Close makes IsOpened false, which ends this loop and, through the
							// listener's Read failing, the listener too. Any exception here is
							// ignored, and the loop runs again while the port is open.
							Close();
						}
					}
					catch (Exception) {
					}
				} while (IsOpened());
			});
			// Background for the same reason as the listener.
			mComPortConnectionMonitor.IsBackground = true;
			mComPortConnectionMonitor.Start();
		}

		/// <summary>
		/// USB通信の終了(実態:シリアルポートクローズ)
		/// </summary>
		public void Close()
		{
			// The flag is cleared first, so CheckOpenState fails even if closing the port throws.
			mOpenState = false;

			if (IsOpened())
			{
				mComPort.Close();
				// With the port field null, IsOpened returns false, and the listener's catch,
				// which includes NullReferenceException, ends its loop.
				mComPort = null;
			}
		}

		/// <summary>
		/// シリアルポートの取得
		/// </summary>
		/// <returns>シリアルポート</returns>
		public SerialPort GetInternalComPort()
		{
			// Returns null before Open and after Close.
			return mComPort;
		}
		/// <summary>
		/// USB通信オープン状態チェック
		/// </summary>
		/// <returns>
		/// true : オープン済
		/// false: 未オープン
		/// </returns>
		public Boolean IsOpened()
		{
			// Open means a port object exists and reports itself open; it does not check the
			// ControlUsb flag.
			return (mComPort != null && mComPort.IsOpen);
		}

		/// <summary>
		/// リスタート
		/// </summary>
		public void Restart()
		{
			// CheckOpenState throws Closed unless the port is open and ControlUsb(true) has
			// succeeded.
			CheckOpenState();

			USBCommandBuilder builder = new USBCommandBuilder(CMD_RESTART);
			// The frame is 50 01 01 03 53, where the last byte is 0x50^0x01^0x01^0x03.
			builder.AddParameter(0x03);

			Byte[] command = builder.Build();

			// 機器に対してコマンドを送信して、レスポンパケットを取り出す
			ResponseData response = SendDirectCommand(command);

			// レスポンスデータのステータスコード確認
			if (response.Status != 0x00)
			{
				// Every nonzero status, including 0xEF (timeout) and 0xF7 (bad checksum or stray
				// byte), goes to ThrowException.
				response.ThrowException();
			}
		}

		/// <summary>
		/// 稼働場状態の設定
		/// ・稼働中状態　　　：タグ情報の送信を行います。
		/// ・一時待機（永続）：30分間電波の送受信を行いません。動作状態を再設定するまでこの状態を保持し、
		///                    電源ボタンを押さない限り、動作を再開できなくなります。
		/// </summary>
		public void OperateSuspend()
		{
			CheckOpenState();

			USBCommandBuilder builder = new USBCommandBuilder(CMD_OPERATE);
			// First byte 0x00 equals OperationState.Suspended.
			builder.AddParameters(new Byte[] { 0x00, 0x00, 0x00 });

			Byte[] command = builder.Build();

			// 機器に対してコマンドを送信して、レスポンパケットを取り出す
			ResponseData response = SendDirectCommand(command);

			// レスポンスデータのステータスコード確認
			if (response.Status != 0x00)
			{
				response.ThrowException();
			}
		}

		/// <summary>
		/// 稼働場状態の設定
		/// ・稼働中状態　　　：一時待機　→　稼働中状態　　　に設定します
		/// ・一時待機（永続）：一時待機　→　一時待機（永続）に設定します
		/// </summary>
		public void OperateWorking()
		{
			CheckOpenState();

			USBCommandBuilder builder = new USBCommandBuilder(CMD_OPERATE);
			// First byte 0x40 equals OperationState.Working.
			builder.AddParameters(new Byte[] { 0x40, 0x00, 0x00 });

			Byte[] command = builder.Build();

			// 機器に対してコマンドを送信して、レスポンパケットを取り出す
			ResponseData response = SendDirectCommand(command);

			// レスポンスデータのステータスコード確認
			if (response.Status != 0x00)
			{
				response.ThrowException();
			}
		}

		/// <summary>
		/// 稼働場状態の設定
		/// ・稼働中状態　　　　　　：secondで指定した時間（秒）一時待機→稼働中状態に設定し、 経過後に元に戻します
		///                           second：１～２５５
		/// </summary>
		/// <param name="second">秒数 (1～255)</param>
		public void OperateWorking(Int32 second)
		{
			// The check runs before CheckOpenState, so a bad value throws IllegalArgument even
			// when the port is closed.
			if ((second < 1) || 0xFF < second)
			{
				throw new RFIDScannerException(RFIDScannerException.ErrorCode.IllegalArgument, "稼働滞留時間は 1 ～ 255 の範囲で指定してください。");
			}

			CheckOpenState();

			USBCommandBuilder builder = new USBCommandBuilder(CMD_OPERATE);
			// The mode byte 0xC0 is followed by the seconds as one byte, which the range check
			// above keeps within 1 to 255.
			builder.AddParameters(new Byte[] { 0xC0, Convert.ToByte(second), 0x00 });

			Byte[] command = builder.Build();

			// 機器に対してコマンドを送信して、レスポンパケットを取り出す
			ResponseData response = SendDirectCommand(command);

			// レスポンスデータのステータスコード確認
			if (response.Status != 0x00)
			{
				response.ThrowException();
			}
		}

		/// <summary>
		/// RTCの設定
		/// </summary>
		/// <param name="datetime">設定する日時 (DateTimeOffset)</param>
		public void SetTime(DateTimeOffset datetime)
		{
			CheckOpenState();

			// Seconds since 1970-01-01 UTC, whatever the offset of the value passed in.
			Int64 seconds = datetime.ToUnixTimeSeconds();
			// Values under 16 seconds are refused.
			if (seconds < 16)
			{
				throw new RFIDScannerException(RFIDScannerException.ErrorCode.IllegalArgument, "1970/01/01 00:00:16(UTC)より過去は指定できません");
			}
			
			USBCommandBuilder builder = new USBCommandBuilder(CMD_SET_TIME);

			// Four bytes in the machine's byte order, little-endian on typical Windows hosts; for
			// example, 1000 gives E8 03 00 00.
			Byte[] epochSecond = BitConverter.GetBytes((Int32)seconds);

			builder.AddParameters(epochSecond);

			Byte[] command = builder.Build();

			// 機器に対してコマンドを送信して、レスポンパケットを取り出す
			ResponseData response = SendDirectCommand(command);

			// レスポンスデータのステータスコード確認
			if (response.Status != 0x00)
			{
				response.ThrowException();
			}
		}

		/// <summary>
		/// 日時情報を取得
		/// 本装置のRTCに設定されている日時情報を取得する。
		/// 装置寿命を示す数値も返却される。
		/// </summary>
		/// <returns>本装置の装置情報</returns>
		public DeviceInformation GetInformation()
		{
			CheckOpenState();

			USBCommandBuilder builder = new USBCommandBuilder(CMD_GET_INFORMATION);

			Byte[] command = builder.Build();

			// 機器に対してコマンドを送信して、レスポンパケットを取り出す
			ResponseData response = SendDirectCommand(command);

			// レスポンスデータのステータスコード確認
			if (response.Status != 0x00)
			{
				response.ThrowException();
			}

			// All other-info bytes are passed unchanged to DeviceInformation for decoding.
			return DeviceInformation.ValueOf(response.OtherInfo);
		}

		/// <summary>
		/// メインファームウェア情報の取得
		/// </summary>
		/// <returns>メインファームウェア情報</returns>
		public FirmwareInformation GetMainFirmwareInformation()
		{
			CheckOpenState();

			USBCommandBuilder builder = new USBCommandBuilder(CMD_GET_MAIN_FIRM_INFO);

			Byte[] command = builder.Build();

			// 機器に対してコマンドを送信して、レスポンパケットを取り出す
			ResponseData response = SendDirectCommand(command);

			// レスポンスデータのステータスコード確認
			if (response.Status != 0x00)
			{
				response.ThrowException();
			}

			// ファームウェアバージョンの中身を分ける
			Byte[] actualFmVersion = new Byte[] { response.OtherInfo[0], response.OtherInfo[1], response.OtherInfo[2], response.OtherInfo[3], response.OtherInfo[4], response.OtherInfo[5], response.OtherInfo[6], response.OtherInfo[7] };
			Byte[] expectFmVersion = new Byte[] { response.OtherInfo[8], response.OtherInfo[9], response.OtherInfo[10], response.OtherInfo[11], response.OtherInfo[12], response.OtherInfo[13], response.OtherInfo[14], response.OtherInfo[15] };

			return new FirmwareInformation(Encoding.ASCII.GetString(actualFmVersion), Encoding.ASCII.GetString(expectFmVersion));
		}

		/// <summary>
		/// BLEファームウェア情報の取得
		/// </summary>
		/// <returns>BLEファームウェア情報</returns>
		public FirmwareInformation GetBleFirmwareInformation()
		{
			CheckOpenState();

			USBCommandBuilder builder = new USBCommandBuilder(CMD_GET_BLE_FIRM_INFO);

			Byte[] command = builder.Build();

			// 機器に対してコマンドを送信して、レスポンパケットを取り出す
			ResponseData response = SendDirectCommand(command);

			// レスポンスデータのステータスコード確認
			if (response.Status != 0x00)
			{
				response.ThrowException();
			}

			// ファームウェアバージョンの中身を分ける
			Byte[] actualFmVersion = new Byte[] { response.OtherInfo[0], response.OtherInfo[1], response.OtherInfo[2], response.OtherInfo[3], response.OtherInfo[4], response.OtherInfo[5], response.OtherInfo[6], response.OtherInfo[7] };
			Byte[] expectFmVersion = new Byte[] { response.OtherInfo[8], response.OtherInfo[9], response.OtherInfo[10], response.OtherInfo[11], response.OtherInfo[12], response.OtherInfo[13], response.OtherInfo[14], response.OtherInfo[15] };

			return new FirmwareInformation(Encoding.ASCII.GetString(actualFmVersion), Encoding.ASCII.GetString(expectFmVersion));
		}

		/// <summary>
		/// USBの有効/無効
		/// </summary>
		/// <param name="enabled">
		/// true : 有効
		/// false: 無効
		/// </param>
		public void ControlUsb(Boolean enabled)
		{
			// No CheckOpenState here, because this is the call that sets mOpenState;
			// SendDirectCommand still throws Closed if the port is not open.
			USBCommandBuilder builder = new USBCommandBuilder(CMD_CONTROL_USB);
			builder.AddParameter( (Byte) (enabled ? 0x01 : 0x00) );

			Byte[] command = builder.Build();

			// 機器に対してコマンドを送信して、レスポンパケットを取り出す
			ResponseData response = SendDirectCommand(command);

			// Status 0xFB counts as success here, as the comment below explains.
			const Byte OperatableError = 0xFB;
			Byte status = response.Status;

			// 0x00 : 正常受信完了
			// 0xFB : USBを無効にした（装置から送り出されるデータは正常にあったが、機器側が無効にした）
			if (status == 0x00 || status == OperatableError)
			{
				// After disabling, CheckOpenState rejects later commands until ControlUsb(true)
				// succeeds again.
				mOpenState = enabled;
				return;
			}

			// エラーコードをスローする
			response.ThrowException();
		}

		/// <summary>
		/// タグ検出処理
		/// USB通信接続下で利用する場合にのみ実行できます
		/// </summary>
		public void StartPolling()
		{
			USBCommandBuilder builder = new USBCommandBuilder(CMD_START_POLLING);
			// No CheckOpenState here, so only an open port is needed. While start polling is the
			// last request, tag frames go to DataReceivedHandler instead of the reply slot.
			builder.AddParameters(new Byte[]{0xFE, 0x00, 0x00});

			Byte[] command = builder.Build();

			// 機器に対してコマンドを送信して、レスポンパケットを取り出す
			// タグ検出処理タイムアウトは、10秒（10000ms）に設定する。 
			ResponseData response = SendDirectCommand(command, 10000);

			// レスポンスデータのステータスコード確認
			if (response.Status != 0x00)
			{
				// Any status other than 0x00 within the 10-second wait, including a timeout,
				// throws.
				response.ThrowException();
			}
		}

		/// <summary>
		/// タグ検出処理停止
		/// </summary>
		public void StopPolling()
		{
			CheckOpenState();

			USBCommandBuilder builder = new USBCommandBuilder(CMD_STOP_POLLING);

			Byte[] command = builder.Build();

			// 機器に対してコマンドを送信して、レスポンパケットを取り出す
			ResponseData response = SendDirectCommand(command);

			// レスポンスデータのステータスコード確認
			if (response.Status != 0x00)
			{
				response.ThrowException();
			}
		}

		/// <summary>
		/// 検出処理時の読み取り応答方法設定
		/// 
		/// ハンディスロットへの接続時
		///		Continuous	連続モード
		///		Once		1回モード
		///		Depulication	重複モード
		/// 据置スロットへの接続時
		///		Toggle	トグルモード
		/// USB接続時
		///		連続、1回、重複、トグルモード全てに設定可能
		/// 
		/// </summary>
		/// <param name="mode">接続先種別<ConnectMode></param>
		/// <param name="policy">ポリシー<ReadPolicy></param>
		public void SetPollingPolicy(ConnectMode mode, ReadPolicy policy)
		{
			CheckOpenState();

			HashSet<ReadPolicy> policies = null;
			// Only the three modes defined in the constructor are found here; any other cast value
			// throws.
			if (!mEffectivePolicies.TryGetValue(mode, out policies))
			{
				throw new RFIDScannerException(RFIDScannerException.ErrorCode.IllegalArgument, "指定されたモードが不正です");
			}

			// For example, Handy with Toggle throws, while Tabletop with Toggle is sent as 01 03.
			if (!policies.Contains(policy))
			{
				throw new RFIDScannerException(RFIDScannerException.ErrorCode.IllegalArgument, "指定されたモードとポリシーの組み合わせは、適用できません");
			}

			USBCommandBuilder builder = new USBCommandBuilder(CMD_SET_POLLING_POLICY);
			// The mode byte comes first, then the policy byte, both being the enum values.
			builder.AddParameters(new Byte[] {(Byte)mode, (Byte)policy});

			Byte[] command = builder.Build();

			// 機器に対してコマンドを送信して、レスポンパケットを取り出す
			ResponseData response = SendDirectCommand(command);

			// レスポンスデータのステータスコード確認
			if (response.Status != 0x00)
			{
				response.ThrowException();
			}
		}

		/// <summary>
		/// EPC ビット長のフィルタリング
		/// タグ検出処理に影響する設定
		/// </summary>
		/// <param name="epcLength">EPCビット長</param>
		public void SetPollingTarget(EPCLength epcLength)
		{
			CheckOpenState();

			USBCommandBuilder builder = new USBCommandBuilder(CMD_SET_POLLING_TARGET);
			// The enum value is sent as is; for example, bit96 sends 0x06.
			builder.AddParameter((Byte)epcLength);

			Byte[] command = builder.Build();

			// 機器に対してコマンドを送信して、レスポンパケットを取り出す
			ResponseData response = SendDirectCommand(command);

			// レスポンスデータのステータスコード確認
			if (response.Status != 0x00)
			{
				response.ThrowException();
			}
		}

		/// <summary>
		/// 電波法に準拠したチャネルと LBT の設定
		/// </summary>
		/// <param name="name">地域</param>
		/// <param name="channels">有効にするチャネル番号</param>
		/// <param name="lbt">LBTを使用する場合、true: 使用する</param>
		public void SetPollingSetting(Region.Code name, Int32[] channels, Boolean lbt)
		{
			CheckOpenState();

			// The requested channel numbers go through Region, and the count it reports is checked
			// before anything is sent.
			Region region = new Region(name);
			region.SetChannels(channels);
			region.UseLBT = lbt;

			if (region.GetChannels().Length < 1)
			{
				throw new RFIDScannerException(RFIDScannerException.ErrorCode.IllegalArgument, "有効にするチャネル番号は１つ以上指定してください");
			}

			USBCommandBuilder builder = new USBCommandBuilder(CMD_SET_POLLING_SETTING);
			builder.AddParameter((Byte)region.RegionCode);
			// The second byte is 0x00 for this first frame; the LBT frame below differs only in
			// using 0x01.
			builder.AddParameter(0x00);
			builder.AddParameters(region.GetChannelsByte());

			Byte[] command = builder.Build();

			// 機器に対してコマンドを送信して、レスポンパケットを取り出す
			ResponseData response = SendDirectCommand(command);

			// レスポンスデータのステータスコード確認
			if (response.Status != 0x00)
			{
				response.ThrowException();
			}

			// LBTはAutoモードのみ設定可能
			if (region.UseLBT)
			{
				// When LBT is requested, a second frame is sent with the same region and channels,
				// and only after the first one succeeds.
				builder = new USBCommandBuilder(CMD_SET_POLLING_SETTING);
				builder.AddParameter((Byte)region.RegionCode);
				builder.AddParameter(0x01);
				builder.AddParameters(region.GetChannelsByte());

				command = builder.Build();
	
				// 機器に対してコマンドを送信して、レスポンパケットを取り出す
				response = SendDirectCommand(command);

				// レスポンスデータのステータスコード確認
				if (response.Status != 0x00)
				{
					response.ThrowException();
				}
			}
		}

		/// <summary>
		/// タグ検出時の電波法チャネルの送受信周波数と LBT の使用状態を取得します
		/// </summary>
		/// <returns>地域情報</returns>
		public Region GetPollingSetting()
		{
			CheckOpenState();

			USBCommandBuilder builder = new USBCommandBuilder(CMD_GET_POLLING_SETTING);

			Byte[] command = builder.Build();

			// 機器に対してコマンドを送信して、レスポンパケットを取り出す
			ResponseData response = SendDirectCommand(command);

			// レスポンスデータのステータスコード確認
			if (response.Status != 0x00)
			{
				response.ThrowException();
			}

			// The reply's other-info bytes are decoded by Region.ValueOf.
			return Region.ValueOf(response.OtherInfo);
		}

		/// <summary>
		/// RSSI値の出力
		/// true の場合、PUSH通知に、RSSI値を含めることができます。
		/// </summary>
		/// <param name="enabled"></param>
		public void ControlRssiMonitor(Boolean enabled)
		{
			CheckOpenState();

			USBCommandBuilder builder = new USBCommandBuilder(CMD_CONTROL_RSSI);
			// 0x01 enables and 0x00 disables the RSSI value in the device's push reports.
			builder.AddParameter( (Byte) (enabled ? 0x01 : 0x00) );

			Byte[] command = builder.Build();

			// 機器に対してコマンドを送信して、レスポンパケットを取り出す
			ResponseData response = SendDirectCommand(command);

			// レスポンスデータのステータスコード確認
			if (response.Status != 0x00)
			{
				response.ThrowException();
			}
		}

		public String ReadTag(Int32 bank, Int32 offset, Int32 dataCount)
		{
			// Shorthand call with mask length 0, mask position 32 and mask value "00".
			return ReadTag(bank, offset, dataCount, 0, 32, "00");
		}

		/// <summary>
		/// タグ情報取得
		/// 単体タグを認識し、指定のメモリバンクから情報を読み出します。
		/// リーダーライター	MB型番（1）またはBL型番（2）を選択してください。
		/// 検出条件			US型番（0）を選択した場合、本コマンドは送信しません。
		/// </summary>
		/// <param name="bank">読み出すメモリバンク(1<RESERVED>～3<USER>)</param>
		/// <param name="offset">読み出し対象メモリアドレスのワード数(0～65535)</param>
		/// <param name="dataCount">読み出すデータのワード長(1～8)</param>
		/// <param name="maskLength">有効マスクのビット長(0～255)。
		/// AFIの指定は、8bitで指定してください。
		/// この場合、Maskデータで指定する「Maskデータ」は、実際に指定する「Mask値」の前にAFIを付加して指定してください</param>
		/// <param name="maskPoint">指定されたマスク値適用の先頭ビット位置</param>
		/// <param name="maskValue">マスクする情報(Hexatext 最大124文字)</param>
		public String ReadTag(Int32 bank, Int32 offset, Int32 dataCount, Int32 maskLength, Int32 maskPoint, String maskValue)
		{
			CheckOpenState();

			// Every argument is checked before anything is sent, and each failure throws
			// IllegalArgument.
			if ((bank < 1) || (3 < bank))
			{
				throw new RFIDScannerException(RFIDScannerException.ErrorCode.IllegalArgument, "指定されたメモリバンクはサポートされていません");
			}
			if ((offset < 0) || (0xFFFF < offset))
			{
				throw new RFIDScannerException(RFIDScannerException.ErrorCode.IllegalArgument, "指定された読出し開始位置は設定可能な範囲を超えています");
			}
			if ((dataCount < 1) || (8 < dataCount))
			{
				throw new RFIDScannerException(RFIDScannerException.ErrorCode.IllegalArgument, "読み出すデータのワード長は 1 ～ 8 の範囲で指定してください");
			}
			if ((maskLength < 0) || (0xFF < maskLength))
			{
				throw new RFIDScannerException(RFIDScannerException.ErrorCode.IllegalArgument, "有効マスクのビット長は 0 ～ 255 の範囲で指定してください");
			}
			if ((maskPoint < 0) || 0xFFFF < maskPoint)
			{
				throw new RFIDScannerException(RFIDScannerException.ErrorCode.IllegalArgument, "指定されたマスク値適用の先頭ビット位置は設定可能な範囲を超えています");
			}
			// The mask must be whole hex byte pairs; "" passes and adds no mask bytes.
			if (maskValue.Length % 2 != 0)
			{
				throw new RFIDScannerException(RFIDScannerException.ErrorCode.IllegalArgument, "マスク値は2文字単位で指定してください");
			}
			// Up to 124 hex characters, that is 62 mask bytes.
			if (124 < maskValue.Length)
			{
				throw new RFIDScannerException(RFIDScannerException.ErrorCode.IllegalArgument, "マスク値は 124 文字以内で指定してください");
			}


			// 有効マスクは80bitを指定したとき、10バイトの配列が送られてくる
			USBCommandBuilder builder = new USBCommandBuilder(CMD_READ_TAG);
			builder.AddParameter( (Byte) bank );

			// The offset is cast to Int16, so 0xFFFF becomes -1 but still gives bytes FF FF, in
			// machine byte order.
			Byte[] ofs = BitConverter.GetBytes( (Int16) offset );
			builder.AddParameters(ofs);

			builder.AddParameter( (Byte) dataCount );
			builder.AddParameter( (Byte) maskLength );

			Byte[] maskPt = BitConverter.GetBytes( (Int16) maskPoint );
			builder.AddParameters(maskPt);

			try
			{
				// Each pair of hex characters becomes one byte; for example, "A1B2" adds 0xA1,
				// 0xB2.
				for (Int32 pos = 0; pos < maskValue.Length; pos+=2)
				{
					// Convert.ToByte throws on non-hex characters; that error is rethrown as
					// IllegalArgument.
					builder.AddParameter(Convert.ToByte(maskValue.Substring(pos,2), 16));
				}
			}
			catch (Exception)
			{
				throw new RFIDScannerException(RFIDScannerException.ErrorCode.IllegalArgument, "マスク値は16進数で指定してください");
			}

			Byte[] command = builder.Build();

			// 機器に対してコマンドを送信して、レスポンパケットを取り出す
			// タグ情報取得処理タイムアウトは、6秒（6000ms）に設定する
			ResponseData response = SendDirectCommand(command, 6000);

			// レスポンスデータのステータスコード確認
			if (response.Status != 0x00)
			{
				response.ThrowException();
			}

			// The reply data is returned as uppercase hex with no separators; for example, bytes
			// 12 AB give "12AB".
			return BitConverter.ToString(response.OtherInfo).Replace("-", String.Empty);
		}

		/// <summary>
		/// 検出記録全削除
		/// </summary>
		public void DeleteRecords()
		{
			CheckOpenState();

			USBCommandBuilder builder = new USBCommandBuilder(CMD_DELETE_RECORDS);

			Byte[] command = builder.Build();

			// 機器に対してコマンドを送信して、レスポンパケットを取り出す
			ResponseData response = SendDirectCommand(command);

			// レスポンスデータのステータスコード確認
			if (response.Status != 0x00)
			{
				response.ThrowException();
			}
		}

		/// <summary>
		/// 検出記録数取得
		/// </summary>
		/// <returns>検査記録件数</returns>
		public Int32 GetRecordCount()
		{
			CheckOpenState();

			USBCommandBuilder builder = new USBCommandBuilder(CMD_GET_RECORD_COUNT);

			Byte[] command = builder.Build();

			// 機器に対してコマンドを送信して、レスポンパケットを取り出す
			ResponseData response = SendDirectCommand(command);

			// レスポンスデータのステータスコード確認
			if (response.Status != 0x00)
			{
				response.ThrowException();
			}

			// Two bytes read in machine byte order; for example, 05 00 gives 5 on a little-endian
			// host.
			return BitConverter.ToUInt16(new Byte[] { response.OtherInfo[0], response.OtherInfo[1] }, 0);
		}
		
		/// <summary>
		/// 検出記録取得
		/// </summary>
		/// <returns>タグ情報</returns>
		public TagInformation GetOutRecord()
		{
			CheckOpenState();
			
			USBCommandBuilder builder = new USBCommandBuilder(CMD_GET_OUT_RECORD);

			Byte[] command = builder.Build();

			// 機器に対してコマンドを送信して、レスポンパケットを取り出す
			ResponseData response = SendDirectCommand(command);

			// レスポンスデータのステータスコード確認
			if (response.Status != 0x00)
			{
				response.ThrowException();
			}

			// 検出記録数が0
			if (response.OtherInfo.Length == 0)
			{
				// An empty reply means there are no stored records, so null is returned rather
				// than an exception thrown.
				return null;
			}

			// PC
			String pc = BitConverter.ToString(new Byte[] { response.OtherInfo[0], response.OtherInfo[1] }).Replace("-", String.Empty);

			// EPCサイズ
			Int32 epcSize = response.OtherInfo[0] >> 3;
			// The top five bits of the first PC byte give the EPC length in 16-bit words, which
			// times 4 gives hex characters. For example, 0x30 >> 3 = 6 words, which is 24
			// characters or 96 bits.
			epcSize *= 4;	// byte単位 → 文字列単位にCountアップする

			// EPCデータ
			Byte[] epc1 = new Byte[response.OtherInfo.Length - 6];
			// After hex encoding, only the first epcSize characters are kept.
			Array.Copy(response.OtherInfo, 2, epc1, 0, epc1.Length);
			String epc = BitConverter.ToString(epc1).Replace("-", String.Empty);
			epc = epc.Substring(0, epcSize);
			
			// The last four bytes form a little-endian Unix time built byte by byte, so host byte
			// order does not matter; for example, 00 00 00 60 gives 0x60000000.
			UInt32 uxtime = 0x00;
			uxtime +=        response.OtherInfo[response.OtherInfo.Length - 4];
			uxtime += (UInt32)response.OtherInfo[response.OtherInfo.Length - 3] * 256;
			uxtime += (UInt32)response.OtherInfo[response.OtherInfo.Length - 2] * 65536;
			uxtime += (UInt32)response.OtherInfo[response.OtherInfo.Length - 1] * 16777216;

			// UNIXタイムスタンプを、日時に変換する
			DateTime ux = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			// The epoch is converted to local time, so the result carries the host's offset; the
			// record's seconds are then added to it.
			DateTimeOffset tm = new DateTimeOffset(ux.ToLocalTime());
			tm = tm.AddSeconds(uxtime);

			// The RSSI is 0 because this reply carries none.
			return new TagInformation(pc, epc, 0, tm);
		}

		/// <summary>
		/// 動作状態の設定
		/// </summary>
		/// <param name="vibrate">
		/// true : バイブレーション有効
		/// false: バイブレーション無効
		/// </param>
		/// <param name="buzzer">
		/// true : ブザー有効
		/// false: ブザー無効
		/// </param>
		/// <param name="led">
		/// true : LED有効
		/// false: LED無効
		/// </param>
		/// <param name="rfKey">
		/// true : 読み取りボタン有効
		/// false: 読み取りボタン無効
		/// </param>
		/// <param name="powerKey">
		/// true : 電源ボタン有効
		/// false: 電源ボタン無効
		/// </param>
		public void SetFunctions(Boolean vibrate, Boolean buzzer, Boolean led, Boolean rfKey, Boolean powerKey)
		{
			CheckOpenState();

			// Bit 0x01 is always set; each flag adds a distinct bit, so the adds act like OR. For
			// example, vibrate and led give 0x01+0x04+0x20 = 0x25.
			Int32 val = 0x01;
			if (vibrate)
			{
				val += 0x04;
			}
			if (buzzer)
			{
				val += 0x08;
			}
			if (led)
			{
				val += 0x20;
			}
			if (rfKey)
			{
				val += 0x40;
			}
			if (powerKey)
			{
				val += 0x80;
			}

			USBCommandBuilder builder = new USBCommandBuilder(CMD_SET_FUNCTIONS);
			// The whole set of flags is sent at once, so any flag passed as false is turned off.
			builder.AddParameter((Byte)val);

			Byte[] command = builder.Build();

			// 機器に対してコマンドを送信して、レスポンパケットを取り出す
			ResponseData response = SendDirectCommand(command);

			// レスポンスデータのステータスコード確認
			if (response.Status != 0x00)
			{
				response.ThrowException();
			}
		}

		/// <summary>
		/// ブザーパターンの設定
		/// リードタグ読み取り時の揺動とブザー音を設定します。
		/// </summary>
		/// <param name="buzzerPattern">
		/// 1: 長音ブザー
		/// 0: 短音ブザー
		/// </param>
		public void SetBuzzerSetting(Int32 buzzerPattern)
		{
			CheckOpenState();

			if (buzzerPattern != 0x00  &&  buzzerPattern != 0x01)
			{
				throw new RFIDScannerException(RFIDScannerException.ErrorCode.IllegalArgument, "指定されたブザーパターンは適用できません");
			}

			USBCommandBuilder builder = new USBCommandBuilder(CMD_SET_BUZZER_SETTING);
			builder.AddParameter( (buzzerPattern == 1) ? (Byte)0x01 : (Byte)0x00 );
			// The pattern byte is followed by the fixed bytes 0x7B, 0x00.
			builder.AddParameters(new Byte[] {0x7B, 0x00});

			Byte[] command = builder.Build();

			// 機器に対してコマンドを送信して、レスポンパケットを取り出す
			ResponseData response = SendDirectCommand(command);

			// レスポンスデータのステータスコード確認
			if (response.Status != 0x00)
			{
				response.ThrowException();
			}
		}

		/// <summary>
		/// Ｑ値の設定
		/// </summary>
		/// <param name="qValue">Ｑ値</param>
		public void SetQValue(Int32 qValue)
		{
			CheckOpenState();

			if (qValue < 1 || 8 < qValue)
			{
				throw new RFIDScannerException(RFIDScannerException.ErrorCode.IllegalArgument, "Ｑ値は 1 ～ 8 の間で指定してください");
			}

			USBCommandBuilder builder = null;
			ResponseData response = null;

			//--- プロテクションの解除

			builder = new USBCommandBuilder(CMD_DEBUG_MODE);
			// The debug-mode frame must succeed first; if it fails, this throws before the write
			// frame is sent.
			builder.AddParameter(0x75);

			Byte[] command = builder.Build();

			// 機器に対してコマンドを送信して、レスポンパケットを取り出す
			response = SendDirectCommand(command);

			// レスポンスデータのステータスコード確認
			if (response.Status != 0x00)
			{
				response.ThrowException();
			}

			//--- Ｑ値の設定

			builder = new USBCommandBuilder(CMD_FRAM_WRITE);
			// Three fixed bytes and 0x01 come before the Q value byte in the FRAM write frame.
			builder.AddParameters(new Byte[] {0x00, 0xA0, 0x47});
			builder.AddParameter(0x01);
			builder.AddParameter((Byte)qValue);

			Byte[] command2 = builder.Build();

			// 機器に対してコマンドを送信して、レスポンパケットを取り出す
			response = SendDirectCommand(command2);

			// レスポンスデータのステータスコード確認
			if (response.Status != 0x00)
			{
				response.ThrowException();
			}
		}

		/// <summary>
		/// Q値の取得
		/// </summary>
		/// <returns>Q値</returns>
		public Int32 GetQValue()
		{
			CheckOpenState();
			
			USBCommandBuilder builder = null;
			ResponseData response = null;

			//--- プロテクションの解除

			builder = new USBCommandBuilder(CMD_DEBUG_MODE);
			builder.AddParameter(0x75);

			Byte[] command = builder.Build();

			// 機器に対してコマンドを送信して、レスポンパケットを取り出す
			response = SendDirectCommand(command);

			// レスポンスデータのステータスコード確認
			if (response.Status != 0x00)
			{
				response.ThrowException();
			}

			//--- Ｑ値の取得

			builder = new USBCommandBuilder(CMD_FRAM_READ);
			builder.AddParameters(new Byte[] {0x00, 0xA0, 0x47});
			builder.AddParameter(0x01);

			Byte[] command2 = builder.Build();

			// 機器に対してコマンドを送信して、レスポンパケットを取り出す
			response = SendDirectCommand(command2);

			// レスポンスデータのステータスコード確認
			if (response.Status != 0x00)
			{
				response.ThrowException();
			}

			// The Q value is the first other-info byte of the FRAM read reply, preceded by the
			// same debug-mode frame as in SetQValue.
			return response.OtherInfo[0];
		}

		/// <summary>
		/// コマンドリクエストを実施し、レスポンスを受信する (Timeout=2000)
		/// </summary>
		/// <param name="command">コマンド</param>
		public ResponseData SendDirectCommand(Byte[] command)
		{
			// 2000 ms is the default wait, with StartPolling and ReadTag passing their own.
			return SendDirectCommand(command, 2000);
		}

		/// <summary>
		/// コマンドリクエストを実施し、レスポンスを受信する
		/// </summary>
		/// <param name="command">コマンド</param>
		/// <param name="timeout">タイムアウト</param>
		public ResponseData SendDirectCommand(Byte[] command, Int32 timeout)
		{
			// When the port is not open, this throws Closed without checking the ControlUsb flag.
			if (IsOpened())
			{
				// 送信内容(リクエスト)を保持しておく
				mRequest = command;

				// 初期化
				mResponse = null;

				// The reply slot is cleared just before the write, so a value the listener stored
				// from earlier traffic is not taken as this command's reply.
				mComPort.Write(command, 0, command.Length);

				// 受信用のスレットが値を詰めこむまで待機する
				while(mResponse == null)
				{
					// The slot is polled every 50 ms; for example, 2000 ms allows 40 checks before
					// timing out.
					Int32 interval = 50;

					System.Threading.Thread.Sleep(interval);

					timeout -= interval;

					// On timeout, status 0xEF is stored and returned, but this does not stop a
					// late reply from overwriting the slot afterwards.
					if (timeout <= 0)
					{
						// タイムアウト
						mResponse = new ResponseData(0xEF, null);
						break;
					}
				}

				// The caller gets a ResponseData object every time and must check its Status,
				// since nothing here throws on error statuses.
				return mResponse;
			}

			// COMポートオープンしていないことを通知する
			throw new RFIDScannerException(RFIDScannerException.ErrorCode.Closed, "当該デバイスとの接続がオープンされていません");
		}

		/// <summary>
		/// RFIDスキャナー本体の設定系APIは、すべての機能を使用する前に
		/// OPEN状態にしておかねばならないため、この制約を担保する
		/// </summary>
		private void CheckOpenState()
		{
			// Both the port and the flag set by ControlUsb(true) are needed, so Open alone is not
			// enough.
			if (!IsOpened() || !mOpenState)
			{
				throw new RFIDScannerException(RFIDScannerException.ErrorCode.Closed, "USB通信機能がオープンされていません");
			}
		}
	}
}
