using Makaretu.Dns;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace SOLNOTEC.Support
{
	/// <summary>
	/// Browses for mDNS service instances in the ".local" domain, with Makaretu.Dns.Multicast.
	/// </summary>
	public class SOLNOTECMdns : IDisposable
	{
		public Action<string> onConsole;

		public Action<string, Exception> onException;

		/// <summary>
		/// Makaretu hands the filter its own choice of interfaces, which leaves out loopback while
		/// any other interface is up; loopback interfaces that are up are added back.
		/// </summary>
		private static IEnumerable<NetworkInterface> withLoopback(IEnumerable<NetworkInterface> interfaces)
		{
			return interfaces.Concat(NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback && n.OperationalStatus == OperationalStatus.Up)).GroupBy(n => n.Id).Select(g => g.First()).ToList();
		}

		/// <summary>
		/// Ask for instances of service (e.g. "_ihsp._tcp") and list those that answer within the
		/// given seconds.
		/// </summary>
		public List<SOLNOTECMdnsService> Browse(string service, int seconds)
		{
			onConsole?.Invoke($"SOLNOTECMdns.Browse({service}, {seconds})");

			var ptr = (service + ".local").ToLowerInvariant();

			var instances = new HashSet<string>();

			var srv = new Dictionary<string, SRVRecord>();

			var addresses = new Dictionary<string, string>();

			var sync = new object();

			try
			{
				using (var mdns = new MulticastService(withLoopback))
				{
					mdns.AnswerReceived += (sender, e) =>
					{
						lock (sync)
						{
							foreach (var record in e.Message.Answers.Concat(e.Message.AdditionalRecords))
							{
								var name = key(record.Name);

								if (record is PTRRecord p && name == ptr) instances.Add(key(p.DomainName));

								else if (record is SRVRecord s) srv[name] = s;

								else if (record is ARecord a && a.Address.AddressFamily == AddressFamily.InterNetwork) addresses[name] = a.Address.ToString();
							}
						}
					};

					mdns.Start();

					mdns.SendQuery(ptr, type: DnsType.PTR);

					Thread.Sleep(TimeSpan.FromSeconds(Math.Max(0, seconds)));

					mdns.Stop();
				}

				var found = new List<SOLNOTECMdnsService>();

				lock (sync)
				{
					foreach (var instance in instances)
					{
						if (!srv.TryGetValue(instance, out var s)) continue;

						var host = key(s.Target);

						found.Add(new SOLNOTECMdnsService
						{
							Host = host,
							Address = addresses.TryGetValue(host, out var address) ? address : string.Empty,
							Port = s.Port
						});
					}
				}

				onConsole?.Invoke($"SOLNOTECMdns.Browse({service}) found {found.Count}");

				return found;
			}
			catch (Exception e)
			{
				onException?.Invoke("SOLNOTECMdns.Browse", e);

				return new List<SOLNOTECMdnsService>();
			}
		}

		public void Dispose()
		{
		}

		private static string key(DomainName name)
		{
			return (name?.ToString() ?? string.Empty).TrimEnd('.').ToLowerInvariant();
		}
	}
}
