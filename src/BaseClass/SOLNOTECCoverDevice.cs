namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// A cover such as a shade: position in 0..1, where 1 is open.
	/// </summary>
	public class SOLNOTECCoverDevice : SOLNOTECBaseDevice
	{
		public SOLNOTECCoverCat Category { get; set; }

		public bool hasPosition { get; set; }

		public bool hasStop { get; set; }

		public double position { get; set; }

		public virtual void setOpen() { }

		public virtual void setClose() { }

		public virtual void setPosition(double value) { }

		public virtual void setStop() { }
	}

	public enum SOLNOTECCoverCat
	{
		shade
	}
}
