using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using SOLNOTEC.Devices;
using SOLNOTEC.Support;
using Stubs;
using Xunit;

namespace SOLNOTEC.Tests
{
	/// <summary>
	/// Tests that browse or advertise over mDNS: they run alone, as Makaretu drops an identical
	/// query within about a second and a busy thread pool lets a short browse window pass.
	/// </summary>
	[CollectionDefinition("mDNS", DisableParallelization = true)]
	public class MdnsCollection
	{
	}

	/// <summary>
	/// checkLogin and mDNS discovery against the hub stand-in.
	/// </summary>
	[Collection("mDNS")]
	public class DiscoveryTests
	{
		internal static int freePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);

			listener.Start();

			var port = ((IPEndPoint)listener.LocalEndpoint).Port;

			listener.Stop();

			return port;
		}

		[Fact]
		public void CheckLoginTellsTokenRefusalAndNoAnswer()
		{
			var port = freePort();

			using (var hub = new DirigeraHubStandIn(port, "tok", "hub-abc", "Test hub"))
			using (var dirigera = new SOLNOTECDirigera())
			{
				hub.Start();

				Assert.True(dirigera.checkLogin("127.0.0.1", port, "tok"));

				Assert.False(dirigera.checkLogin("127.0.0.1", port, "other"));

				Assert.Null(dirigera.checkLogin("127.0.0.1", freePort(), "tok"));
			}
		}

		[Fact]
		public void BrowseFindsHubAndLinkDiscardsTheSilentBrowsedHub()
		{
			var port = freePort();

			var errors = new List<string>();

			var trace = new List<string>();

			using (var hub = new DirigeraHubStandIn(port, "tok", "hub-abc", "Test hub"))
			using (var dirigera = new SOLNOTECDirigera { onError = m => { lock (errors) errors.Add(m); }, onConsole = m => { lock (trace) trace.Add(m); }, discoverySeconds = 1 })
			{
				hub.Start();

				Assert.Contains(new SOLNOTECMdns().Browse("_ihsp._tcp", 2), s => s.Address == "127.0.0.1" && s.Port == port);

				// Browse waited 2 s after its query, so the next one is not a duplicate.
				dirigera.Link(new string[0]);

				Assert.Contains(trace, m => m.StartsWith("SOLNOTECDirigera.find(") && m.EndsWith(", 127.0.0.1, " + port + ")"));

				Assert.Contains($"SOLNOTECDirigera.find(127.0.0.1:{port}) discarded hub not validated", trace);

				Assert.DoesNotContain(dirigera.Hubs, h => h.Port == port);

				Assert.DoesNotContain("127.0.0.1:" + port, dirigera.Silent);

				Assert.Equal(new[] { "No Dirigera hub found by console name or mDNS discovery." }, errors);
			}
		}
	}
}
