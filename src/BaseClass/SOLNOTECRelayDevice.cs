namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// A relay: closed or opened.
	/// </summary>
	public class SOLNOTECRelayDevice : SOLNOTECBaseDevice
	{
		public virtual void setClose() { }

		public virtual void setOpen() { }
	}
}
