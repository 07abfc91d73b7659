/*
 * Builds request frames as header 0x50, parameter count, command, parameters, and a BCC equal to
 * the XOR of all earlier bytes. The count is cast to one byte, so parameters should stay under
 * 256.
 */
using System;
using System.Collections.Generic;

namespace GARSAVIA.BUD01
{
	public class USBCommandBuilder
	{
		private Byte header = 0x50;

		private Byte command;
		private List<Byte> parameterList;

		public USBCommandBuilder(Byte command)
		{
			this.command = command;
			parameterList = new List<Byte>();
		}

		public void AddParameter(Byte param)
		{
			AddParameters(new Byte[] {param});
		}

		public void AddParameters(Byte[] param)
		{
			parameterList.AddRange(param);
		}

		public Byte[] Build()
		{
			Byte length = (Byte) parameterList.Count;

			Byte bcc = 0x00;
			bcc ^= header;
			bcc ^= length;
			bcc ^= command;

			foreach(Byte p in parameterList)
			{
				bcc ^= p;
			}

			// The parameter count is stored in the second byte, in the same place the listener
			// reads the reply length.
			List<Byte> byteList = new List<Byte>() {header, length, command};
			byteList.AddRange(parameterList);
			byteList.Add(bcc);
			return byteList.ToArray();
		}
	}
}
