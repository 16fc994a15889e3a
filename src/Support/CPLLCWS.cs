using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SOLNOTEC.Support
{
	/// <summary>
	/// A web socket client: Open connects and then raises onMessageReceived for each whole text
	/// message from a background task; onClosed is raised once when an open connection ends.
	/// </summary>
	public class CPLLCWS : IDisposable
	{
		public Action<string> onConsole;

		public Action<string, Exception> onException;

		public Action onOpened;

		public Action onClosed;

		public Action<string> onMessageReceived;

		/// <summary>
		/// Connect through an own handler that accepts any certificate (the hub's is self-signed).
		/// </summary>
		public bool UseOwnClient;

		/// <summary>
		/// When above zero, the socket is closed after this many seconds without a message.
		/// </summary>
		public int SilentSeconds;

		private const int cOpenSeconds = 5;

		private const int cCloseSeconds = 2;

		private readonly object _lock = new object();

		private readonly Dictionary<string, string> _headers = new Dictionary<string, string>();

		private Uri _url;

		private ClientWebSocket _socket;

		private CancellationTokenSource _cancel;

		private HttpMessageInvoker _invoker;

		// True from onOpened until onClosed for the current socket.
		private bool _open;

		private bool _disposed;

		public bool Connected
		{
			get
			{
				return _socket?.State == WebSocketState.Open;
			}
		}

		/// <summary>
		/// Remember the url; true for an absolute ws:// or wss:// url.
		/// </summary>
		public bool Link(string url)
		{
			if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "ws" && uri.Scheme != "wss"))
			{
				onConsole?.Invoke("CPLLCWS.Link: not a web socket url: " + url);

				return false;
			}

			_url = uri;

			return true;
		}

		public void SetRequestHeader(string name, string value)
		{
			lock (_lock) _headers[name] = value;
		}

		/// <summary>
		/// Connect, blocking for at most a few seconds, then start receiving.
		/// </summary>
		public void Open()
		{
			ClientWebSocket socket;

			CancellationTokenSource cancel;

			HttpMessageInvoker invoker = null;

			lock (_lock)
			{
				if (_disposed || _url is null || Connected) return;

				drop();

				socket = new ClientWebSocket();

				foreach (var header in _headers) socket.Options.SetRequestHeader(header.Key, header.Value);

				cancel = new CancellationTokenSource();

				if (UseOwnClient)
				{
					var handler = new SocketsHttpHandler();

					handler.SslOptions.RemoteCertificateValidationCallback = (sender, certificate, chain, errors) => true;

					_invoker = invoker = new HttpMessageInvoker(handler);
				}

				_socket = socket;

				_cancel = cancel;
			}

			onConsole?.Invoke("CPLLCWS.Open " + _url);

			try
			{
				using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel.Token))
				{
					timeout.CancelAfter(TimeSpan.FromSeconds(cOpenSeconds));

					var connecting = invoker is null ? socket.ConnectAsync(_url, timeout.Token) : socket.ConnectAsync(_url, invoker, timeout.Token);

					connecting.GetAwaiter().GetResult();
				}
			}
			catch (Exception e)
			{
				// Dispose or Close during the connect cancels it; that is no error.
				if (!cancel.IsCancellationRequested) onException?.Invoke("CPLLCWS.Open " + _url, e);

				return;
			}

			lock (_lock)
			{
				if (_disposed || _socket != socket) return;

				_open = true;
			}

			onOpened?.Invoke();

			Task.Run(() => receive(socket, cancel));
		}

		/// <summary>
		/// Close the connection: with wait, through the close handshake; else abort at once.
		/// </summary>
		public void Close(bool wait)
		{
			ClientWebSocket socket;

			lock (_lock) socket = _socket;

			if (socket is null) return;

			onConsole?.Invoke("CPLLCWS.Close " + _url);

			if (wait && socket.State == WebSocketState.Open)
			{
				try
				{
					using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(cCloseSeconds)))
					{
						socket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, timeout.Token).GetAwaiter().GetResult();
					}
				}
				catch (Exception e)
				{
					onConsole?.Invoke("CPLLCWS.Close: " + e.Message);
				}
			}

			lock (_lock)
			{
				if (_socket == socket) _cancel?.Cancel();
			}

			socket.Abort();

			ended(socket);
		}

		/// <summary>
		/// Close at once; nothing is raised after this.
		/// </summary>
		public void Dispose()
		{
			lock (_lock)
			{
				if (_disposed) return;

				_disposed = true;

				drop();
			}
		}

		/// <summary>
		/// Called under _lock: abort and forget the current socket.
		/// </summary>
		private void drop()
		{
			_cancel?.Cancel();

			_socket?.Abort();

			_socket?.Dispose();

			_invoker?.Dispose();

			_socket = null;

			_cancel = null;

			_invoker = null;

			_open = false;
		}

		private async Task receive(ClientWebSocket socket, CancellationTokenSource cancel)
		{
			var buffer = new byte[8192];

			var message = new MemoryStream();

			try
			{
				using (var silence = CancellationTokenSource.CreateLinkedTokenSource(cancel.Token))
				{
					while (socket.State == WebSocketState.Open)
					{
						if (SilentSeconds > 0) silence.CancelAfter(TimeSpan.FromSeconds(SilentSeconds));

						WebSocketReceiveResult result;

						try
						{
							result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), silence.Token);
						}
						catch (OperationCanceledException) when (silence.IsCancellationRequested && !cancel.IsCancellationRequested)
						{
							onConsole?.Invoke($"CPLLCWS: no message for {SilentSeconds} s, closing " + _url);

							break;
						}

						if (result.MessageType == WebSocketMessageType.Close)
						{
							// The server closes: answer its close frame.
							if (socket.State == WebSocketState.CloseReceived) await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, cancel.Token);

							break;
						}

						message.Write(buffer, 0, result.Count);

						if (!result.EndOfMessage) continue;

						if (result.MessageType == WebSocketMessageType.Text)
						{
							var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);

							try
							{
								onMessageReceived?.Invoke(text);
							}
							catch (Exception e)
							{
								onException?.Invoke("CPLLCWS.onMessageReceived", e);
							}
						}

						message.SetLength(0);
					}
				}
			}
			catch (Exception e)
			{
				// Close and Dispose cancel the receive; only other endings are reported.
				if (!cancel.IsCancellationRequested) onException?.Invoke("CPLLCWS.receive " + _url, e);
			}

			socket.Abort();

			ended(socket);
		}

		/// <summary>
		/// Raise onClosed once for a socket that was open, unless disposed.
		/// </summary>
		private void ended(ClientWebSocket socket)
		{
			lock (_lock)
			{
				if (_disposed || _socket != socket || !_open) return;

				_open = false;
			}

			onConsole?.Invoke("CPLLCWS closed " + _url);

			onClosed?.Invoke();
		}
	}
}
