using System.Collections.Generic;

using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
	/// <summary>
	/// A list of at most number buttons, labelled as they are first used, shown for a device of
	/// the owner.
	/// </summary>
	public class CPLLCSDKExtensionUIButtonList
	{
		protected readonly List<string> buttons = new List<string>();

		protected readonly int number;

		public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, SOLNOTECCoverCat coverType, int firstId, string item, int number)
		{
			this.number = number;
		}
	}

	/// <summary>
	/// A button list in which one button, the mode, is selected at a time.
	/// </summary>
	public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
	{
		public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, SOLNOTECCoverCat coverType, int firstId, string item, int number)
			: base(owner, coverType, firstId, item, number)
		{
		}

		public string Current { get; private set; }

		/// <summary>
		/// Selects the mode, adding it to the list while there is room; a new mode that does not
		/// fit leaves the selection as it was.
		/// </summary>
		public void setMode(string mode)
		{
			if (!buttons.Contains(mode))
			{
				if (buttons.Count >= number) return;

				buttons.Add(mode);
			}

			Current = mode;
		}
	}
}
