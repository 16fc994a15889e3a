// A stand-in for an IKEA Dirigera hub, which is a device: it serves only GET /v1/hub and the
// mDNS advertisement, for checkLogin and discovery. It knows nothing of the driver's hidden
// strings.
using Makaretu.Dns;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;

namespace Stubs
{
	/// <summary>
	/// Answers GET /v1/hub on http://127.0.0.1:port/ for the bearer token it was started with,
	/// and advertises _ihsp._tcp over mDNS with the hub id as instance name.
	/// </summary>
	public class DirigeraHubStandIn : IDisposable
	{
		private readonly int _port;

		private readonly string _token;

		private readonly string _hubId;

		private readonly string _name;

		private HttpListener _listener;

		private MulticastService _mdns;

		private ServiceDiscovery _discovery;

		public DirigeraHubStandIn(int port, string token, string hubId, string name)
		{
			_port = port;

			_token = token;

			_hubId = hubId;

			_name = name;
		}

		public void Start()
		{
			_listener = new HttpListener();

			_listener.Prefixes.Add($"http://127.0.0.1:{_port}/");

			_listener.Start();

			new Thread(serve) { IsBackground = true, Name = "DirigeraHubStandIn" }.Start();

			// Makaretu's own interface choice leaves out loopback while another interface is up.
			_mdns = new MulticastService(nics => nics.Concat(NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback && n.OperationalStatus == OperationalStatus.Up)).GroupBy(n => n.Id).Select(g => g.First()).ToList());

			_discovery = new ServiceDiscovery(_mdns);

			_discovery.Advertise(new ServiceProfile(_hubId, "_ihsp._tcp", (ushort)_port, new[] { IPAddress.Loopback }));

			_mdns.Start();
		}

		public void Dispose()
		{
			_discovery?.Dispose();

			_mdns?.Stop();

			_listener?.Close();
		}

		private void serve()
		{
			var listener = _listener;

			while (listener.IsListening)
			{
				HttpListenerContext context;

				try
				{
					context = listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}

				answer(context);
			}
		}

		private void answer(HttpListenerContext context)
		{
			var response = context.Response;

			try
			{
				if (context.Request.HttpMethod != "GET" || context.Request.Url.AbsolutePath != "/v1/hub")
				{
					response.StatusCode = 404;
				}
				else if (context.Request.Headers["Authorization"] != "Bearer " + _token)
				{
					response.StatusCode = 401;
				}
				else
				{
					var hub = new JObject { ["id"] = _hubId, ["attributes"] = new JObject { ["customName"] = _name } };

					var body = Encoding.UTF8.GetBytes(hub.ToString(Formatting.None));

					response.StatusCode = 200;

					response.ContentType = "application/json";

					response.ContentLength64 = body.Length;

					response.OutputStream.Write(body, 0, body.Length);
				}
			}
			finally
			{
				response.Close();
			}
		}
	}
}
