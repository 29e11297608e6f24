using System.Collections.Concurrent;
using System.Management;

namespace PrilaTec
{
    /// <summary>
    /// USB device connection EventType (Part of USB device connection event information).
    /// </summary>
    enum EventType : int
    {
        /// <summary>
        /// A new USB device has been inserted.
        /// </summary>
        Insertion = 0,

        /// <summary>
        /// An existing USB device has been removed.
        /// </summary>
        Removal
    }

    /// <summary>
    /// Lifecycle of one device serial number: new, then waiting for flash after download mode, then
    /// done after the flash script runs.
    /// </summary>
    enum DEVICE_STATUS : int
    {
        DEVICE_NEW = 0,
        DEVICE_WAIT_FLASH,
        DEVICE_FLASH_DONE,
    }

    /// <summary>
    /// Device information
    /// </summary>
    struct DeviceProperties
    {
        /// <summary>
        /// Hardware ID
        /// </summary>
        public string HardwareID;

        /// <summary>
        /// Device Friendly Name. In the format of "Name1 (Name2, comX)", for eg: USB Serial Port (COM52).
        /// </summary>
        public string FriendlyName;

        /// <summary>
        /// Device description
        /// </summary>
        public string DeviceDescription;

        /// <summary>
        /// Device type
        /// </summary>
        public string DeviceType;

        /// <summary>
        /// Device class
        /// </summary>
        public string DeviceClass;

        /// <summary>
        /// Device location
        /// </summary>
        public string DeviceLocation;

        /// <summary>
        /// Device instance ID
        /// </summary>
        public string DeviceInstanceID;

        /// <summary>
        /// COM Port associated with the device. In the format of "COMx".
        /// </summary>
        public string COMPort;
    }

    /// <summary>
    /// Stages of USB enumeration tracked per device instance ID.
    /// </summary>
    enum USB_ENUM_STAGE : int
    {
        STAGE_0 = 0,
        STAGE_1,
        STAGE_2
    }

    struct USB_ENUM_INFO
    {
        public USB_ENUM_STAGE UsbEnumStage;
        public string DeviceInstanceID;
    }

    /// <summary>
    /// Port state; a port left busy after a timeout stays so until the next wait resets it to idle.
    /// </summary>
    enum PORT_STATUS : int
    {
        PORT_UNKNOWN = 0,
        PORT_IDLE,
        PORT_BUSY
    }
}
