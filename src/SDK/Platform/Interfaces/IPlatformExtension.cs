namespace SOLNOTEC.SDK.Platform.Interfaces
{
	/// <summary>
	/// A device paired with the host: how the host offers it, and a refresh of what the host
	/// sees from the device's state.
	/// </summary>
	public interface IPlatformExtension
	{
		string UxCategory { get; }

		void refresh();
	}
}
