using System;
using System.Collections.Generic;

using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform
{
	/// <summary>
	/// The configuration page of a platform and the values applied to it. Saved values are kept
	/// by the host through the configuration controller.
	/// </summary>
	public class CPLLCIO
	{
		public static readonly string[] platformSteps = { "platform" };

		public const string devices = "devices";

		public const string link = "link";

		public const string nativeShades = "nativeShades";

		public const string asLights = "asLights";

		public Action<string> onConsole;

		public Action<string, Exception> onException;

		private readonly Dictionary<string, object> map;

		private readonly List<string> ids;

		public CPLLCIO(Dictionary<string, object> map, List<string> ids)
		{
			this.map = map;

			this.ids = ids;
		}

		public ConfigurationArgs Args { get; } = new ConfigurationArgs();

		public DataDrivenConfigurationController ConfigurationController { get; set; }

		/// <summary>
		/// Items whose errors show on the item itself, with the label that heads them.
		/// </summary>
		public Dictionary<string, string> errorLabels { get; } = new Dictionary<string, string>();

		private ConfigurationItem add(string kind, string id, string label, object value)
		{
			onConsole?.Invoke($"CPLLCIO: {kind} {id}");

			var item = new ConfigurationItem { Kind = kind, Id = id, Label = label, Value = value };

			Args.Definition.Items.Add(item);

			ids.Add(id);

			lock (map) map[id] = value;

			return item;
		}

		public void addStep(string id)
		{
			add("step", id, id, null);
		}

		public void addLM(string url)
		{
			add("link", "learnMore", "Learn more", url);
		}

		public void addString(string id, string label, string hint, string value, bool required, bool secret)
		{
			var item = add("string", id, label, value);

			item.Hint = hint;

			item.Required = required;

			item.Secret = secret;
		}

		public void errorsOn(string label, string id)
		{
			errorLabels[id] = label;
		}

		public void addSaved<T>(string id, T value)
		{
			add("saved", id, id, value);
		}

		public void addNativeShades()
		{
			add("bool", nativeShades, "Shades as native shades", false);
		}

		public void addAsLights()
		{
			add("bool", asLights, "Outlets as lights", false);
		}

		/// <summary>
		/// Closes the page with the "done" step.
		/// </summary>
		public static void fillIn(List<ConfigurationItem> items)
		{
			items.Add(new ConfigurationItem { Kind = "step", Id = "done", Label = "done" });
		}

		/// <summary>
		/// Stores an applied value; values of items not on the page are ignored.
		/// </summary>
		public void set(string id, object value)
		{
			if (!ids.Contains(id)) return;

			lock (map) map[id] = value;
		}

		public string getString(string id)
		{
			lock (map) return map.TryGetValue(id, out var value) ? value?.ToString() ?? string.Empty : string.Empty;
		}

		public bool getBool(string id)
		{
			lock (map) return map.TryGetValue(id, out var value) && value is bool on && on;
		}

		public T getSaved<T>(string id, T value)
		{
			DriverEntityValue? saved = null;

			return ConfigurationController?.SavedValues.TryGetValue(id, out saved) == true && saved?.Value is T stored ? stored : value;
		}

		public void storeSaved<T>(string id, T value, DataDrivenConfigurationController controller)
		{
			onConsole?.Invoke($"CPLLCIO: saving {id}");

			controller.SavedValues[id] = new DriverEntityValue(value);
		}
	}
}
