namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// A device whose modes are offered as a list of buttons.
	/// </summary>
	public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
	{
		public SOLNOTECCoverCat coverType { get; set; }
	}
}
