using System.Reflection;

namespace SOLNOTEC.SDK.Dirigera.Platform
{
	/// <summary>
	/// Name and version of the driver's assembly.
	/// </summary>
	public static class AssemblyInformation
	{
		public static readonly string AssemblyName = typeof(AssemblyInformation).Assembly.GetName().Name;

		public static readonly string AssemblyVersion = typeof(AssemblyInformation).Assembly.GetName().Version?.ToString() ?? string.Empty;
	}
}
