using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SOLNOTEC.Support
{
	/// <summary>
	/// A bounded producer/consumer queue: one background thread hands each item, in order, to
	/// onDequeued.
	/// </summary>
	public class PCQueue<T> : IDisposable
	{
		public Action<T> onDequeued;

		public Action<string> onConsole;

		public Action<string, Exception> onException;

		private readonly string _name;

		private readonly BlockingCollection<T> _items;

		private readonly CancellationTokenSource _stop = new CancellationTokenSource();

		private volatile bool _disposed;

		public PCQueue(string name, ThreadPriority priority, int capacity)
		{
			_name = name;

			_items = new BlockingCollection<T>(new ConcurrentQueue<T>(), capacity);

			new Thread(work) { IsBackground = true, Name = name, Priority = priority }.Start();
		}

		/// <summary>
		/// False when capacity items are already waiting, or after Dispose.
		/// </summary>
		public bool TryEnqueue(T item)
		{
			if (_disposed) return false;

			return _items.TryAdd(item);
		}

		/// <summary>
		/// Stop the worker; items still waiting are dropped.
		/// </summary>
		public void Dispose()
		{
			if (_disposed) return;

			_disposed = true;

			_stop.Cancel();
		}

		private void work()
		{
			try
			{
				foreach (var item in _items.GetConsumingEnumerable(_stop.Token))
				{
					if (_disposed) return;

					try
					{
						onDequeued?.Invoke(item);
					}
					catch (Exception e)
					{
						onException?.Invoke(_name, e);
					}
				}
			}
			catch (OperationCanceledException)
			{
				onConsole?.Invoke(_name + " stopped");
			}
		}
	}
}
