/*
 * Drives the platform through Host the way the host side would: it reads the configuration page,
 * applies steps, seeds saved values and pairs hub devices through SOLNOTECDirigera.onAdd. The
 * tests then check the field errors, the global errors and the kind of each paired object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel.Data;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Platform;
using Xunit;

namespace SOLNOTEC.Tests
{
	/// <summary>
	/// Linking browses mDNS, so these run alone: a hub stand-in browsed meanwhile would be tried
	/// and discarded, slowing the link.
	/// </summary>
	[CollectionDefinition(nameof(PlatformTests), DisableParallelization = true)]
	public class PlatformCollection
	{
	}

	/// <summary>
	/// The platform as the host drives it: its configuration page, linking and pairing.
	/// </summary>
	[Collection(nameof(PlatformTests))]
	public class PlatformTests
	{
		[Fact]
		public void StartBuildsTheConfigurationPageAndDoneAnswersNoErrors()
		{
			using (var host = new Host())
			{
				var items = host.platform.ConfigurationController.Args.Definition.Items;
				// The page has seven items, compared here as Kind followed by Id.
				Assert.Equal(new[] { "step platform", "link learnMore", "string devices", "saved link", "bool nativeShades", "bool asLights", "step done" }, items.Select(i => i.Kind + " " + i.Id));
				// items[2] is the "string devices" field, where the hub addresses are typed.
				Assert.Equal("Hub IP Address", items[2].Label);
				// Applied like the platform step, this address would give the invalid-address error.
				Assert.Null(host.apply("done", CPLLCIO.devices, "300.1.2.3"));
			}
		}

		[Fact]
		public void LinkPutsInvalidAndSilentAddressesOnTheFieldThenRetriesWithGlobalErrors()
		{
			using (var host = new Host())
			{
				// Each entry is split at its first '=', so "id2=tok=en" keeps "tok=en". "=x" has
				// an empty key and "y=" an empty value, so both are left out of tokens and keys.
				host.platform.ConfigurationController.SavedValues[CPLLCIO.link] = new DriverEntityValue("id=token;id2=tok=en;=x;y=");
				// Each separator is needed: without it an entry is invalid and its address unnamed.
				var errors = host.apply(CPLLCIO.platformSteps[0], CPLLCIO.devices, "300.1.2.3;127.0.0.1 127.0.0.2,;  ");
				// Started once apply has returned, so the elapsed time shows that the retry's
				// global error did not come before the retry delay.
				var watch = Stopwatch.StartNew();
				// The tokens field is private, so it is read by reflection.
				var tokens = (Dictionary<string, string>)typeof(SOLNOTECDirigera).GetField("tokens", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host.dirigera);
				Assert.Equal(new[] { "id token", "id2 tok=en" }, tokens.Select(t => t.Key + " " + t.Value));
				Assert.Equal("id=token;id2=tok=en", host.dirigera.keys);
				// The same text ends both the field error and the later global error, which
				// carries the prefix "Link: ".
				const string silent = @"No access nor keys for: 127\.0\.0\.1, 127\.0\.0\.2; No Dirigera hubs found at the supplied addresses$";
				// All the errors come back as one message on the devices field.
				var error = Assert.Single(errors);
				Assert.Equal(CPLLCIO.devices, error.Key);
				Assert.Matches(@"^Error: Invalid IP address\(es\)\.; " + silent, error.Value);
				// Waits up to the retry delay plus 10 seconds.
				Assert.True(Host.waitFor(() => host.hasGlobalError("^Link: " + silent), CPLLCSDKPlatform.cLinkRetrySeconds + 10));
				Assert.True(watch.Elapsed.TotalSeconds >= CPLLCSDKPlatform.cLinkRetrySeconds);
				// The retry runs on another thread, so its invalid address is a global error too.
				Assert.True(host.hasGlobalError(@"^Link: Host configuration has invalid IP Address\(es\)\.$"));
			}
		}

		[Fact]
		public void EachHubDeviceGetsItsPairedKindOnceAndEnvironmentSensorsNone()
		{
			using (var host = new Host())
			{
				var hub = host.hub;
				var devices = new SOLNOTECBaseDevice[] { new DirigeraLight(hub, "light"), new DirigeraOutlet(hub, "outlet"), new DirigeraBlind(hub, "blind"), new DirigeraScene(hub, "scene"), new DirigeraButton(hub, "remote", DirigeraButton.single) }
					.Concat(Enum.GetValues<DirigeraSensorKind>().Select(k => new DirigeraSensor(hub, k.ToString(), k.ToString(), k))).ToList();
				foreach (var device in devices) host.dirigera.onAdd(device);
				var light = host.resources.PairedDevices["light"];
				// A second light with the same ID leaves the first paired object in place.
				host.dirigera.onAdd(new DirigeraLight(hub, "light"));
				Assert.Same(light, host.resources.PairedDevices["light"]);
				// The scene pairs as a Button. The last of the five sensor kinds gets no paired
				// entry and shows as "none". Each name is the paired type's name without
				// "CPLLCSDKPaired".
				Assert.Equal(new[] { "Light", "Outlet", "Shade", "Button", "Button", "BinarySensor", "BinarySensor", "BinarySensor", "BinarySensor", "none" },
					devices.Select(d => host.resources.PairedDevices.TryGetValue(d.ID, out var paired) ? paired.GetType().Name.Replace("CPLLCSDKPaired", "") : "none"));
			}
		}

		[Theory]
		[InlineData(false, "Outlet")]
		[InlineData(true, "Light")]
		public void OutletIsOfferedAsLightOnlyWhenAsLightsIsApplied(bool asLights, string category)
		{
			using (var host = new Host())
			{
				// Without this apply, the outlet keeps the Outlet category.
				if (asLights) host.apply(CPLLCIO.platformSteps[0], CPLLCIO.asLights, true);
				// Both cases give a CPLLCSDKPairedOutlet; only its UxCategory differs.
				Assert.Equal(category, host.pair<CPLLCSDKPairedOutlet>(new DirigeraOutlet(host.hub, "outlet")).UxCategory);
			}
		}
	}
}
