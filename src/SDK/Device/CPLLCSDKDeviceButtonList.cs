using System;

using SOLNOTEC.SDK.Extension;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Wraps a device whose modes are offered as a list of buttons; the kind of list comes from
    /// newList.
    /// </summary>
    public abstract class CPLLCSDKDeviceButtonList
    {
        protected readonly SOLNOTECListButtonsDevice device;

        protected readonly ICPLLCOwner deviceSDK;

        protected readonly CPLLCSDKExtensionUIButtonList _list;

        protected CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            this.deviceSDK = owner;
            this.device = device;
            _list = newList(item, number);
        }

        protected SOLNOTECListButtonsDevice coverDevice => device;

        protected Action<string> onConsole => deviceSDK.onConsole;

        protected abstract CPLLCSDKExtensionUIButtonList newList(string item, int number);
    }
}
