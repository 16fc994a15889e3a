namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// A sensor: a binary state, and the readings of an environment sensor.
	/// </summary>
	public class SOLNOTECSensorDevice : SOLNOTECBaseDevice
	{
		public bool isReadOnly { get; set; }

		public bool isCelsius { get; set; }

		public bool hasTemperature { get; set; }

		public double temperature { get; set; }

		public bool hasHumidity { get; set; }

		public long humidity { get; set; }

		public SOLNOTECAirQuality airQuality { get; } = new SOLNOTECAirQuality();
	}

	public class SOLNOTECAirQuality
	{
		public bool hasPm2p5;

		public long pm2p5;

		public bool hasCarbonDioxide;

		public long carbonDioxide;
	}
}
