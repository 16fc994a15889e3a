// Stand-in for the Crestron device-driver SDK (Crestron.DeviceDrivers.*), which is not served by
// any registry: only the members the driver calls, plus the host's side of them (apply a
// configuration, read the field errors and global errors, see the paired devices).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK
{
	/// <summary>
	/// What the host tells the driver when it creates it.
	/// </summary>
	public class DriverControllerCreationArgs
	{
		public bool IsSimulated { get; set; }
	}

	/// <summary>
	/// What the host and the driver share: the driver's global errors and its paired devices by
	/// device ID.
	/// </summary>
	public class DriverImplementationResources
	{
		public Action<string> OnGlobalError { get; set; }

		public ConcurrentDictionary<string, object> PairedDevices { get; } = new ConcurrentDictionary<string, object>();
	}
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
	/// <summary>
	/// The configuration page of a driver: the host applies a step's values through it, and
	/// keeps the values the driver saves.
	/// </summary>
	public abstract class DataDrivenConfigurationController
	{
		public enum ApplyConfigurationAction
		{
			ActivateConfiguration,
			UpdateConfiguration
		}

		protected DataDrivenConfigurationController(ConfigurationArgs args)
		{
			Args = args;
		}

		public ConfigurationArgs Args { get; }

		public ConcurrentDictionary<string, DriverEntityValue?> SavedValues { get; } = new ConcurrentDictionary<string, DriverEntityValue?>();

		public abstract ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
	}

	/// <summary>
	/// A configuration controller that hands each apply to a delegate.
	/// </summary>
	public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
	{
		private readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply;

		/// <summary>
		/// validate and cancel are not called by this stand-in.
		/// </summary>
		public DelegateDataDrivenConfigurationController(ConfigurationArgs args, Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply, Delegate validate, Delegate cancel) : base(args)
		{
			this.apply = apply;
		}

		public override ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
		{
			return apply(action, stepId, values);
		}
	}
}

namespace Crestron.DeviceDrivers.EntityModel
{
	/// <summary>
	/// Error messages by configuration item ID.
	/// </summary>
	public class ConfigurationItemErrors : Dictionary<string, string>
	{
	}

	public class ConfigurationArgs
	{
		public ConfigurationDefinition Definition { get; } = new ConfigurationDefinition();
	}

	public class ConfigurationDefinition
	{
		public List<ConfigurationItem> Items { get; } = new List<ConfigurationItem>();
	}

	/// <summary>
	/// One item of the configuration page: a step, a link, a field or a value saved out of sight.
	/// </summary>
	public class ConfigurationItem
	{
		public string Kind { get; set; }

		public string Id { get; set; }

		public string Label { get; set; }

		public string Hint { get; set; }

		public object Value { get; set; }

		public bool Required { get; set; }

		public bool Secret { get; set; }

		public override string ToString()
		{
			return $"{Kind} {Id} \"{Label}\"{(Hint == null ? string.Empty : $" ({Hint})")}{(Value == null ? string.Empty : $" = {Value}")}";
		}
	}
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
	/// <summary>
	/// A configuration value.
	/// </summary>
	public struct DriverEntityValue
	{
		public DriverEntityValue(object value)
		{
			Value = value;
		}

		public object Value { get; }

		public static implicit operator DriverEntityValue(string value) => new DriverEntityValue(value);
	}
}
