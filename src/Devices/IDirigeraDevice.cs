namespace SOLNOTEC.Devices
{
	/// <summary>
	/// What the hub sets on each of its devices: present in the latest listing, and reachable by
	/// the hub.
	/// </summary>
	public interface IDirigeraDevice
	{
		bool isPresent { get; set; }

		bool isReachable { get; set; }
	}
}
