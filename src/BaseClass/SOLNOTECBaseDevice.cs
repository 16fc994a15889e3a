using System;

namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// A device as the platform sees it: identity, availability and on state.
	/// </summary>
	public class SOLNOTECBaseDevice
	{
		public Action<string> onConsole;

		public Action<string, Exception> onException;

		/// <summary>
		/// Text properties start empty, not null, so a device never filled in reads as empty
		/// strings.
		/// </summary>
		public string ID { get; set; } = string.Empty;

		public string Name { get; set; } = string.Empty;

		public string URL { get; set; } = string.Empty;

		public string Address { get; set; } = string.Empty;

		public string Manufacturer { get; set; } = string.Empty;

		public string Model { get; set; } = string.Empty;

		public string FirmwareVersion { get; set; } = string.Empty;

		public bool isAvailable { get; set; }

		public bool isInitialized { get; set; }

		public bool isOn { get; set; }

		public bool hasTransition { get; set; }

		/// <summary>
		/// Defaults to opened, the enum's first member, until something sets it.
		/// </summary>
		public SOLNOTECMoveState state { get; set; }
	}

	/// <summary>
	/// Member order matters: the first one is the default of state.
	/// </summary>
	public enum SOLNOTECMoveState
	{
		opened,
		closed,
		opening,
		closing,
		partiallyOpened,
		stopped
	}
}
