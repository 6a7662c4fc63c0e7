using System;

namespace CoreLib
{
    /// <summary>
    /// Represents a network discovery protocol.
    /// </summary>
    public class BitmapStack
    {
        #region Private Fields

        private string _name;
        private string _description;
        /// <summary>
        /// Every protocol starts enabled, so a new scanner scans with all four methods until one is
        /// turned off.
        /// </summary>
        private bool _hideDevice = true;
        private Action<BitmapStack> _hideDeviceChanged;

        #endregion

        #region Construction

        public BitmapStack(string name, string description)
        {
            Name = name;
            Description = description;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the display name of the protocol.
        /// </summary>
        public string Name
        {
            get => _name;
            private set => _name = value;
        }

        /// <summary>
        /// Gets the description of the protocol.
        /// </summary>
        public string Description
        {
            get => _description;
            private set => _description = value;
        }

        /// <summary>
        /// Gets or sets whether the protocol is used when scanning for devices.
        /// </summary>
        public bool HideDevice
        {
            get => _hideDevice;
            set
            {
                // The handler fires only on a real change, so setting the current value again
                // raises no notification.
                if (_hideDevice != value)
                {
                    _hideDevice = value;
                    _hideDeviceChanged?.Invoke(this);
                }
            }
        }

        #endregion

        #region Public Events

        /// <summary>
        /// Raised after HideDevice has changed, with this instance as the argument.
        /// </summary>
        public event Action<BitmapStack> JoinBookmark
        {
            add => _hideDeviceChanged += value;
            remove => _hideDeviceChanged -= value;
        }

        #endregion
    }
}
