/*
 * Defines the exception types for native result codes and the ManageError gate that every native
 * call in these wrappers passes through. When a call returns anything but success, ManageError
 * fetches the native library's last error message into a fixed-size buffer, prints it to the
 * console, and looks up the result code in a dictionary of factory functions to build and throw
 * the matching exception.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Lorretor
{
	// ------------ Api Exceptions -----------

	public class LorretorGenericException : Exception
	{
		public LorretorGenericException() { }
		public LorretorGenericException(string message) : base(message) { }
		public LorretorGenericException(string message, Exception inner) : base(message, inner) { }
	}
	/// <summary>
	/// Like every exception class here, this one only forwards the three standard Exception
	/// constructors and derives directly from Exception. Catching one of them does not catch the
	/// others; a shared catch needs Exception itself.
	/// </summary>
	public class LorretorBadAlloc : Exception
	{
		public LorretorBadAlloc() { }
		public LorretorBadAlloc(string message) : base(message) { }
		public LorretorBadAlloc(string message, Exception inner) : base(message, inner) { }
	}
	public class LorretorInvalidArgument : Exception
	{
		public LorretorInvalidArgument() { }
		public LorretorInvalidArgument(string message) : base(message) { }
		public LorretorInvalidArgument(string message, Exception inner) : base(message, inner) { }
	}
	public class LorretorOutOfRange : Exception
	{
		public LorretorOutOfRange() { }
		public LorretorOutOfRange(string message) : base(message) { }
		public LorretorOutOfRange(string message, Exception inner) : base(message, inner) { }
	}
	public class LorretorProperty : Exception
	{
		public LorretorProperty() { }
		public LorretorProperty(string message) : base(message) { }
		public LorretorProperty(string message, Exception inner) : base(message, inner) { }
	}
	public class LorretorLogical : Exception
	{
		public LorretorLogical() { }
		public LorretorLogical(string message) : base(message) { }
		public LorretorLogical(string message, Exception inner) : base(message, inner) { }
	}
	public class LorretorAccess : Exception
	{
		public LorretorAccess() { }
		public LorretorAccess(string message) : base(message) { }
		public LorretorAccess(string message, Exception inner) : base(message, inner) { }
	}
	public class LorretorTimeout : Exception
	{
		public LorretorTimeout() { }
		public LorretorTimeout(string message) : base(message) { }
		public LorretorTimeout(string message, Exception inner) : base(message, inner) { }
	}
	public class LorretorRuntimeException : Exception
	{
		public LorretorRuntimeException() { }
		public LorretorRuntimeException(string message) : base(message) { }
		public LorretorRuntimeException(string message, Exception inner) : base(message, inner) { }
	}

	/// <summary>
	/// ManageError is internal, so although the class is public, code outside the assembly cannot
	/// call it.
	/// </summary>
	public static class ErrorHandling
	{

		[System.Runtime.InteropServices.DllImport("libLorretorApiC.so", EntryPoint = "ERR_GetLastErrorMessage")]
		private static extern void ERR_GetLastErrorMessage(System.Text.StringBuilder message, ref IntPtr pSize);

		/// <summary>
		/// Success returns with no side effect. Any other code leads to a message fetch, a console
		/// write and a throw, in that order.
		/// </summary>
		internal static void ManageError(LorretorError error)
		{
			if (error != LorretorError.LorretorErrorSuccess)
			{
				// The size passed to the native message call is the 1024-character buffer's
				// capacity.
				System.Text.StringBuilder sb = new System.Text.StringBuilder(1024);
				IntPtr pSize = (IntPtr)sb.Capacity;
				ERR_GetLastErrorMessage(sb, ref pSize);

				// The message is written to standard output with a "NET " prefix before the
				// exception is thrown, so each failure also appears on the console.
				System.Console.WriteLine("NET " + sb.ToString());
				// A code missing from the dictionary throws KeyNotFoundException instead of an
				// Lorretor exception.
				throw dictionaryError[error](sb.ToString());
			}
		}

		/// <summary>
		/// Maps each non-success result code to a function that builds its exception type from the
		/// native message; LorretorErrorError maps to LorretorGenericException.
		/// </summary>
		private static Dictionary<LorretorError, Func<string, Exception>> dictionaryError = new Dictionary<LorretorError, Func<string, Exception>>
		{
			{LorretorError.LorretorErrorRuntime,  errorString  => { return new LorretorRuntimeException(errorString); } },
			{LorretorError.LorretorErrorBadAlloc,  errorString => { return new LorretorBadAlloc(errorString);   } },
			{LorretorError.LorretorErrorInvalidArgument,  errorString => { return new LorretorInvalidArgument(errorString); } },
			{LorretorError.LorretorErrorOutOfRange,  errorString => { return new LorretorOutOfRange(errorString); } },
			{LorretorError.LorretorErrorProperty,  errorString => { return new LorretorProperty(errorString);  } },
			{LorretorError.LorretorErrorLogical,  errorString => { return new LorretorLogical(errorString);   } },
			{LorretorError.LorretorErrorAccess,  errorString => { return new LorretorAccess(errorString);    } },
			{LorretorError.LorretorErrorTimeout,  errorString => { return new LorretorTimeout(errorString);   } },
			{LorretorError.LorretorErrorError,  errorString => { return new LorretorGenericException(errorString); } }
		};

	}
}
