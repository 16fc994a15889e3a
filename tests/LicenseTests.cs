/*
 * Exercises two license helpers that keep static or timed state: a debug switch that keeps
 * checking for a per-assembly flag file, and a firmware version reader that asks the console for
 * its version text, parses a major and minor number and limits how often it asks again. The
 * version test rewrites the reader's private static fields by reflection so each case starts
 * unread, and it swaps the console hook; both are put back in finally so later tests see a fresh
 * reader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Crestron.SimplSharp;
using SOLNOTEC.License;
using Xunit;

namespace SOLNOTEC.Tests
{
	public class LicenseTests
	{
		[Fact]
		public void DebugSwitchFollowsFlagFileUnlessStartedOn()
		{
			var assembly = typeof(LicenseTests).Assembly;

			var flag = Constants.strFlagFilePrefix + assembly.GetName().Name;

			// The test requires that the shared flag file is absent before it starts, and fails
			// early with that message otherwise.
			Assert.False(File.Exists(Constants.strFlagFilePrefix + Constants.strFullFlagFileName), "the shared flag file is set");

			var changes = new List<bool>();

			using (var off = new SOLNOTECDebugSwitch(assembly, "off", false) { onChanged = on => { lock (changes) changes.Add(on); } })
			using (var on = new SOLNOTECDebugSwitch(assembly, "on", true))
			{
				// The flag file exists before Start, and isOn is asserted right after Start, so
				// the switch started off must read the file during Start itself.
				File.WriteAllText(flag, string.Empty);

				try
				{
					off.Start();

					on.Start();

					Assert.True(off.isOn);
				}
				finally
				{
					File.Delete(flag);
				}

				Assert.True(SpinWait.SpinUntil(() => !off.isOn, 3000));

				// Both check about once a second: by now the one started on has seen the file go too.
				Thread.Sleep(1100);

				Assert.True(on.isOn);

				// onChanged saw each transition of the switch started off once, on and then off;
				// the switch started on has no handler.
				Assert.Equal(new[] { true, false }, changes);
			}
		}

		[Fact]
		public void HomeVersionParsesCachesAndLimitsPolling()
		{
			var calls = 0;

			var answer = string.Empty;

			var type = typeof(SOLNOTECHomeVersion);

			// set writes a private static field of SOLNOTECHomeVersion by name; reset clears the
			// cached version, the attempt count and the poll instant and sets the console's next
			// answer.
			void set(string name, object value) => type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);

			void reset(string console)
			{
				set("_Version", string.Empty);

				set("_pollingAttempts", 0);

				set("_pollingInstant", 0);

				set("_majorVersion", 0);

				set("_minorVersion", 0);

				answer = console;

				calls = 0;
			}

			var previous = CrestronConsole.onControlSystemCommand;

			CrestronConsole.onControlSystemCommand = command => { Interlocked.Increment(ref calls); return command == Constants.strFirmwareCommand ? answer : null; };

			try
			{
				reset("MC4 Cntrl Eng [v2.8 (Oct 1 2024), #00000000]");

				Assert.Equal("2.8", SOLNOTECHomeVersion.version());

				Assert.True(SOLNOTECHomeVersion.atLeast(1, 9));

				Assert.True(SOLNOTECHomeVersion.atLeast(2, 8));

				Assert.False(SOLNOTECHomeVersion.atLeast(2, 9));

				Assert.False(SOLNOTECHomeVersion.atLeast(3, 0));

				// One console call served version and all four atLeast checks, so the parsed
				// version is cached.
				Assert.Equal(1, calls);

				reset("MC4 Cntrl Eng [v2.8005.00033.1-rc2 (Oct 1 2024)]");

				Assert.Equal("2.8005.00033.1-rc2", SOLNOTECHomeVersion.version());

				// The minor part is the second dotted number, 8005 here, and the suffix after it
				// stays in the version string.
				Assert.True(SOLNOTECHomeVersion.atLeast(2, 8005));

				reset("MC4 Cntrl Eng v2.8");

				// Text without brackets yields no version; atLeast then returns its third
				// argument's answer, false by default, and the reader has asked the console
				// cMaximumPollingAttempts times.
				Assert.Equal(string.Empty, SOLNOTECHomeVersion.version());

				Assert.False(SOLNOTECHomeVersion.atLeast(1, 0));

				Assert.True(SOLNOTECHomeVersion.atLeast(1, 0, true));

				Assert.Equal(Constants.cMaximumPollingAttempts, calls);

				SOLNOTECHomeVersion.version();

				// With attempts used up, no further console call happens until cPollingTimeout
				// milliseconds after _pollingInstant; backdating it by one more than that allows
				// exactly one more call.
				Assert.Equal(Constants.cMaximumPollingAttempts, calls);

				set("_pollingInstant", Environment.TickCount - Constants.cPollingTimeout - 1);

				SOLNOTECHomeVersion.version();

				Assert.Equal(Constants.cMaximumPollingAttempts + 1, calls);
			}
			finally
			{
				CrestronConsole.onControlSystemCommand = previous;

				reset(string.Empty);
			}
		}
	}
}
