/*
 * Runs one session against the reader on the serial port named by the first argument. It opens the
 * port, enables USB control and sets the reader clock, then prints device and firmware details. It
 * sets Japan channels with LBT, prints the tags pushed during two seconds of polling, and drains
 * the stored detection records before disabling USB control and closing.
 */
using System;
using System.Threading;
using GARSAVIA.BUD01;

namespace Example
{
	/// <summary>
	/// RFIDScanner の使用例: 時刻設定、装置情報、チャネル設定、タグ検出、検出記録の取得
	/// </summary>
	public static class Program
	{
		public static void Main(String[] args)
		{
			if (args.Length < 1)
			{
				Console.WriteLine("usage: Example PORT");
				return;
			}

			RFIDScanner scanner = new RFIDScanner();
			scanner.Open(args[0]);
			scanner.ControlUsb(true);

			scanner.SetTime(DateTimeOffset.Now);
			Console.WriteLine("Information: " + scanner.GetInformation());
			Console.WriteLine("Main firmware: " + scanner.GetMainFirmwareInformation());
			Console.WriteLine("BLE firmware: " + scanner.GetBleFirmwareInformation());

			scanner.SetPollingSetting(Region.Code.Japan, new Int32[] { 5, 11, 17, 23 }, true);
			Console.WriteLine("Polling setting: " + scanner.GetPollingSetting());

			scanner.DataReceivedHandler = (sender, tag) => Console.WriteLine("Tag: " + tag);
			scanner.StartPolling();
			Thread.Sleep(2000);
			scanner.StopPolling();

			Console.WriteLine("Record count: " + scanner.GetRecordCount());
			TagInformation record;
			// GetOutRecord gives null once no record remains, which ends the loop.
			while ((record = scanner.GetOutRecord()) != null)
			{
				Console.WriteLine("Record: " + record);
			}

			scanner.ControlUsb(false);
			scanner.Close();
		}
	}
}
