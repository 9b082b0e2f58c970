/*
 * Writes a message to standard error with the exception's message appended directly, without a
 * separator.
 */
using System;

namespace Xamarin.UITest.Shared.Logging
{
	internal static class Log
	{
		public static void Debug (string message, Exception exception)
		{
			Console.Error.WriteLine (message + exception.Message);
		}
	}
}
