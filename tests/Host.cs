using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Dirigera.Platform;
using SOLNOTEC.Support;

namespace SOLNOTEC.Tests
{
	/// <summary>
	/// The host's side of a Platform created as Crestron Home creates it, the platform's
	/// SOLNOTECDirigera, and one signed, online hub whose queued commands are recorded instead of
	/// sent: the recorder takes each pending command out of the hub as the hub's own dequeued does.
	/// </summary>
	internal sealed class Host : IDisposable
	{
		private const BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Instance;

		private readonly List<string> globalErrors = new List<string>();

		private readonly IDictionary changes;

		private readonly BlockingCollection<string> sent = new BlockingCollection<string>();

		public readonly DriverImplementationResources resources;

		public readonly Platform platform;

		public readonly SOLNOTECDirigera dirigera;

		public readonly DirigeraHub hub;

		public Host()
		{
			resources = new DriverImplementationResources { OnGlobalError = e => { lock (globalErrors) globalErrors.Add(e); } };
			platform = new Platform(new DriverControllerCreationArgs(), resources);
			dirigera = (SOLNOTECDirigera)typeof(Platform).GetField("hub", hidden).GetValue(platform);
			hub = new DirigeraHub(dirigera, "", "127.0.0.1", 8443);
			hub.updateKey("token");
			typeof(DirigeraHub).GetProperty(nameof(DirigeraHub.isOnline)).SetValue(hub, true);
			changes = (IDictionary)typeof(DirigeraHub).GetField("_stateChanges", hidden).GetValue(hub);
			((PCQueue<string>)typeof(DirigeraHub).GetField("_msgQueue", hidden).GetValue(hub)).onDequeued = url =>
			{
				lock (changes)
				{
					var command = changes[url];
					if (command == null) return;
					changes.Remove(url);
					var body = (JObject)command.GetType().GetField("body").GetValue(command);
					sent.Add(url + " " + body.ToString(Formatting.None).Replace('"', '\''));
				}
			};
		}

		/// <summary>
		/// Hands the device to the platform through its hub's onAdd and returns what the host was given.
		/// </summary>
		public T pair<T>(SOLNOTECBaseDevice device)
		{
			dirigera.onAdd(device);
			return (T)resources.PairedDevices[device.ID];
		}

		/// <summary>
		/// Runs the command and returns what it queued, as "url {'key':value}", or null when it
		/// queued nothing (queueing is synchronous, the recorder moves commands under the lock).
		/// </summary>
		public string send(Action command)
		{
			command();
			lock (changes) if (changes.Count == 0 && sent.Count == 0) return null;
			return sent.TryTake(out var message, 2000) ? message : null;
		}

		public bool hasGlobalError(string pattern)
		{
			lock (globalErrors) return globalErrors.Any(e => Regex.IsMatch(e, pattern));
		}

		public ConfigurationItemErrors apply(string step, string id, object value)
		{
			return platform.ConfigurationController.ApplyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction.ActivateConfiguration, step, new Dictionary<string, DriverEntityValue?> { [id] = new DriverEntityValue(value) });
		}

		public static bool waitFor(Func<bool> done, int seconds)
		{
			var watch = Stopwatch.StartNew();
			while (!done())
			{
				if (watch.Elapsed.TotalSeconds > seconds) return false;
				Thread.Sleep(20);
			}
			return true;
		}

		public void Dispose()
		{
			hub.Dispose();
			platform.Dispose();
		}
	}
}
