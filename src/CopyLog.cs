/*
 * Appends timestamped lines to copy-trading.log in the settings folder, then forwards each line to
 * LineLogged subscribers. Write, Err and Ok differ only in the level they pass: null, "e" or "ok".
 */
#region Using declarations
using System;
using System.IO;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
	/// <summary>
	/// Scrie datele de diagnostic in %LOCALAPPDATA%\CopyTradingNT\copy-trading.log.
	/// </summary>
	internal static class CopyLog
	{
		/// <summary>
		/// Serializes directory creation and appending, so lines from concurrent callers never
		/// interleave.
		/// </summary>
		static readonly object gate = new object();
		static readonly string LogPath = Path.Combine(CopySettings.Dir, "copy-trading.log");

		// abonatii primesc fiecare linie; nivel optional: "e" = eroare, "ok" = succes
		internal static event Action<string, string> LineLogged;

		internal static void Write(string line) { Emit(line, null); }
		internal static void Err(string line) { Emit(line, "e"); }
		internal static void Ok(string line) { Emit(line, "ok"); }

		static void Emit(string line, string level)
		{
			try
			{
				lock (gate)
				{
					Directory.CreateDirectory(CopySettings.Dir);
					File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + line + Environment.NewLine);
				}
			}
			catch (Exception) { }

			// Copying the event to a local first avoids a null call if a subscriber leaves after
			// the check; errors from writing or from subscribers are swallowed, so logging never
			// throws into callers.
			Action<string, string> h = LineLogged;
			if (h != null)
				try
				{
					h(line, level);
				}
				catch (Exception) { }
		}
	}
}
