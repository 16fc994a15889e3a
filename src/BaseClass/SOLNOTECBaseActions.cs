using System;

namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// What a platform's device source reports to its owner: traces, errors, devices added and
	/// updated, and the begin and end of a pass.
	/// </summary>
	public abstract class SOLNOTECBaseActions : IDisposable
	{
		public Action<string> onConsole;

		public Action<string, Exception> onException;

		public Action<string> onError;

		public Action onInvalidIP;

		public Action onInvalidToken;

		public Action<SOLNOTECBaseDevice> onAdd;

		public Action<SOLNOTECBaseDevice> onUpdate;

		public Action onBegin;

		public Action onEnd;

		public bool isLinked { get; protected set; }

		public bool isOnline { get; protected set; }

		public abstract void Dispose();
	}
}
