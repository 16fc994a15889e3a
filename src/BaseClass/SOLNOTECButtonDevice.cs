namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// A button the host can press.
	/// </summary>
	public class SOLNOTECButtonDevice : SOLNOTECBaseDevice
	{
		public virtual void setPress() { }
	}
}
