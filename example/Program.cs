using System;
using System.Collections.Generic;
using System.Threading;

using Crestron.SimplSharp;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Dirigera.Platform;
using SOLNOTEC.SDK.Platform;

/// <summary>
/// Does Crestron Home's part through the Crestron stand-in and runs the driver; the subcommands
/// call the driver's public parts that no code of the driver calls.
/// </summary>
public static class Program
{
	public static int Main(string[] args)
	{
		// With no arguments the switch falls through to the usage text and exit code 2.
		switch (args.Length > 0 ? args[0] : string.Empty)
		{
			case "checklogin":
				// Takes address, port and token from args[1..3]; fewer arguments or a non-numeric
				// port throw before any request. A null answer prints "no answer".
				using (var dirigera = new SOLNOTECDirigera())
					Console.WriteLine("checkLogin: " + (dirigera.checkLogin(args[1], int.Parse(args[2]), args[3])?.ToString() ?? "no answer"));
				return 0;
			case "version":
				CrestronConsole.onControlSystemCommand = command => args[1];
				Console.WriteLine("version: \"" + SOLNOTECHomeVersion.version() + "\"");
				// atLeast runs only when both major and minor are given.
				if (args.Length > 3) Console.WriteLine($"atLeast {args[2]}.{args[3]}: " + SOLNOTECHomeVersion.atLeast(int.Parse(args[2]), int.Parse(args[3])));
				return 0;
			case "interlock":
				using (var platform = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources()))
				{
					// Three modes at most. The interlock test shows this with two: a further new
					// mode leaves Current unchanged.
					var interlock = new CPLLCSDKDeviceListInterlock(platform, new SOLNOTECListButtonsDevice { Name = "Example" }, "Mode", 3);
					for (int i = 1; i < args.Length; i++) interlock.setMode(args[i]);
					Console.WriteLine("Current: " + interlock.Current);
				}
				return 0;
			case "hub":
				using (var hub = new Stubs.DirigeraHubStandIn(int.Parse(args[1]), args[2], "standin-hub", "Stand-in hub"))
				{
					hub.Start();
					Console.WriteLine($"Hub stand-in on 127.0.0.1:{args[1]}; press Enter to stop.");
					if (Console.ReadLine() == null) Thread.Sleep(Timeout.Infinite);
				}
				return 0;
			case "host":
				host(args.Length > 1 ? args[1] : string.Empty);
				return 0;
		}
		Console.WriteLine("Use: host \"<Hub IP Address>\" | checklogin <address> <port> <token> | version \"<console answer>\" [major minor] | interlock <mode>... | hub <port> <token>");
		return 2;
	}

	private static void host(string addresses)
	{
		var resources = new DriverImplementationResources { OnGlobalError = message => Console.WriteLine("Global error: " + message) };
		Console.WriteLine("Debug flag file: " + Constants.strFlagFilePrefix + AssemblyInformation.AssemblyName);
		var platform = new Platform(new DriverControllerCreationArgs(), resources);
		Console.WriteLine("Configuration page:");
		foreach (var item in platform.ConfigurationController.Args.Definition.Items) Console.WriteLine("  " + item);
		Console.WriteLine($"Applying Hub IP Address \"{addresses}\"...");
		// The addresses go in as the value of the devices field of the first platform step. A null
		// result means no field errors.
		var errors = platform.ConfigurationController.ApplyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction.ActivateConfiguration, CPLLCIO.platformSteps[0], new Dictionary<string, DriverEntityValue?> { [CPLLCIO.devices] = addresses });
		if (errors == null) Console.WriteLine("No field errors.");
		else foreach (var error in errors) Console.WriteLine($"Field error on {error.Key}: {error.Value}");
		foreach (var device in resources.PairedDevices) Console.WriteLine($"Paired device {device.Key}: {device.Value}");
		Console.WriteLine("Press Enter to stop.");
		Console.ReadLine();
		// With input closed, ReadLine returns null at once and the platform is disposed right
		// after pairing.
		platform.Dispose();
	}
}
