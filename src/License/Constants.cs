using System.IO;

namespace SOLNOTEC.License
{
	/// <summary>
	/// Settings of the firmware version reader and of the debug switch.
	/// </summary>
	public static class Constants
	{
		public const int cMaximumPollingAttempts = 3;

		/// <summary>
		/// Milliseconds between polls once the attempts are used up.
		/// </summary>
		public const int cPollingTimeout = 60000;

		public const string strFirmwareCommand = "ver";

		public const string strVersion = "[v";

		/// <summary>
		/// Group 1 is the full version text, group 2 the major and group 3 the minor number.
		/// </summary>
		public const string strMajorMinor = @"((\d+)\.(\d+))[\s\]]";

		public const string strMajorMinorPatchRC = @"((\d+)\.(\d+)\.\d+(?:\.\d+)?(?:-rc\d+)?)";

		public const string strNoVersion = "unknown";

		/// <summary>
		/// A flag file is this prefix followed by the driver's name.
		/// </summary>
		public static readonly string strFlagFilePrefix = Path.Combine(Path.GetTempPath(), "SOLNOTEC.debug.");

		public const string strFullFlagFileName = "all";
	}
}
