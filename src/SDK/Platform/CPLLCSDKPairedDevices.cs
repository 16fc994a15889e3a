using System;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Platform
{
	/// <summary>
	/// A device paired with the host: the host's commands become the device's own set* calls,
	/// and refresh copies the device's state into what the host sees. In a resimulation the
	/// state is refreshed right after each command instead of waiting for the device's report.
	/// </summary>
	public abstract class CPLLCSDKPairedDevice<T> : IPlatformExtension where T : SOLNOTECBaseDevice
	{
		protected readonly T device;

		private readonly bool resimulation;

		private readonly string name;

		protected CPLLCSDKPairedDevice(T device, bool resimulation, string category, string name = null)
		{
			this.device = device;

			this.resimulation = resimulation;

			this.name = name;

			UxCategory = category;

			refresh();
		}

		public string UxCategory { get; }

		public string Name { get; private set; }

		public bool isAvailable { get; private set; }

		public bool isOn { get; private set; }

		public virtual void refresh()
		{
			Name = name ?? device.Name;

			isAvailable = device.isAvailable;

			isOn = device.isOn;
		}

		protected void commanded()
		{
			if (resimulation) refresh();
		}
	}

	/// <summary>
	/// A light: level in percent, hue in degrees, saturation in percent, colour temperature in
	/// kelvin.
	/// </summary>
	public class CPLLCSDKPairedLight : CPLLCSDKPairedDevice<SOLNOTECLightDevice>
	{
		public CPLLCSDKPairedLight(CPLLCSDKPlatform platform, SOLNOTECLightDevice light, bool resimulation, string name)
			: base(light, resimulation, "Light", name)
		{
		}

		public int Level { get; private set; }

		public double Hue { get; private set; }

		public double Saturation { get; private set; }

		public int ColorTemperature { get; private set; }

		public override void refresh()
		{
			base.refresh();

			Level = (int)Math.Round(device.I * 100);

			Hue = device.H * 360;

			Saturation = device.S * 100;

			ColorTemperature = device.T;
		}

		public void On()
		{
			device.setOn();

			commanded();
		}

		public void Off()
		{
			device.setOff();

			commanded();
		}

		public void Toggle()
		{
			if (device.isOn) Off(); else On();
		}

		public void SetLevel(int percent)
		{
			device.I = percent / 100.0;

			device.setI();

			commanded();
		}

		public void SetColor(double hue, double saturation)
		{
			device.H = hue / 360;

			device.S = saturation / 100;

			device.setHSV();

			commanded();
		}

		public void SetColorTemperature(int kelvin)
		{
			device.T = kelvin;

			device.setT();

			commanded();
		}
	}

	/// <summary>
	/// An outlet, offered as a light when the platform's as-lights option is on. On closes the
	/// relay.
	/// </summary>
	public class CPLLCSDKPairedOutlet : CPLLCSDKPairedDevice<SOLNOTECRelayDevice>
	{
		public CPLLCSDKPairedOutlet(CPLLCSDKPlatform platform, SOLNOTECRelayDevice outlet, bool resimulation)
			: base(outlet, resimulation, platform.useAsLights ? "Light" : "Outlet")
		{
		}

		public void On()
		{
			device.setClose();

			commanded();
		}

		public void Off()
		{
			device.setOpen();

			commanded();
		}
	}

	/// <summary>
	/// A shade, offered as a native shade or else as a light; position in percent, 100 is open.
	/// Without a position only open, close and stop are taken.
	/// </summary>
	public class CPLLCSDKPairedShade : CPLLCSDKPairedDevice<SOLNOTECCoverDevice>
	{
		private readonly bool hasPosition;

		public CPLLCSDKPairedShade(CPLLCSDKPlatform platform, SOLNOTECCoverDevice shade, bool resimulation, bool nativeShade, bool hasPosition)
			: base(shade, resimulation, nativeShade ? "Shade" : "Light")
		{
			this.hasPosition = hasPosition;
		}

		public int Position { get; private set; }

		public SOLNOTECMoveState State { get; private set; }

		public override void refresh()
		{
			base.refresh();

			Position = (int)Math.Round(device.position * 100);

			State = device.state;
		}

		public void Open()
		{
			device.setOpen();

			commanded();
		}

		public void Close()
		{
			device.setClose();

			commanded();
		}

		public void Stop()
		{
			device.setStop();

			commanded();
		}

		public void SetPosition(int percent)
		{
			if (!hasPosition) return;

			device.setPosition(percent / 100.0);

			commanded();
		}
	}

	/// <summary>
	/// A button: the host presses it, and the device signals its own presses as momentary pulses.
	/// </summary>
	public class CPLLCSDKPairedButton : CPLLCSDKPairedDevice<SOLNOTECButtonDevice>
	{
		public CPLLCSDKPairedButton(CPLLCSDKPlatform platform, SOLNOTECButtonDevice button, bool resimulation)
			: base(button, resimulation, "Button")
		{
		}

		/// <summary>
		/// How many momentary pulses the host has been sent.
		/// </summary>
		public int Signals { get; private set; }

		public void Press()
		{
			device.setPress();

			commanded();
		}

		public void momentarySignal()
		{
			Signals++;
		}
	}

	/// <summary>
	/// A binary sensor, its state shown with the device's own texts.
	/// </summary>
	public class CPLLCSDKPairedBinarySensor : CPLLCSDKPairedDevice<SOLNOTECSensorDevice>
	{
		private readonly string textOn;

		private readonly string textOff;

		public CPLLCSDKPairedBinarySensor(CPLLCSDKPlatform platform, SOLNOTECSensorDevice sensor, bool resimulation, string textOn, string textOff)
			: base(sensor, resimulation, "Sensor")
		{
			this.textOn = textOn ?? "On";

			this.textOff = textOff ?? "Off";
		}

		public string State => isOn ? textOn : textOff;
	}
}
