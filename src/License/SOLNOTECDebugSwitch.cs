/*
 * Decides whether debug output is on, based on a startup flag, two file flags and an optional
 * alsoOn check. One file flag is named after the assembly and the other is a shared full-debug
 * flag; alsoOn is polled with period 30. Any of these sources being set turns debugging on, and
 * isOnChanged recomputes that result under a lock. On a change it prints to the console, starts
 * the logger when turning on, and raises onChanged outside the lock. alsoOn must be assigned
 * before Start, because a null alsoOn there skips the polling timer. The logger is stopped only by
 * Dispose.
 */
using SOLNOTEC.Support;
using Crestron.SimplSharp;
using System;
using System.Reflection;

namespace SOLNOTEC.License
{
	public class SOLNOTECDebugSwitch : IDisposable
	{
		public Action<bool> onChanged;

		public Action<string, Exception> onException;

		public Action<string> onConsole;

		/// <summary>
		/// Checked only if set before Start.
		/// </summary>
		public Func<bool> alsoOn;

		private bool _isOn;

		private Assembly _assembly;

		private string _module;

		private bool _atStart;

		private SOLNOTECLogger _Logger = new SOLNOTECLogger();

		private string _driverVersion = Constants.strNoVersion;

		private SOLNOTECFileFlag _debug;

		private SOLNOTECFileFlag _fullDebug;

		private SOLNOTECPolling _alsoOnTimer;

		/// <summary>
		/// Last result of alsoOn; only a change in it triggers a recompute.
		/// </summary>
		private bool _alsoOnStatus;

		/// <summary>
		/// Set first in Dispose, so timer and flag callbacks that arrive late return early.
		/// </summary>
		private bool _isDisposing;

		private object _Lock = new object();

		public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
		{
			_assembly = assembly;

			_module = module;

			_atStart = atStart;

			// With atStart true, debugging stays on for the object's whole life, because _atStart
			// is part of every recompute.
			isOn = atStart;

			if (isOn) startLogger();
		}

		public SOLNOTECLogger Logger
		{
			get
			{
				return _Logger;
			}
			private set
			{
				_Logger = value;
			}
		}

		public bool isOn
		{
			get
			{
				return _isOn;
			}
			private set
			{
				_isOn = value;
			}
		}

		public string driverVersion
		{
			get
			{
				return _driverVersion;
			}
			private set
			{
				_driverVersion = value;
			}
		}

		public void Dispose()
		{
			onConsole?.Invoke("Dispose");

			_isDisposing = true;

			_alsoOnTimer?.Dispose();

			_debug?.Dispose();

			_fullDebug?.Dispose();

			Logger?.Stop();
		}

		public void Start()
		{
			var driver = _assembly.GetName().Name;

			driverVersion = SOLNOTECLicenseFiles.driverVersion(_assembly);

			// An empty version string is replaced by the placeholder before it is printed.
			if (driverVersion == string.Empty) driverVersion = Constants.strNoVersion;


			onConsole?.Invoke($"Start Flag Files for {driver}");

            // Force an initial print

            if (_atStart)
			{
				CrestronConsole.PrintLine($"{_module}: v{driverVersion} will load the Basic Debugger. WAIT for driver to complete loading...");
			}

			_debug = new SOLNOTECFileFlag(Constants.strFlagFilePrefix, driver);

			_fullDebug = new SOLNOTECFileFlag(Constants.strFlagFilePrefix, Constants.strFullFlagFileName);

			foreach (SOLNOTECFileFlag flag in new SOLNOTECFileFlag[] { _debug, _fullDebug })
			{
				// Both flags report through the isOnChanged(bool) overload, which ignores the flag
				// value and recomputes from all sources.
				flag.onException = debugException;

				flag.onChanged = isOnChanged;

				flag.Start();
			}

			if (alsoOn is null) return;

			_alsoOnTimer = new SOLNOTECPolling();

			_alsoOnTimer.lowPriority = false;

			_alsoOnTimer.onException = debugException;

			_alsoOnTimer.onTimedout = alsoOnChanged;

			// After starting the timer, an immediate check keeps the first alsoOn result from
			// waiting a full period.
			_alsoOnTimer.Start(30);

			alsoOnChanged();
		}

		private void alsoOnChanged()
		{
			if (_isDisposing) return;

            bool result = false;

            try
            {
                // A null alsoOn, or one that throws, counts as false.
                result = alsoOn?.Invoke() ?? false;
            }
            catch (Exception ex)
            {
                onException?.Invoke("AlsoOn Exception", ex);
            }

            // The debug state is recomputed only when the alsoOn result changes.
            if (result == _alsoOnStatus) return;

            _alsoOnStatus = result;

            isOnChanged();
        }

        public void Log(string message)
        {
            Logger.Log(message);
        }

        private void isOnChanged()
        {
            onConsole?.Invoke("isOnChanged");

            if (_isDisposing) return;

            bool isNowOn;

            lock (_Lock)
            {
                isNowOn = _atStart ||
                        (_alsoOnStatus || _debug?.isSet == true || _fullDebug?.isSet == true);

                // When the result is unchanged, nothing is printed and no event is raised.
                if (isNowOn == isOn) return;

                // Force a print

                CrestronConsole.PrintLine($"{_module}: v{driverVersion} Basic Debugger: {(isNowOn ? "On" : "Off")}");

                isOn = isNowOn;

                if (isNowOn) startLogger();
            }

            // Raised outside the lock, so handlers can call back into this object without
            // deadlock.
            onChanged?.Invoke(isNowOn);
        }

        private void startLogger()
        {
            Logger.Start();

            // Installs the console printer only if no display handler was already assigned, so a
            // caller's handler is kept.
            if (Logger.displayMessage is null) Logger.displayMessage = showLogMessage;
        }

        private void debugException(string m, Exception e)
        {
            onException?.Invoke(m, e);
        }

        private void isOnChanged(bool isSet)
        {
            isOnChanged();
        }

        private void showLogMessage(string message)
        {
            CrestronConsole.PrintLine($"{_module}: {message}");
        }
    }
}
