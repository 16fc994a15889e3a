/*
 * Presents a hub outlet as a relay in which on maps to the closed state and off to opened. State
 * reports and commands both go through the private handleState(bool), which keeps isOn and state
 * in step. setClose and setOpen update local state before the hub confirms, then enqueue only the
 * on flag with zero transition. A later state report overwrites the local state.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.Dirigera.Platform;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    public class DirigeraOutlet : SOLNOTECRelayDevice, IDirigeraDevice
    {
        private DirigeraHub _Hub;

        private string _BaseName = string.Empty;

        private bool _isPresent = true;

        private bool _isReachable = true;

        internal DirigeraOutlet(DirigeraHub hub, string id) : base()
        {
            _Hub = hub;

            ID = id;

            Address = hub.Address;

            Manufacturer = Constants.strManufacturer;

            Model = Constants.strModelOutlet;

            // No transition time applies, which is why commands are enqueued with 0.
            hasTransition = false;

            // Starts as open, which is off, until the first state report arrives.
            state = SOLNOTECMoveState.opened;

            isAvailable = true;

            isInitialized = true;
        }

        public DirigeraHub Hub => _Hub;

        public string DeviceId => ID;

        public string BaseName => _BaseName;

        internal void setBaseName(string name)
        {
            _BaseName = name;
        }

        public bool isPresent
        {
            get => _isPresent;
            set => _isPresent = value;
        }

        public bool isReachable
        {
            get => _isReachable;
            set => _isReachable = value;
        }

        public override string ToString()
        {
            return $"OutletR {ID} {Name} " +
                $"{(isAvailable ? string.Empty : Constants.strUnavailable)}" +
                $"{(isOn ? Constants.strOn : Constants.strOff)}";
        }

        internal void handleState(JObject attributes)
        {
            onConsole?.Invoke($"Handle Outlet State: {ID}");

            // Null attributes or a missing on value leave the outlet state unchanged.
            bool? isOutletOn = attributes?.Value<bool?>(Constants.tokenIsOn);

            if (isOutletOn.HasValue) handleState(isOutletOn.Value);
        }

        /// <summary>
        /// Maps on to closed and off to opened, so relay consumers see the outlet as a closed or
        /// open contact.
        /// </summary>
        private void handleState(bool isOutletOn)
        {
            isOn = isOutletOn;

            state = isOutletOn
                ? SOLNOTECMoveState.closed
                : SOLNOTECMoveState.opened;
        }

        /// <summary>
        /// Local state changes to on immediately, without waiting for the hub.
        /// </summary>
        public override void setClose()
        {
            onConsole?.Invoke($"Set Close: {ID}");

            handleState(true);

            var attributes = new JObject();

            attributes.Add(Constants.tokenIsOn, true);

            Hub.enqueue(ID, attributes, 0);
        }

        public override void setOpen()
        {
            onConsole?.Invoke($"Set Open: {ID}");

            handleState(false);

            var attributes = new JObject();

            attributes.Add(Constants.tokenIsOn, false);

            Hub.enqueue(ID, attributes, 0);
        }
    }
}
