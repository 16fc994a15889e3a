using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Crestron.SimplSharp;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Platform
{
	/// <summary>
	/// The base of a platform driver: its configuration page and field errors, global errors,
	/// the relink retry, the paired devices and the debug switch that turns its console on.
	/// </summary>
	public abstract class CPLLCSDKPlatform : ICPLLCOwner, IDisposable
	{
		/// <summary>
		/// Delay before a failed link is tried again.
		/// </summary>
		public const int cLinkRetrySeconds = 10;

		private readonly DriverControllerCreationArgs args;

		private readonly DriverImplementationResources resources;

		private readonly SOLNOTECDebugSwitch debugSwitch;

		private readonly Dictionary<string, IPlatformExtension> paired = new Dictionary<string, IPlatformExtension>();

		/// <summary>
		/// Paired devices the host is shown at the next onEnd.
		/// </summary>
		private readonly Dictionary<string, IPlatformExtension> unpublished = new Dictionary<string, IPlatformExtension>();

		private readonly object linkLock = new object();

		private Timer linkTimer;

		protected readonly Dictionary<string, object> IoMap = new Dictionary<string, object>();

		protected readonly List<string> ConfigurationItemIds = new List<string>();

		/// <summary>
		/// The errors of the current apply, by configuration item.
		/// </summary>
		protected readonly ConcurrentDictionary<string, string> currentValues = new ConcurrentDictionary<string, string>();

		protected CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice controller, string name, string version)
		{
			this.args = args;

			this.resources = resources;

			controller.Model = name;

			controller.FirmwareVersion = version;

			debugSwitch = new SOLNOTECDebugSwitch(GetType().Assembly, controller.Name, false)
			{
				onException = onException,
				onChanged = (bool on) => { if (on) handleDebug(); }
			};

			debugSwitch.Start();
		}

		public Action<string> onConsole { get; protected set; }

		public CPLLCIO Io { get; private set; }

		public DataDrivenConfigurationController ConfigurationController { get; protected set; }

		public bool useNativeShades => Io?.getBool(CPLLCIO.nativeShades) == true;

		public bool useAsLights => Io?.getBool(CPLLCIO.asLights) == true;

		protected void setIO(CPLLCIO io)
		{
			Io = io;
		}

		public bool isResimulation()
		{
			return args?.IsSimulated == true;
		}

		public void toConsole(string message)
		{
			CrestronConsole.PrintLine(message);
		}

		protected virtual void handleDebug()
		{
			onConsole = toConsole;
		}

		public void onException(string where, Exception e)
		{
			toConsole($"{where}: {e.GetType().Name}: {e.Message}");
		}

		/// <summary>
		/// A global error, shown by the host outside the configuration fields.
		/// </summary>
		public void onError(string message)
		{
			onConsole?.Invoke("Error: " + message);

			resources?.OnGlobalError?.Invoke(message);
		}

		/// <summary>
		/// Stores the applied values in Io and starts the apply with no errors.
		/// </summary>
		protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
		{
			currentValues.Clear();

			foreach (var value in values ?? new Dictionary<string, DriverEntityValue?>())
			{
				Io.set(value.Key, value.Value?.Value);
			}

			return handleApplyConfigurationItemsReturn();
		}

		/// <summary>
		/// The errors of the current apply, or null when there are none.
		/// </summary>
		protected ConfigurationItemErrors handleApplyConfigurationItemsReturn()
		{
			if (currentValues.IsEmpty) return null;

			var errors = new ConfigurationItemErrors();

			foreach (var error in currentValues) errors[error.Key] = error.Value;

			return errors;
		}

		/// <summary>
		/// Puts the error on the item when the item shows errors; two errors on one item are
		/// joined. Any other error is global.
		/// </summary>
		protected void noAnswer(string item, string message)
		{
			if (Io == null || !Io.errorLabels.TryGetValue(item, out var label))
			{
				onError(message);

				return;
			}

			currentValues.AddOrUpdate(item, label + ": " + message, (key, before) => before + "; " + message);
		}

		protected void invalidIPAddress()
		{
			noAnswer(CPLLCIO.devices, "Invalid IP address(es).");
		}

		/// <summary>
		/// Runs the retry once, cLinkRetrySeconds from now, replacing any retry still waiting.
		/// </summary>
		protected void linkAgain(Action retry)
		{
			onConsole?.Invoke($"Link again in {cLinkRetrySeconds} s");

			lock (linkLock)
			{
				linkTimer?.Dispose();

				linkTimer = new Timer(_ => retry(), null, cLinkRetrySeconds * 1000, Timeout.Infinite);
			}
		}

		protected void linkDone()
		{
			lock (linkLock)
			{
				linkTimer?.Dispose();

				linkTimer = null;
			}
		}

		/// <summary>
		/// A device already paired is filtered out.
		/// </summary>
		protected bool filterPairedDevice(SOLNOTECBaseDevice device)
		{
			lock (paired) return paired.ContainsKey(device.ID);
		}

		protected void establishPairedDevice(IPlatformExtension extension, SOLNOTECBaseDevice device, string category)
		{
			onConsole?.Invoke($"Paired {device.ID} as {category}");

			lock (paired)
			{
				paired[device.ID] = extension;

				unpublished[device.ID] = extension;
			}
		}

		/// <summary>
		/// Ends an update pass: the devices paired since the last pass are shown to the host.
		/// </summary>
		protected void onEnd()
		{
			List<KeyValuePair<string, IPlatformExtension>> list;

			lock (paired)
			{
				list = unpublished.ToList();

				unpublished.Clear();
			}

			foreach (var device in list)
			{
				if (resources != null) resources.PairedDevices[device.Key] = device.Value;
			}
		}

		/// <summary>
		/// Refreshes what the host sees of a paired device.
		/// </summary>
		protected void onUpdate(SOLNOTECBaseDevice device)
		{
			IPlatformExtension extension;

			lock (paired) paired.TryGetValue(device.ID, out extension);

			extension?.refresh();
		}

		public virtual void Dispose()
		{
			linkDone();

			debugSwitch.Dispose();
		}
	}
}
