// 読み取り装置の代役を人が起動する: dotnet run --project stubs/ReaderStandIn -- LINK EPC...
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace Stubs
{
	public static class Program
	{
		public static void Main(String[] args)
		{
			if (args.Length < 1)
			{
				Console.WriteLine("usage: ReaderStandIn LINK [EPC...]");
				return;
			}

			ReaderStandIn standIn = new ReaderStandIn();
			foreach (String epc in args.Skip(1))
			{
				standIn.Tags.Add(new ReaderStandIn.Tag(epc, 0x53));
			}

			File.Delete(args[0]);
			File.CreateSymbolicLink(args[0], standIn.PortName);
			Console.WriteLine(args[0] + " -> " + standIn.PortName);

			Thread.Sleep(Timeout.Infinite);
		}
	}
}
