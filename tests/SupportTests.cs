/*
 * Exercises the support classes against in-process servers on loopback ports: the bounded queue's
 * ordering, capacity and disposal, the polling timer, the http client's outcome, path and form
 * handling, the WebSocket wrapper's silence timeout and a mode interlock. serve binds an
 * HttpListener to a free port and hands each request to the test's handler on a background task;
 * disposing the returned listener stops it and ends that loop.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
	public class SupportTests
	{
		/// <summary>
		/// An http server on 127.0.0.1 whose handler runs for each request.
		/// </summary>
		private static HttpListener serve(out int port, Action<HttpListenerContext> answer)
		{
			port = DiscoveryTests.freePort();

			var listener = new HttpListener();

			listener.Prefixes.Add($"http://127.0.0.1:{port}/");

			listener.Start();

			Task.Run(async () =>
			{
				while (listener.IsListening)
				{
					try
					{
						// A handler exception, or GetContextAsync failing when the listener stops,
						// is caught here; the loop then ends once IsListening is false.
						answer(await listener.GetContextAsync());
					}
					catch (Exception)
					{
					}
				}
			});

			return listener;
		}

		[Fact]
		public void QueueKeepsOrderPastAnExceptionAndRefusesAfterDispose()
		{
			var got = new List<int>();

			var failures = 0;

			using (var queue = new PCQueue<int>("q", ThreadPriority.Normal, 10))
			{
				// Item 2 throws; the queue reports it once through onException and still delivers
				// 3 and 4 in order.
				queue.onDequeued = i => { if (i == 2) throw new InvalidOperationException(); lock (got) got.Add(i); };

				queue.onException = (m, e) => Interlocked.Increment(ref failures);

				for (int i = 1; i <= 4; i++) Assert.True(queue.TryEnqueue(i));

				Assert.True(SpinWait.SpinUntil(() => { lock (got) return got.Count == 3; }, 2000));

				Assert.Equal(new[] { 1, 3, 4 }, got);

				Assert.Equal(1, failures);

				// Dispose is called inside the using block so TryEnqueue can be checked
				// afterwards; it returns false.
				queue.Dispose();

				Assert.False(queue.TryEnqueue(5));
			}
		}

		[Fact]
		public void QueueRefusesWhenFullAndDropsWaitingOnDispose()
		{
			var taken = new List<int>();

			using (var busy = new ManualResetEventSlim())
			using (var gate = new ManualResetEventSlim())
			{
				// Capacity is 2 and the handler blocks on gate while holding item 1; busy confirms
				// 1 has left the queue, so 2 and 3 fill it and 4 is refused. Disposing while the
				// handler is blocked drops 2 and 3, so after gate opens only 1 was handled.
				var queue = new PCQueue<int>("q", ThreadPriority.Normal, 2) { onDequeued = i => { lock (taken) taken.Add(i); busy.Set(); gate.Wait(2000); } };

				Assert.True(queue.TryEnqueue(1));

				Assert.True(busy.Wait(2000));

				Assert.True(queue.TryEnqueue(2));

				Assert.True(queue.TryEnqueue(3));

				Assert.False(queue.TryEnqueue(4));

				queue.Dispose();

				gate.Set();

				Thread.Sleep(300);

				Assert.Equal(new[] { 1 }, taken);
			}
		}

		[Fact]
		public void PollingWaitsAtLeastTheMinimumAndPollsNow()
		{
			var runs = 0;

			using (var polling = new SOLNOTECPolling { onTimedout = () => Interlocked.Increment(ref runs) })
			{
				// Start(0) still waits before the first run: none after half a second, between one
				// and three after two and a half seconds.
				polling.Start(0);

				Thread.Sleep(500);

				Assert.Equal(0, runs);

				Thread.Sleep(2000);

				Assert.InRange(runs, 1, 3);

				polling.Start(60);

				var before = runs;

				// After Start(60), PollNow makes one run within a second rather than after the
				// interval.
				polling.PollNow();

				Assert.True(SpinWait.SpinUntil(() => runs == before + 1, 1000));
			}
		}

		[Theory]
		[InlineData(200, HttpOutcome.Ok)]
		[InlineData(401, HttpOutcome.Refused)]
		[InlineData(403, HttpOutcome.Refused)]
		[InlineData(500, HttpOutcome.Failed)]
		public void HttpOutcomeFollowsStatus(int status, HttpOutcome outcome)
		{
			// The handler takes the status from the last URL segment, so "/401" answers 401 with
			// "body"; getString returns the body for every status shown, while Outcome maps 200 to
			// Ok, 401 and 403 to Refused and 500 to Failed.
			using (var server = serve(out var port, c => { c.Response.StatusCode = int.Parse(c.Request.Url.Segments[^1]); c.Response.Close(Encoding.UTF8.GetBytes("body"), false); }))
			using (var http = new SOLNOTECHttp(false, false))
			{
				http.Link($"http://127.0.0.1:{port}", 2, "/v1");

				Assert.Equal("body", http.getString("/" + status, 0));

				Assert.Equal(outcome, http.Outcome);

				Assert.Equal(status, http.Status);
			}
		}

		[Fact]
		public void HttpUriUnderLinkedPathOnlyWithSlash()
		{
			var paths = new List<string>();

			using (var server = serve(out var port, c => { lock (paths) paths.Add(c.Request.Url.AbsolutePath); c.Response.Close(); }))
			using (var http = new SOLNOTECHttp(false, false))
			{
				http.Link($"http://127.0.0.1:{port}/", 2, "/v1/hub");

				http.getString("/devices", 0);

				http.getString("checkLogin", 0);

				// A path starting with a slash goes under the linked path, without a doubled slash
				// from the base's trailing one; "checkLogin" without a slash resolves to the
				// linked path itself.
				Assert.Equal(new[] { "/v1/hub/devices", "/v1/hub" }, paths);
			}
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void HttpNoAnswerResetsOutcome(bool nothingListens)
		{
			using (var server = serve(out var port, c => c.Response.Close()))
			using (var http = new SOLNOTECHttp(false, false))
			{
				http.Link($"http://127.0.0.1:{port}", 2, "/v1");

				http.getString("/", 0);

				Assert.Equal(HttpOutcome.Ok, http.Outcome);

				// Relinking to a port nothing listens on, or to an address that is not a url,
				// makes the next request return null, set NoAnswer, reset Status to 0 and give a
				// reason, despite the earlier success.
				http.Link(nothingListens ? $"http://127.0.0.1:{DiscoveryTests.freePort()}" : "/not a url", 2, "/v1");

				Assert.Null(http.getString("/", 0));

				Assert.Equal(HttpOutcome.NoAnswer, http.Outcome);

				Assert.Equal(0, http.Status);

				Assert.NotEmpty(http.NoAnswerReason);
			}
		}

		[Fact]
		public void HttpFormEscapesPairs()
		{
			// form takes alternating keys and values and percent-escapes each; a null value and a
			// trailing key with no value both give an empty value.
			Assert.Equal("a%20b=x%26y&k=&odd=", SOLNOTECHttp.form(new[] { "a b", "x&y", "k", null, "odd" }));
		}

		[Fact]
		public void WebSocketReceivesThenClosesWhenSilent()
		{
			var messages = new List<string>();

			using (var closed = new ManualResetEventSlim())
			using (var server = serve(out var port, c =>
			{
				var socket = c.AcceptWebSocketAsync(null).GetAwaiter().GetResult().WebSocket;

				socket.SendAsync(Encoding.UTF8.GetBytes("hello"), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();

				// The server sends one message and then waits up to five seconds for a reply, so a
				// close within three seconds comes from the client's one-second silence limit.
				socket.ReceiveAsync(new byte[16], new CancellationTokenSource(5000).Token).ContinueWith(_ => socket.Dispose());
			}))
			using (var ws = new CPLLCWS { SilentSeconds = 1, onMessageReceived = m => { lock (messages) messages.Add(m); }, onClosed = closed.Set })
			{
				Assert.True(ws.Link($"ws://127.0.0.1:{port}/"));

				ws.Open();

				Assert.True(ws.Connected);

				Assert.True(closed.Wait(3000));

				Assert.Equal(new[] { "hello" }, messages);

				Assert.False(ws.Connected);
			}
		}

		[Fact]
		public void InterlockSelectsModesUpToItsNumber()
		{
			using (var platform = new SOLNOTEC.SDK.Dirigera.Platform.Platform(new DriverControllerCreationArgs(), new DriverImplementationResources()))
			{
				// With number 2, modes a and b are taken; a third name c leaves Current at b,
				// while choosing a known mode again switches back to it.
				var interlock = new CPLLCSDKDeviceListInterlock(platform, new SOLNOTECListButtonsDevice { Name = "x" }, "Mode", 2);

				interlock.setMode("a");

				interlock.setMode("b");

				Assert.Equal("b", interlock.Current);

				interlock.setMode("c");

				Assert.Equal("b", interlock.Current);

				interlock.setMode("a");

				Assert.Equal("a", interlock.Current);
			}
		}
	}
}
