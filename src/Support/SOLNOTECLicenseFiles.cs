using System.Reflection;

namespace SOLNOTEC.Support
{
	/// <summary>
	/// Version details of the driver assembly.
	/// </summary>
	public static class SOLNOTECLicenseFiles
	{
		/// <summary>
		/// The assembly's version, or an empty string when it has none.
		/// </summary>
		public static string driverVersion(Assembly assembly)
		{
			return assembly?.GetName().Version?.ToString() ?? string.Empty;
		}
	}
}
