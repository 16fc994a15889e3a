using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
	/// <summary>
	/// A blocking http client for one linked address and base path. Every request sets Outcome,
	/// Status and NoAnswerReason instead of throwing. A uri starting with '/' is a path under the
	/// linked path; any other uri only names the request and it goes to the linked path itself.
	/// </summary>
	public class SOLNOTECHttp : IDisposable
	{
		public Action<string> onConsole;

		public Action<string, Exception> onException;

		private readonly HttpClient _client;

		private string _address = string.Empty;

		private string _path = string.Empty;

		private int _timeoutSeconds = 5;

		public SOLNOTECHttp(bool followRedirects, bool acceptAnyCertificate)
		{
			var handler = new SocketsHttpHandler { AllowAutoRedirect = followRedirects };

			// The hub has a self-signed certificate.
			if (acceptAnyCertificate) handler.SslOptions.RemoteCertificateValidationCallback = (sender, certificate, chain, errors) => true;

			// Each request has its own timeout.
			_client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
		}

		public HttpOutcome Outcome { get; private set; } = HttpOutcome.NoAnswer;

		public int Status { get; private set; }

		public string NoAnswerReason { get; private set; } = string.Empty;

		/// <summary>
		/// Remember the base address (e.g. "http://127.0.0.1:8443"), the default timeout and the
		/// base path (e.g. "/v1").
		/// </summary>
		public void Link(string address, int timeoutSeconds, string path)
		{
			_address = (address ?? string.Empty).TrimEnd('/');

			_timeoutSeconds = timeoutSeconds;

			_path = path ?? string.Empty;
		}

		public void AddBearerAuthentication(string token)
		{
			_client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token ?? string.Empty);
		}

		public string getString(string uri, int timeoutSeconds)
		{
			return send(HttpMethod.Get, uri, null, null, timeoutSeconds);
		}

		public void patchJSON(string uri, object command, int timeoutSeconds)
		{
			var json = command is JToken token ? token.ToString(Formatting.None) : JsonConvert.SerializeObject(command);

			send(HttpMethod.Patch, uri, new StringContent(json, Encoding.UTF8, "application/json"), null, timeoutSeconds);
		}

		public void postNoResponse(string uri, int timeoutSeconds)
		{
			send(HttpMethod.Post, uri, null, null, timeoutSeconds);
		}

		public string postString(string uri, string body, string accept, string contentType)
		{
			var content = contentType is null ? new StringContent(body ?? string.Empty) : new StringContent(body ?? string.Empty, Encoding.UTF8, contentType);

			return send(HttpMethod.Post, uri, content, accept, _timeoutSeconds);
		}

		/// <summary>
		/// Pairs k1, v1, k2, v2, ... become "k1=v1&amp;k2=v2", each part escaped.
		/// </summary>
		public static string form(string[] pairs)
		{
			var parts = new StringBuilder();

			for (int i = 0; i < pairs.Length; i += 2)
			{
				if (parts.Length > 0) parts.Append('&');

				parts.Append(Uri.EscapeDataString(pairs[i] ?? string.Empty)).Append('=').Append(Uri.EscapeDataString((i + 1 < pairs.Length ? pairs[i + 1] : null) ?? string.Empty));
			}

			return parts.ToString();
		}

		public void Dispose()
		{
			_client.Dispose();
		}

		/// <summary>
		/// Send one request; the body text of any answer, or null when there was none.
		/// </summary>
		private string send(HttpMethod method, string uri, HttpContent content, string accept, int timeoutSeconds)
		{
			Outcome = HttpOutcome.NoAnswer;

			Status = 0;

			NoAnswerReason = string.Empty;

			try
			{
				var target = _address + ((uri ?? string.Empty).StartsWith("/") ? _path + uri : _path);

				// On Linux a rooted path counts as an absolute file uri, so the scheme is checked too.
				if (!Uri.TryCreate(target, UriKind.Absolute, out var url) || (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps))
				{
					NoAnswerReason = "not a url: " + target;

					onConsole?.Invoke($"SOLNOTECHttp {method} {uri}: {NoAnswerReason}");

					return null;
				}

				using (var request = new HttpRequestMessage(method, url) { Content = content })
				using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds > 0 ? timeoutSeconds : _timeoutSeconds)))
				{
					if (accept != null) request.Headers.Accept.ParseAdd(accept);

					using (var response = _client.Send(request, timeout.Token))
					using (var reader = new StreamReader(response.Content.ReadAsStream(timeout.Token)))
					{
						var text = reader.ReadToEnd();

						Status = (int)response.StatusCode;

						Outcome = response.IsSuccessStatusCode ? HttpOutcome.Ok : (Status == 401 || Status == 403) ? HttpOutcome.Refused : HttpOutcome.Failed;

						if (Outcome != HttpOutcome.Ok) onConsole?.Invoke($"SOLNOTECHttp {method} {uri}: {Status}");

						return text;
					}
				}
			}
			catch (Exception e)
			{
				Outcome = HttpOutcome.NoAnswer;

				Status = 0;

				NoAnswerReason = e.Message;

				onConsole?.Invoke($"SOLNOTECHttp {method} {uri}: no answer, {NoAnswerReason}");

				return null;
			}
		}
	}
}
