/*
 * Exercises paired devices through a test Host: each test builds a Dirigera device on host.hub and
 * pairs it with host.pair to get the object the host drives. Commands go through host.send. It
 * returns what the command queued at the hub, as the device ID followed by compact single-quoted
 * JSON, or null when nothing was queued. Hub reports are fed to the device with handleState or
 * updateAttributes, and the tests call host.dirigera.update before reading the paired object.
 * Every test disposes its Host with using.
 */
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Platform;
using Xunit;

namespace SOLNOTEC.Tests
{
	/// <summary>
	/// Paired devices as the host drives them: what each command queues at the hub, and the hub's
	/// reports reaching what the host sees.
	/// </summary>
	public class DeviceTests
	{
		/// <summary>
		/// A light with every capability and a range other than its default of 2202..4000.
		/// </summary>
		private static DirigeraLight newLight(Host host)
		{
			var light = new DirigeraLight(host.hub, "light");
			light.setAttributes(JObject.Parse("{'capabilities':{'canReceive':['isOn','lightLevel','colorHue','colorSaturation','colorTemperature']},'colorTemperatureRange':{'minimum':2700,'maximum':4500}}"));
			return light;
		}

		[Fact]
		public void LightCommandsQueueTheirAttributes()
		{
			using (var host = new Host())
			{
				var light = host.pair<CPLLCSDKPairedLight>(newLight(host));
				// Toggle flips the last commanded state: after On it sends isOn false, and then
				// true again.
				Assert.Equal("light {'isOn':true}", host.send(light.On));
				Assert.Equal("light {'isOn':false}", host.send(light.Toggle));
				Assert.Equal("light {'isOn':true}", host.send(light.Toggle));
				Assert.Equal("light {'isOn':false}", host.send(light.Off));
				// Setting a level also switches the light on, so both lightLevel and isOn true are
				// queued.
				Assert.Equal("light {'lightLevel':45,'isOn':true}", host.send(() => light.SetLevel(45)));
				// Saturation is given as a percent and sent as a fraction, so 50 becomes 0.5. The
				// current level of 45 goes along with the colour.
				Assert.Equal("light {'colorHue':180.0,'colorSaturation':0.5,'lightLevel':45}", host.send(() => light.SetColor(180, 50)));
				Assert.Equal("light {'colorTemperature':4500,'lightLevel':45}", host.send(() => light.SetColorTemperature(6500)));
				// A level of 0 sends only isOn false, with no lightLevel.
				Assert.Equal("light {'isOn':false}", host.send(() => light.SetLevel(0)));
			}
		}

		[Theory]
		[InlineData(false, "light {'colorHue':90.0,'colorSaturation':1.0,'lightLevel':100,'isOn':true}")]
		[InlineData(true, "light {'isOn':true}")]
		public void ColourSetWhileOffGoesWithTheNextOnUnlessTheHubReportsOnFirst(bool reportedOn, string sentWithOn)
		{
			using (var host = new Host())
			{
				var device = newLight(host);
				var light = host.pair<CPLLCSDKPairedLight>(device);
				// While the light is off, SetColor queues nothing. With no report, the next On
				// carries the held colour: hue 90, saturation 100 sent as 1.0, level 100 and isOn
				// true. Once the hub reports the light on, On sends isOn alone.
				Assert.Null(host.send(() => light.SetColor(90, 100)));
				if (reportedOn) device.handleState(JObject.Parse("{'isOn':true}"));
				Assert.Equal(sentWithOn, host.send(light.On));
			}
		}

		[Fact]
		public void LightStateFromTheHubReachesThePairedLight()
		{
			using (var host = new Host())
			{
				var device = newLight(host);
				var light = host.pair<CPLLCSDKPairedLight>(device);
				// The hub's saturation fraction 0.5 shows on the paired light as 50.0, and hue 180
				// shows as 180.0.
				device.handleState(JObject.Parse("{'isOn':true,'lightLevel':45,'colorHue':180,'colorSaturation':0.5,'colorTemperature':3000}"));
				host.dirigera.update(device);
				Assert.Equal((true, 45, 180.0, 50.0, 3000), (light.isOn, light.Level, light.Hue, light.Saturation, light.ColorTemperature));
			}
		}

		[Fact]
		public void OutletSwitchesAndShowsTheHubState()
		{
			using (var host = new Host())
			{
				var device = new DirigeraOutlet(host.hub, "outlet");
				var outlet = host.pair<CPLLCSDKPairedOutlet>(device);
				Assert.Equal("outlet {'isOn':true}", host.send(outlet.On));
				Assert.Equal("outlet {'isOn':false}", host.send(outlet.Off));
				device.handleState(JObject.Parse("{'isOn':true}"));
				host.dirigera.update(device);
				Assert.True(outlet.isOn);
			}
		}

		[Fact]
		public void BlindOpensClosesAndTakesAPosition()
		{
			using (var host = new Host())
			{
				var blind = host.pair<CPLLCSDKPairedShade>(new DirigeraBlind(host.hub, "blind"));
				// Blind levels run opposite to the host's position. Close sends 100, Open sends 0,
				// and SetPosition(25) sends 100 - 25 = 75.
				Assert.Equal("blind {'blindsLevel':100}", host.send(blind.Close));
				Assert.Equal("blind {'blindsLevel':0}", host.send(blind.Open));
				Assert.Equal("blind {'blindsLevel':75}", host.send(() => blind.SetPosition(25)));
			}
		}

