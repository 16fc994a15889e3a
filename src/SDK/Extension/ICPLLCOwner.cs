using System;

namespace SOLNOTEC.SDK.Extension
{
	/// <summary>
	/// The owner of device wrappers: the platform.
	/// </summary>
	public interface ICPLLCOwner
	{
		Action<string> onConsole { get; }
	}
}
