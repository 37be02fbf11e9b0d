/*
 * Logging helpers that write to the class logger. WriteBufferToLogFile prints bytes as hex, 32 to
 * a line and at most 128 bytes. It can optionally print the first 4 bytes on a line of their own.
 */
using System.Text;
using DataIO.Logger;

namespace AlgoSoySc17
{
	public class Sc17Helper
	{

		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

		public static void WriteDebugLine(string format, params object[] args)
		{
			Logger.Info(format, args);
		}

		public static void WriteDebugTextAndBuffer(string format, byte[] buffer, params object[] args)
		{
			Logger.Info(format, args);
			WriteBufferToLogFile(string.Empty, buffer);
		}

		public static void WriteBufferToLogFile(string startText, byte[] buffer, bool headerFirst = false)
		{
			int count = 0;
			StringBuilder line = new StringBuilder();

			line.Append(startText);
			// startText has already been appended, but nothing at all is logged for a null buffer.
			if (buffer == null)
				return;

			foreach (var b in buffer)
			{
				line.Append($"{b:X2} ");
				count++;

				// The header flush resets count, so line breaks and the 128-byte limit are counted
				// after it. A 40-byte buffer logs 4, then 32, then 4 bytes, and up to 132 bytes
				// can appear in total.
				if (headerFirst && count == 4)
				{
					Logger.Info(line.ToString());
					line = new StringBuilder();
					headerFirst = false;
					count = 0;
				}
				else if (count % 32 == 0)
				{
					Logger.Info(line.ToString());
					line = new StringBuilder();
				}

				// At 128, count % 32 is 0, so the last line was already flushed.
				if (count >= 128)
					break;
					
			}

			// An empty non-null buffer leaves count at 0, so even startText is not logged.
			if (count % 32 != 0)
			{
				Logger.Info(line.ToString());
			}

		}
	}
}
