using System;

namespace SOLNOTEC.Support
{
	/// <summary>
	/// Hands log messages to displayMessage while it is started.
	/// </summary>
	public class SOLNOTECLogger
	{
		public Action<string> displayMessage;

		private volatile bool _started;

		public void Start()
		{
			_started = true;
		}

		public void Stop()
		{
			_started = false;
		}

		public void Log(string message)
		{
			if (_started) displayMessage?.Invoke(message);
		}
	}
}
