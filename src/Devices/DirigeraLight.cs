using SOLNOTEC.BaseClass;
using SOLNOTEC.Dirigera.Platform;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.Devices
{
    public class DirigeraLight : SOLNOTECLightDevice, IDirigeraDevice
    {
        private DirigeraHub _Hub;

        /// <summary>
        /// Payload of colour or temperature attributes held while the light is off at zero
        /// intensity. A later hold replaces it. It is cleared when an on state is reported, and
        /// consumed by setOn or setI.
        /// </summary>
        private JObject _PendingOff;

        private string _BaseName = string.Empty;

        private bool _isPresent = true;

        private bool _isReachable = true;

        /// <summary>
        /// Last non-zero brightness as a fraction up to 1, starting at full. It is restored on
        /// turn-on and converted to the light-level percent in setOnStateAttributes.
        /// </summary>
        private double _BrightnessBeforeOff = 1.0;

        internal DirigeraLight(DirigeraHub hub, string id) : base()
        {
            _Hub = hub;

            ID = id;

            Address = hub.Address;

            Manufacturer = Constants.strManufacturer;

            Model = Constants.strModelLight;

            // Fallback range, kept unless setAttributes finds positive bounds in the device
            // description.
            cct = new SOLNOTECRange { min = 2202, max = 4000 };

            T = 2700;

            Mode = SOLNOTECLightMode.cct;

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

        public bool isReachable {
            get => _isReachable;
            set => _isReachable = value;
        }

        public override string ToString()
        {
            // Prints the remembered brightness rather than I, so the level is still visible while
            // the light is off.
            return $"{ID} {Name}{(isAvailable ? string.Empty : Constants.strUnavailable)}"
                + $" {(isOn ? Constants.strOn : Constants.strOff)}"
                + $" I:{_BrightnessBeforeOff:0.0##},{Mode}@{H:0.0##}/{S:0.0##}/{T}";
        }

        internal void setAttributes(JObject light)
        {
            onConsole?.Invoke($"Parsing Light Attrs: {ID}");

            try
            {
                // Reads the capability name list nested under the capabilities object. A missing
                // node, or one of the wrong JSON type, yields null instead of throwing.
                List<string> colorFeatures = ((light?[Constants.tokenCapabilities] as JObject)?[Constants.tokenCanReceive] as JArray)
                    ?.Select(feature => (string)feature).ToList();

                JObject colorTemperature = light?[Constants.tokenColorTemperatureRange] as JObject;

                // Without a capability list the method returns before touching the flags, so
                // isDimmable, isCCT, isColor and cct keep their previous values.
                if (colorFeatures is null) return;

                isDimmable = colorFeatures.Contains(Constants.tokenLightLevel);
                isCCT = colorFeatures.Contains(Constants.tokenColorTemperature);
                isColor = colorFeatures.Contains(Constants.tokenColorHue)
                    && colorFeatures.Contains(Constants.tokenColorSaturation);

                int minimum = colorTemperature?.Value<int?>(Constants.tokenMinimum) ?? 0;

                int maximum = colorTemperature?.Value<int?>(Constants.tokenMaximum) ?? 0;

                // The range is replaced only when both bounds are positive, and bounds given in
                // reverse order are tolerated: minimum 4000 and maximum 2202 give 2202..4000.
                if (isCCT && minimum > 0 && maximum > 0) cct = new SOLNOTECRange { min = Math.Min(minimum, maximum),
                                                                               max = Math.Max(minimum, maximum) };
                return;
            }
            catch (Exception ex)
            {
                onException?.Invoke($"Parsing Light Attrs: {ID}", ex);
            }
        }

        /// <summary>
        /// Merges a partial state report; any field that is absent leaves the matching property as
        /// it was.
        /// </summary>
        internal void handleState(JObject attributes)
        {
            onConsole?.Invoke($"Handle Light State: {ID}");

            if (attributes is null) return;

            try
            {
                // A reported on state discards the held payload, since a later setOn should then
                // not resend old colours.
                if (attributes.Value<bool?>(Constants.tokenIsOn) is bool on)
                {
                    isOn = on;

                    if (isOn) _PendingOff = null;
                }

                // The light level is a percent turned into a fraction clamped to 0.01..1, so 45
                // gives 0.45 and 250 gives 1. Zero or absent keeps the remembered brightness.
                if (attributes.Value<double?>(Constants.tokenLightLevel) is double lightLevel
                    && lightLevel > 0)
                {
                    _BrightnessBeforeOff = Math.Max(0.01, Math.Min(1, lightLevel / 100.0));
                }

                var hue = attributes.Value<double?>(Constants.tokenColorHue);

                var saturation = attributes.Value<double?>(Constants.tokenColorSaturation);

                var ct = attributes.Value<int?>(Constants.tokenColorTemperature);

                var colorMode = attributes.Value<string>(Constants.tokenColorMode);

                // Starts from the current mode, so a report with no colour fields leaves Mode
                // unchanged.
                SOLNOTECLightMode mode = Mode;

                if (isColor)
                {
                    if (saturation is double s) S = Math.Max(0,Math.Min(1, s));

                    // Hue arrives in degrees and is stored as a fraction, e.g. 180 gives 0.5.
                    if (hue is double h) H = Math.Max(0, Math.Min(1, h / 360.0));

                    if (saturation != null || hue != null) mode = SOLNOTECLightMode.hsv;
                }

                // A positive temperature in the same report outranks hue and saturation. An
                // explicit colour mode below then overrides both choices.
                if (isCCT && ct.GetValueOrDefault() > 0)
                {
                    T = (int)ct;

                    mode = SOLNOTECLightMode.cct;
                }

                if (colorMode == Constants.strColorModeHS && isColor) mode = SOLNOTECLightMode.hsv;

                if (colorMode == Constants.strColorModeCT && isCCT) mode = SOLNOTECLightMode.cct;

                // Ensures a light without colour capability never ends up in hsv mode.
                if (!isColor && mode == SOLNOTECLightMode.hsv)  mode = SOLNOTECLightMode.cct;

                Mode = mode;

                I = isOn ? _BrightnessBeforeOff : 0;
            }
            catch (Exception ex)
            {
                onException?.Invoke($"Handle Light State: {ID}", ex);

                return; // ignore this response
            }
        }

        public override void setOn()
        {
            onConsole?.Invoke($"Set On: {ID}");

            // If a colour change is being held, sending it now also carries the on flag and the
            // level, so no bare on message is needed.
            if (_PendingOff != null)
            {
                flushPendingState();

                return;
            }

            isOn = true;

            I = _BrightnessBeforeOff;

            JObject attributesToSend = new JObject();

            attributesToSend.Add(Constants.tokenIsOn, true);

            sendAttributes(attributesToSend);
        }

        public override void setOff()
        {
            onConsole?.Invoke($"Set Off: {ID}");

            isOn = false;

            I = 0;

            JObject attributesToSend = new JObject();

            attributesToSend.Add(Constants.tokenIsOn, false);

            sendAttributes(attributesToSend);
        }

        public void setToggle()
        {
            onConsole?.Invoke($"Set Toggled: {ID}");

            if (isOn) setOff();
            else setOn();
        }

        public override void setI()
        {
            onConsole?.Invoke($"Set Intensity: {ID} to {I}");

            // Zero or negative intensity is treated as a request to switch off.
            if (I <= 0)
            {
                setOff();

                return;
            }

            // Stores the requested level, capped at 1, before either branch builds a payload from
            // it.
            _BrightnessBeforeOff = Math.Min(1, I);

            if (_PendingOff != null)
            {
                flushPendingState();
                return;
            }

            // Sends the level if dimmable, plus the on flag if the light is currently off.
            sendAttributes(setOnStateAttributes(new JObject()));
        }

        public override void setH()
        {
            onConsole?.Invoke($"Set Hue: {ID}");

            QueueHSV();
        }

        public override void setS()
        {
            onConsole?.Invoke($"Set Saturation: {ID}");

            QueueHSV();
        }

        public override void setHSV()
        {
            onConsole?.Invoke($"Set HSV: {ID}");

            QueueHSV();
        }

        public override void setT()
        {
            onConsole?.Invoke($"Set CT: {ID}");

            QueueCT();
        }

        public override void setTV()
        {
            onConsole?.Invoke($"Set CTV: {ID}");

            QueueCT();
        }

        public override void setRGB()
        {
            onConsole?.Invoke($"Set RGB: {ID} R:{R},G:{G},B:{B}");

            double savedIntensity = I;

            RGBtoHSV(this);

            I = savedIntensity;

            QueueHSV();
        }

        private void QueueHSV()
        {
            onConsole?.Invoke($"Set HSV: {ID} H:{H} S:{S} I:{I}");

            // A light without colour capability ignores the request completely, not even changing
            // Mode.
            if (!isColor) return;

            Mode = SOLNOTECLightMode.hsv;

            var attributesToSend = new JObject();

            // Hue goes out in degrees at one decimal, e.g. H 0.25 gives 90.0; saturation stays a
            // fraction rounded to three places.
            attributesToSend.Add(Constants.tokenColorHue, Math.Round(Math.Max(0, Math.Min(1, H)) * 360, 1));

            attributesToSend.Add(Constants.tokenColorSaturation, Math.Round(Math.Max(0, Math.Min(1, S)), 3));

            flushPendingState(attributesToSend);
        }

        private void QueueCT()
        {
            onConsole?.Invoke($"Set CT: {ID} T:{T} I:{I}");

            if (!isCCT) return;

            Mode = SOLNOTECLightMode.cct;

            var attributesToSend = new JObject();

            // T is clamped into the device range, e.g. 5000 with range 2202..4000 sends 4000.
            attributesToSend.Add(Constants.tokenColorTemperature, (int)Math.Max(cct.min, Math.Min(cct.max, T)));

            flushPendingState(attributesToSend);
        }

        private void flushPendingState(JObject payload)
        {
            onConsole?.Invoke($"Flush Pending State: {ID} I:{I} {(isOn ? Constants.strOn : Constants.strOff)}");

            if (I <= 0 && !isOn)
            {
                _PendingOff = payload;
                return;
            }

            if (I > 0) _BrightnessBeforeOff = Math.Min(1, I);

            _PendingOff = null;

            sendAttributes(setOnStateAttributes(payload));
        }

        /// <summary>
        /// Used by setOn and setI. The held payload is cleared before sending, so it goes out at
        /// most once.
        /// </summary>
        private void flushPendingState()
        {
            onConsole?.Invoke($"Flush Pending State (on): {ID}");

            JObject payload = _PendingOff;

            _PendingOff = null;

            if (payload is null) return;

            sendAttributes(setOnStateAttributes(payload));
        }

        private JObject setOnStateAttributes(JObject payload)
        {
            if (isDimmable)
            {
                payload[Constants.tokenLightLevel] =
                    (int)Math.Max(1.0,
                        Math.Min(100.0, Math.Round(_BrightnessBeforeOff * 100.0)));
            }

            if (!isOn) payload[Constants.tokenIsOn] = true;

            isOn = true;

            I = _BrightnessBeforeOff;

            return payload;
        }

        private void sendAttributes(JObject attributes)
        {
            if (!attributes.HasValues) return; // don't send an empty message

            // Queued with the device transition time TT; an empty payload never reaches this line.
            Hub.enqueue(ID, attributes, TT);
        }
    }
}
