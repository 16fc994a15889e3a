namespace SOLNOTEC.Devices
{
	/// <summary>
	/// The kinds of sensor one DirigeraSensor can be.
	/// </summary>
	public enum DirigeraSensorKind
	{
		motion,
		contact,
		leak,
		battery,
		environment
	}
}