		[Theory]
		[InlineData("['moving']", "blind {'moving':'moveStop'}")]
		[InlineData("[]", null)]
		public void BlindStopsOnlyWhenItsCapabilitiesListMoving(string actions, string sent)
		{
			using (var host = new Host())
			{
				var device = new DirigeraBlind(host.hub, "blind");
				// Stop queues moveStop only when the capabilities' actions list includes moving.
				// With an empty list, send returns null.
				device.updateCapabilities(JObject.Parse("{'capabilities':{'actions':" + actions + "}}"));
				Assert.Equal(sent, host.send(host.pair<CPLLCSDKPairedShade>(device).Stop));
			}
		}

		[Fact]
		public void BlindStateFromPositionAndMovingReachesThePairedShade()
		{
			using (var host = new Host())
			{
				var device = new DirigeraBlind(host.hub, "blind");
				var blind = host.pair<CPLLCSDKPairedShade>(device);
				// Position 30 shows as 100 - 30 = 70, and moveUp shows as opening.
				device.updateAttributes(JObject.Parse("{'position':30,'moving':'moveUp'}"));
				host.dirigera.update(device);
				Assert.Equal((70, SOLNOTECMoveState.opening), (blind.Position, blind.State));
			}
		}

		/// <summary>
		/// A blind at rest shows the state of its position: level 0 is open, 100 closed, as in the
		/// constructor and move().
		/// </summary>
		[Fact]
		public void BlindAtRestShowsOpenedWhenFullyOpenAndClosedWhenFullyClosed()
		{
			using (var host = new Host())
			{
				var device = new DirigeraBlind(host.hub, "blind");
				var blind = host.pair<CPLLCSDKPairedShade>(device);
				device.updateAttributes(JObject.Parse("{'position':0,'moving':'stopped'}"));
				host.dirigera.update(device);
				Assert.Equal((100, SOLNOTECMoveState.opened), (blind.Position, blind.State));
				device.updateAttributes(JObject.Parse("{'position':100}"));
				host.dirigera.update(device);
				Assert.Equal((0, SOLNOTECMoveState.closed), (blind.Position, blind.State));
			}
		}

		[Fact]
		public void ScenePressQueuesItsTrigger()
		{
			using (var host = new Host())
			{
				var scene = host.pair<CPLLCSDKPairedButton>(new DirigeraScene(host.hub, "scene"));
				// The trigger is queued under a prefix before the scene's ID, with no attributes.
				Assert.Matches("^.+scene {}$", host.send(scene.Press));
			}
		}

		[Theory]
		[InlineData(DirigeraSensorKind.motion, "{'isDetected':true}", "Off", "On")]
		[InlineData(DirigeraSensorKind.contact, "{'isOpen':true}", "Closed", "Open")]
		[InlineData(DirigeraSensorKind.leak, "{'waterLeakDetected':true}", "Dry", "Moisture")]
		[InlineData(DirigeraSensorKind.battery, "{'batteryPercentage':15}", "Normal", "Low")]
		[InlineData(DirigeraSensorKind.battery, "{'batteryPercentage':16}", "Normal", "Normal")]
		public void SensorShowsItsKindsStateWithItsTexts(DirigeraSensorKind kind, string attributes, string before, string after)
		{
			using (var host = new Host())
			{
				// Each kind maps its own attribute to its own pair of texts. Battery turns Low at
				// 15 percent and stays Normal at 16.
				var device = new DirigeraSensor(host.hub, "sensor", "sensor", kind);
				var sensor = host.pair<CPLLCSDKPairedBinarySensor>(device);
				Assert.Equal(before, sensor.State);
				device.handleState(JObject.Parse(attributes));
				host.dirigera.update(device);
				Assert.Equal(after, sensor.State);
			}
		}

		[Fact]
		public void EnvironmentSensorTakesItsReadings()
		{
			using (var host = new Host())
			{
				var sensor = new DirigeraSensor(host.hub, "air", "air", DirigeraSensorKind.environment);
				// The sensor is read directly without pairing. Humidity 40.6 rounds to 41 and
				// PM2.5 12.4 to 12, both as long. The temperature keeps its fraction.
				sensor.handleState(JObject.Parse("{'currentTemperature':21.5,'currentRH':40.6,'currentPM25':12.4,'currentCO2':612}"));
				Assert.Equal((true, 21.5, true, 41L, true, 12L, true, 612L), (sensor.hasTemperature, sensor.temperature, sensor.hasHumidity, sensor.humidity, sensor.airQuality.hasPm2p5, sensor.airQuality.pm2p5, sensor.airQuality.hasCarbonDioxide, sensor.airQuality.carbonDioxide));
			}
		}

		[Fact]
		public void RemotePressSignalsThePairedButtonAfterAPause()
		{
			using (var host = new Host())
			{
				var device = new DirigeraButton(host.hub, "remote", DirigeraButton.single);
				var button = host.pair<CPLLCSDKPairedButton>(device);
				// The press does not signal at once: Signals is still 0 right after raisePressed,
				// and reaches 1 within waitFor's limit of 2.
				device.raisePressed();
				Assert.Equal(0, button.Signals);
				Assert.True(Host.waitFor(() => button.Signals == 1, 2));
			}
		}
	}
}
