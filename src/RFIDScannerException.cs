/*
 * Exception for scanner failures, pairing a message with an ErrorCode that callers can branch on
 * instead of parsing text. Argument checks throw IllegalArgument, and calls made without an open
 * connection throw Closed.
 */
using System;

namespace GARSAVIA.BUD01
{
	public class RFIDScannerException : Exception
    {
		public enum ErrorCode
		{
			Closed           = 0,
			Timeout          = 1,
			IllegalArgument  = 2,
			InvalidOperation = 3,
			MismatchBcc      = 4,
			UndefinedCommand = 5,
			Unexpected       = 6,
		}

		/// <summary>
		/// Set once by either constructor and readable only afterwards.
		/// </summary>
		public ErrorCode Code { get; }

		public RFIDScannerException(ErrorCode code, String message) : base(message)
		{
			Code = code;
		}

		public RFIDScannerException(ErrorCode code, String message, Exception innerException) : base(message, innerException)
		{
			Code = code;
		}
	}
}
