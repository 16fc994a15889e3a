/*
 * Wraps one hub sensor whose kind is fixed at construction. The kind selects the model name, the
 * on/off texts and which report fields handleState reads. Motion, contact, leak and battery
 * reports go through the private handleState(bool), which sets isOn and maps true to closed.
 * Environment reports fill in temperature, humidity, PM2.5, CO2 and the VOC index for each field
 * present. Battery level and VOC index start at -1, meaning not yet reported, and ToString leaves
 * them out while they stay negative.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.Dirigera.Platform;
using Newtonsoft.Json.Linq;
using System;

namespace SOLNOTEC.Devices
{
    public class DirigeraSensor : SOLNOTECSensorDevice, IDirigeraDevice
    {
        /// <summary>
        /// Battery percent at or below which the battery sensor reads on (low): 15 counts as low,
        /// 16 as normal.
        /// </summary>
        public const int cBatteryLow = 15;

        private DirigeraHub _Hub;

        private DirigeraSensorKind _Kind;

        /// <summary>
        /// Identifier of the physical device, kept apart from ID, which identifies this sensor.
        /// </summary>
        private string _DeviceId;

        private int _Battery = -1;

        private long _VocIndex = -1;

        private string _TextOn;

        private string _TextOff;

        private bool _isPresent = true;

        private bool _isReachable = true;

        /// <summary>
        /// Motion and environment kinds leave TextOn and TextOff null; the other three get their
        /// own wording.
        /// </summary>
        internal DirigeraSensor(
            DirigeraHub hub,
            string id,
            string deviceId,
            DirigeraSensorKind kind) : base()
        {
            Kind = kind;

            _Hub = hub;

            ID = id;

            DeviceId = deviceId;

            Address = hub.Address;

            Manufacturer = Constants.strManufacturer;

            // Marked read-only because a sensor only reports and accepts no commands.
            isReadOnly = true;

            isCelsius = true;

            hasTransition = false;

            state = SOLNOTECMoveState.opened;

            isAvailable = true;

            isInitialized = true;

            switch (kind)
            {
                case DirigeraSensorKind.motion:
                    Model = Constants.strModelMotion;

                    break;

                case DirigeraSensorKind.contact:
                    Model = Constants.strModelContact;

                    TextOn = Constants.strOpen;

                    TextOff = Constants.strClosed;

                    break;

                case DirigeraSensorKind.leak:
                    Model = Constants.strModelLeak;

                    TextOn = Constants.strMoisture;

                    TextOff = Constants.strDry;

                    break;

                case DirigeraSensorKind.battery:
                    Model = Constants.strModelBattery;

                    TextOn = Constants.strLow;

                    TextOff = Constants.strNormal;

                    break;

                case DirigeraSensorKind.environment:
                    Model = Constants.strModelEnvironmental;

                    break;
            }
        }

        public DirigeraHub Hub => _Hub;

        public DirigeraSensorKind Kind
        {
            get => _Kind;
            private set => _Kind = value;
        }

        public string DeviceId {
            get => _DeviceId;
            private set => _DeviceId = value;
        }

        public int BatteryLevel => _Battery;

        private void setBattery(int level)
        {
            _Battery = level;
        }

        public long VocIndex => _VocIndex;

        private void setVOC(long index)
        {
            _VocIndex = index;
        }

        public string TextOn {
            get => _TextOn;
            private set => _TextOn = value; }

        public string TextOff {
            get => _TextOff;
            private set => _TextOff = value;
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
            return $"Sensor {ID} {Name} {Kind} {(isAvailable ? string.Empty : Constants.strUnavailable)}" +
                    $" {(isOn ? Constants.strOn : Constants.strOff)}" +
                (hasTemperature ? $" T:{temperature}" : string.Empty) +
                (hasHumidity ? $" H:{humidity}" : string.Empty) +
                (airQuality.hasPm2p5 ? $" PM2.5:{airQuality.pm2p5}" : string.Empty) +
                (VocIndex >= 0 ? $" VOC:{VocIndex}" : string.Empty) +
                (airQuality.hasCarbonDioxide ? $" CO2:{airQuality.carbonDioxide}" : string.Empty) +
                (BatteryLevel >= 0 ? $" B:{BatteryLevel}" : string.Empty);
        }

        internal void handleState(JObject attributes)
        {
            onConsole?.Invoke($"Handle Sensor State: {ID}");

            if (attributes is null) return;

            try
            {
                // Each kind reads only its own field; other fields in the report are ignored.
                switch(Kind)
                {
                    case DirigeraSensorKind.motion:
                        bool? isMotionDetected = attributes.Value<bool?>(Constants.tokenIsDetected);

                        if (isMotionDetected is bool d) handleState(d);

                        break;

                    case DirigeraSensorKind.contact:
                        bool? isContactOpen = attributes.Value<bool?>(Constants.tokenIsOpen);

                        if (isContactOpen is bool o) handleState(o);

                        break;

                    case DirigeraSensorKind.leak:
                        bool? isLeakDetected = attributes.Value<bool?>(Constants.tokenIsWater);

                        if (isLeakDetected is bool w) handleState(w);

                        break;

                    case DirigeraSensorKind.battery:
                        var battery = attributes.Value<double?>(Constants.tokenBattery);

                        if (battery != null)
                        {
                            // The percentage is rounded before the threshold check, e.g. 14.6
                            // becomes 15 and reads low.
                            setBattery((int)Math.Round((double)battery));

                            handleState(BatteryLevel <= cBatteryLow);
                        }

                        break;

                    case DirigeraSensorKind.environment:
                        var c = attributes.Value<double?>(Constants.tokenCurrentTemperature);
                        var h = attributes.Value<double?>(Constants.tokenCurrentRH);
                        var pm25 = attributes.Value<double?>(Constants.tokenCurrentPM25);
                        var voc = attributes.Value<double?>(Constants.tokenVocIndex);
                        var co2 = attributes.Value<double?>(Constants.tokenCurrentCO2);
                        if (c != null)
                        {
                            hasTemperature = true;
                            // Temperature is kept unrounded; humidity, PM2.5 and CO2 are rounded
                            // to whole numbers.
                            temperature = (double)c;
                        }

                        if (h != null)
                        {
                            hasHumidity = true;
                            humidity = (long)Math.Round((double)h);
                        }

                        if (pm25 != null)
                        {
                            airQuality.hasPm2p5 = true;
                            airQuality.pm2p5 = (long)Math.Round((double)pm25);
                        }

                        if (co2 != null)
                        {
                            airQuality.hasCarbonDioxide = true;
                            airQuality.carbonDioxide = (long)Math.Round((double)co2);
                        }

                        // The VOC index is stored on the sensor itself rather than in airQuality,
                        // and is shown once it is non-negative.
                        if (voc != null) setVOC((long)Math.Round((double)voc));

                        break;
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke($"Handle Sensor State: {ID}", ex);

                return; // ignore this response
            }
        }

        /// <summary>
        /// True maps to closed and false to opened, the same mapping the outlet uses.
        /// </summary>
        private void handleState(bool state)
        {
            isOn = state;

            this.state = state
                ? SOLNOTECMoveState.closed
                : SOLNOTECMoveState.opened;
        }
    }
}
