/*
 * Specializes a button-list device so that its UI list is an interlock list, then exposes that
 * list's current value and passes mode changes on to it.
 */
using Crestron.SimplSharp;

using SOLNOTEC.SDK.Extension;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
            : base(owner, device, item, number)
        {
        }

        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format("device {0} new list {1} number {2}", device.Name, item, number));
            return new CPLLCSDKExtensionUIListInterlock(deviceSDK, coverDevice.coverType, 100, item, number);
        }
        /// <summary>
        /// Yields an empty string when _list is null, is not an interlock list, or has a null
        /// Current.
        /// </summary>
        public string Current { get { return (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty; } }

        /// <summary>
        /// Logs the request, then does nothing further unless _list is an interlock list.
        /// </summary>
        public void setMode(string mode)
        {
            onConsole?.Invoke("CPLLCSDKDeviceListInterlock" + device.Name + " set mode " + mode);

            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
