/*
 * Reads the control-system firmware version by sending a console command, then caches the version
 * text and its major and minor numbers. version and atLeast share one lock and load the version
 * lazily. A failed lookup is retried on later calls. Once the attempt count reaches
 * cMaximumPollingAttempts, a further try happens only after cPollingTimeout ticks have passed
 * since the last attempt.
 */
using Crestron.SimplSharp;
using System;
using System.Text.RegularExpressions;

namespace SOLNOTEC.License
{
	public static class SOLNOTECHomeVersion
	{
		public static Action<string> onConsole;

		public static Action<string, Exception> onException;

		private static int _majorVersion;

		private static int _minorVersion;

		private static readonly Object _Lock = new Object();

		private static string _Version = string.Empty;

		private static int _pollingAttempts;

		private static int _pollingInstant;

		public static string version()
		{
			onConsole?.Invoke("version");

			lock (_Lock)
			{
				loadVersion();

				return  _Version;
			}
		}

		/// <summary>
		/// Returns unknown while no version has been read. Otherwise it compares major first, then
		/// minor: for atLeast(2, 5), version 2.7 or 3.0 gives true and 2.4 gives false.
		/// </summary>
		public static bool atLeast(int major, int minor, bool unknown = false)
		{
			onConsole?.Invoke($"atLeast {major}.{minor}");

			lock (_Lock)
			{
				loadVersion();

				if (_Version == string.Empty) return unknown;

				return _majorVersion > major
					|| (_majorVersion == major && _minorVersion >= minor);
			}
		}

		private static void loadVersion()
		{
			if (_Version != string.Empty) return;

			// The limit applies only after the maximum attempt count; below it, every call tries
			// again.
			if (_pollingAttempts >= Constants.cMaximumPollingAttempts &&
					(Environment.TickCount - _pollingInstant) < Constants.cPollingTimeout) return;

			_pollingAttempts++;

			_pollingInstant = Environment.TickCount;

			onConsole?.Invoke($"CONSOLECOMMANDRESPONSE attempt {_pollingAttempts}");

			try
			{
				string consoleResponse = string.Empty;

				bool isSendConsoleCommand = CrestronConsole.SendControlSystemCommand(
                    Constants.strFirmwareCommand, ref consoleResponse);

				Match match = getMatchVersion(consoleResponse);

                onConsole?.Invoke($"CONSOLECOMMANDRESPONSE send {isSendConsoleCommand} match {match.Success}");

                // A failed match leaves _Version empty, so a later call tries again.
                if (!match.Success) return;
				
				// Group 2 holds the major number, group 3 the minor, and group 1 the version text
				// that is cached.
				_majorVersion = int.Parse(match.Groups[2].Value);

				_minorVersion = int.Parse(match.Groups[3].Value);

				_Version = match.Groups[1].Value;
			}
			catch (Exception ex)
			{
				onException?.Invoke("CONSOLECOMMANDRESPONSE error", ex);
			}
		}

		private static Match getMatchVersion(string response)
		{
			onConsole?.Invoke("getMatchVersion");
			
			Match result = Match.Empty;

			// The patterns are tried in order and the first match wins; each is prefixed by the
			// escaped literal version marker. A null response is matched as an empty string.
			foreach (string pattern in new string[] { Constants.strMajorMinor, 
														Constants.strMajorMinorPatchRC })
			{
				result = Regex.Match(response ?? string.Empty,
					Regex.Escape(Constants.strVersion) + pattern);

				if (result.Success) break;
			}

			return result;
		}
	}
}
