using System;
using System.Threading;

namespace SOLNOTEC.Support
{
	/// <summary>
	/// Runs onTimedout every period on one background thread, so runs never overlap. The first
	/// run comes one period after Start; PollNow runs it at once.
	/// </summary>
	public class SOLNOTECPolling : IDisposable
	{
		public Action onTimedout;

		public Action<string> onConsole;

		public Action<string, Exception> onException;

		/// <summary>
		/// The shortest period, in seconds.
		/// </summary>
		public int minimum = 1;

		public bool lowPriority = true;

		private readonly object _lock = new object();

		private readonly AutoResetEvent _wake = new AutoResetEvent(false);

		private Thread _worker;

		private int _periodMs = Timeout.Infinite;

		private bool _pollNow;

		private bool _disposed;

		public void Start(int seconds)
		{
			lock (_lock)
			{
				if (_disposed) return;

				_periodMs = Math.Max(seconds, minimum) * 1000;

				wake();
			}
		}

		public void PollNow()
		{
			lock (_lock)
			{
				if (_disposed) return;

				_pollNow = true;

				wake();
			}
		}

		public void Stop()
		{
			lock (_lock)
			{
				if (_disposed) return;

				_periodMs = Timeout.Infinite;

				_pollNow = false;

				wake();
			}
		}

		public void Dispose()
		{
			lock (_lock)
			{
				if (_disposed) return;

				_disposed = true;

				_wake.Set();

				// Without a worker nobody else would release the handle.
				if (_worker is null) _wake.Dispose();
			}
		}

		/// <summary>
		/// Called under _lock: start the worker if needed and make it wait again.
		/// </summary>
		private void wake()
		{
			if (_worker is null)
			{
				_worker = new Thread(work)
				{
					IsBackground = true,
					Name = "SOLNOTECPolling",
					Priority = lowPriority ? ThreadPriority.BelowNormal : ThreadPriority.Normal
				};

				_worker.Start();
			}

			_wake.Set();
		}

		private void work()
		{
			try
			{
				while (true)
				{
					int period;

					lock (_lock)
					{
						if (_disposed) return;

						period = _periodMs;
					}

					bool woken = _wake.WaitOne(period);

					bool run;

					lock (_lock)
					{
						if (_disposed) return;

						// Woken by Start or Stop the period starts again; by PollNow it runs now.
						run = woken ? _pollNow : _periodMs != Timeout.Infinite;

						_pollNow = false;
					}

					if (!run) continue;

					try
					{
						onTimedout?.Invoke();
					}
					catch (Exception e)
					{
						onException?.Invoke("SOLNOTECPolling", e);
					}
				}
			}
			finally
			{
				_wake.Dispose();
			}
		}
	}
}
