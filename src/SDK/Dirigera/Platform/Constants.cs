namespace SOLNOTEC.Dirigera.Platform
{
	/// <summary>
	/// Names and texts of the Dirigera devices, and the attribute names the hub uses.
	/// </summary>
	public static class Constants
	{
		public const string strManufacturer = "IKEA";

		public const string strModelLight = "Dirigera Light";

		public const string strModelOutlet = "Dirigera Outlet";

		public const string strModelScene = "Dirigera Scene";

		public const string strModelMotion = "Dirigera Motion Sensor";

		public const string strModelContact = "Dirigera Contact Sensor";

		public const string strModelLeak = "Dirigera Water Leak Sensor";

		public const string strModelBattery = "Dirigera Battery";

		public const string strModelEnvironmental = "Dirigera Environment Sensor";

		/// <summary>
		/// Texts shown as binary sensor states, in pairs: Off/On for motion, Closed/Open for
		/// contact, Dry/Moisture for leak, Normal/Low for battery.
		/// </summary>
		public const string strOn = "On";

		public const string strOff = "Off";

		public const string strOpen = "Open";

		public const string strClosed = "Closed";

		public const string strMoisture = "Moisture";

		public const string strDry = "Dry";

		public const string strLow = "Low";

		public const string strNormal = "Normal";

		/// <summary>
		/// Starts with a space, unlike strSceneUnavailable.
		/// </summary>
		public const string strUnavailable = " (unavailable)";

		public const string strSceneUnavailable = "(scene unavailable)";

		/// <summary>
		/// Attribute names as the hub writes them in its JSON. Case must match exactly.
		/// </summary>
		public const string tokenIsOn = "isOn";

		public const string tokenLightLevel = "lightLevel";

		public const string tokenColorHue = "colorHue";

		public const string tokenColorSaturation = "colorSaturation";

		public const string tokenColorTemperature = "colorTemperature";

		public const string tokenColorMode = "colorMode";

		/// <summary>
		/// These are values of the colorMode attribute, not attribute names.
		/// </summary>
		public const string strColorModeHS = "color";

		public const string strColorModeCT = "temperature";

		public const string tokenCapabilities = "capabilities";

		public const string tokenCanReceive = "canReceive";

		/// <summary>
		/// Holds minimum and maximum. A light given 2700..4500 here clamps a request of 6500 to
		/// 4500.
		/// </summary>
		public const string tokenColorTemperatureRange = "colorTemperatureRange";

		public const string tokenMinimum = "minimum";

		public const string tokenMaximum = "maximum";

		public const string tokenIsDetected = "isDetected";

		public const string tokenIsOpen = "isOpen";

		/// <summary>
		/// The constant's name differs from the attribute name it holds.
		/// </summary>
		public const string tokenIsWater = "waterLeakDetected";

		public const string tokenBattery = "batteryPercentage";

		public const string tokenCurrentTemperature = "currentTemperature";

		public const string tokenCurrentRH = "currentRH";

		public const string tokenCurrentPM25 = "currentPM25";

		public const string tokenVocIndex = "vocIndex";

		public const string tokenCurrentCO2 = "currentCO2";
	}
}
