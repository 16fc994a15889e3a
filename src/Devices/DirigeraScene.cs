/*
 * Presents a hub scene as a button whose press enqueues only the scene ID on the hub, with no
 * attributes or transition time. The Scene and Kind text is supplied after construction through
 * the internal setters. DeviceId returns an empty string, unlike the device wrappers, which return
 * their own ID.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.Dirigera.Platform;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    public class DirigeraScene : SOLNOTECButtonDevice, IDirigeraDevice
    {
        private DirigeraHub _Hub;

        private string _Scene = string.Empty;

        private string _Kind = string.Empty;

        private bool _isPresent = true;

        private bool _isReachable = true;

        internal DirigeraScene(DirigeraHub hub,
            string id) : base()
        {
            _Hub = hub;

            ID = id;

            Address = hub.Address;

            Manufacturer = Constants.strManufacturer;

            Model = Constants.strModelScene;

            isAvailable = true;

            isInitialized = true;
        }

        public DirigeraHub Hub => _Hub;

        /// <summary>
        /// Empty until setScene is called.
        /// </summary>
        public string Scene => _Scene;

        internal void setScene(string scene)
        {
            _Scene = scene;
        }

        public string Kind => _Kind;

        internal void setKind(string kind)
        {
            _Kind = kind;
        }

        /// <summary>
        /// Always empty for a scene, whereas lights, outlets and sensors return their own
        /// identifier.
        /// </summary>
        public string DeviceId => string.Empty;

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
            return $"Scene {ID} {Name} " +
                $"{Kind} " +
                $"{(isAvailable ? string.Empty : Constants.strSceneUnavailable)}";
        }

        public override void setPress()
        {
            onConsole?.Invoke($"Set Press {Name}... function not implemented");

            // Only the ID is passed; the overload takes no attributes or transition time.
            _Hub.enqueue(ID);
        }
    }
}
