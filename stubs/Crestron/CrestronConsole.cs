// Stand-in for the Crestron SDK's console (Crestron.SimplSharp), which is not served by any
// registry: only what the driver calls. Lines go to standard output; the control system's
// answer to a console command is what the host stand-in set in onControlSystemCommand.
using System;

namespace Crestron.SimplSharp
{
	public static class CrestronConsole
	{
		/// <summary>
		/// The host's answer to a control-system console command; null answers nothing.
		/// </summary>
		public static Func<string, string> onControlSystemCommand;

		public static void PrintLine(string message)
		{
			Console.WriteLine(message);
		}

		public static bool SendControlSystemCommand(string command, ref string response)
		{
			string answer = onControlSystemCommand?.Invoke(command);

			if (answer == null) return false;

			response = answer;

			return true;
		}
	}
}
