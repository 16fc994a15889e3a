using System;
using System.IO;
using System.Threading;

namespace SOLNOTEC.Support
{
	/// <summary>
	/// A flag that is set while the file prefix + name exists, checked about once a second.
	/// </summary>
	public class SOLNOTECFileFlag : IDisposable
	{
		public Action<bool> onChanged;

		public Action<string, Exception> onException;

		private const int cCheckMs = 1000;

		private readonly string _path;

		private readonly object _lock = new object();

		private Timer _timer;

		private volatile bool _isSet;

		private volatile bool _disposed;

		public SOLNOTECFileFlag(string prefix, string name)
		{
			_path = (prefix ?? string.Empty) + (name ?? string.Empty);
		}

		public bool isSet
		{
			get
			{
				return _isSet;
			}
		}

		public void Start()
		{
			// Checks at once, so a flag file that already exists is reported straight away.
			check();

			lock (_lock)
			{
				if (_disposed || _timer != null) return;

				_timer = new Timer(_ => check(), null, cCheckMs, cCheckMs);
			}
		}

		public void Dispose()
		{
			lock (_lock)
			{
				_disposed = true;

				_timer?.Dispose();
			}
		}

		private void check()
		{
			bool now;

			lock (_lock)
			{
				if (_disposed) return;

				now = File.Exists(_path);

				if (now == _isSet) return;

				_isSet = now;
			}

			try
			{
				onChanged?.Invoke(now);
			}
			catch (Exception e)
			{
				onException?.Invoke("SOLNOTECFileFlag " + _path, e);
			}
		}
	}
}
