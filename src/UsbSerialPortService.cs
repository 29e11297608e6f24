/*
 * Tracks USB serial devices by their USB location string through three enumeration stages, so that
 * callers can learn the device instance ID a device gets after it re-enumerates. The constructor
 * attaches handlers to SerialPortService's static PortsAdded and PortsRemoved events. An added COM
 * port is resolved through SetupAPI, stored at stage 0 under its location and reported through
 * NewFlashTaskCallback. Removing that port moves the location to stage 1. A later PortsAdded event
 * with an empty port list enumerates USB devices, moves every present stage-1 location to stage 2
 * and signals that location's event. GetUSBDeviceInstanceID waits on that event, and RestartPort
 * and Restart drop the state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace PrilaTec
{

    /// <summary>
    /// USB CDC-ACM/Modem COM port monitoring service
    /// </summary>
    internal class UsbSerialPortService
    {
        /// <summary>
        /// Maps a USB location string to its enumeration stage and the device instance ID last
        /// recorded for it. The handlers change an entry by reading it, editing the local value and
        /// storing it back under the same key.
        /// </summary>
        private ConcurrentDictionary<string, USB_ENUM_INFO> usbInfoDict = new ConcurrentDictionary<string, USB_ENUM_INFO>();
        /// <summary>
        /// Maps a COM port name to the USB location it was found at. Removal events carry only port
        /// names, so this is how they find the location whose stage to advance.
        /// </summary>
        private ConcurrentDictionary<string, string> comportLocationDict = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Holds one event per USB location. Each event starts unsignalled, is reset on every
        /// stage-0 insertion and is set when the location reaches stage 2. GetUSBDeviceInstanceID
        /// waits on it.
        /// </summary>
        private ConcurrentDictionary<string, ManualResetEvent> dsnReadyDict = new ConcurrentDictionary<string, ManualResetEvent>();


        /// <summary>
        /// Compared with handle.ToInt64(), so a handle whose value is -1 counts as a failed
        /// SetupAPI or registry call.
        /// </summary>
        private const long INVALID_HANDLE_VALUE = (-1);
        /// <summary>
        /// Size in bytes of the unmanaged buffer that receives each registry property. A device
        /// whose friendly name or hardware ID needs more than this is skipped during enumeration.
        /// </summary>
        private const int BUFFER_SIZE = 1024;

        Logger _logger;
        /// <summary>
        /// Receives the COM port name and the USB location string of a device that has just reached
        /// stage 0.
        /// </summary>
        public delegate void NewFlashTaskEventHandler(string port, string location);
        public event NewFlashTaskEventHandler NewFlashTaskCallback;

        /// <summary>
        /// The handlers go onto static events, so this instance reacts to every port change
        /// SerialPortService reports. The logger is also handed to that static service.
        /// </summary>
        public UsbSerialPortService(Logger logger)
        {
            _logger = logger;
            SerialPortService.SetLogger(logger);
            SerialPortService.PortsAdded += SerialPortService_PortsAdded;
            SerialPortService.PortsRemoved += SerialPortService_PortsRemoved;
        }

        /// <summary>
        /// Only SerialPortService is cleaned up here. The three dictionaries keep their contents.
        /// </summary>
        public void CleanUp()
        {
            SerialPortService.CleanUp();
        }

        /// <summary>
        /// Drops every tracked location, mapping and event without setting any event. A thread
        /// already waiting in GetUSBDeviceInstanceID keeps its reference to the old event and
        /// returns only at its timeout, because later Set calls find no entry for it.
        /// </summary>
        public void Restart()
        {
            usbInfoDict.Clear();
            comportLocationDict.Clear();
            dsnReadyDict.Clear();
        }

        /// <summary>
        /// Forgets one port and, when its location can be found, that location's stage and event. A
        /// null or empty usbLocation is replaced by the location mapped to comPort. Example: with
        /// COM5 mapped to location L, RestartPort("COM5", "") removes COM5, then the entries for L.
        /// </summary>
        public void RestartPort(string comPort, string usbLocation)
        {
            // if usbLocation is empty use comport alone
            string location;
            // TryRemove decides the outcome; the ContainsKey check only skips the call when the
            // key is absent.
            if (comportLocationDict.ContainsKey(comPort))
            {
                if (comportLocationDict.TryRemove(comPort, out location))
                {
                    if (string.IsNullOrEmpty(usbLocation))
                    {
                        usbLocation = location;
                    }
                }
            }
            
            // If usbLocation is still null here (no mapping for comPort and none passed), only the
            // port is forgotten; an empty string only matches an entry keyed by an empty location.
            if (usbLocation == null)
            {
                return;
            }
            // The removed event is neither set nor disposed, so a caller already waiting on it
            // returns only at its timeout.
            if (usbInfoDict.ContainsKey(usbLocation))
            {
                USB_ENUM_INFO enumInfo;
                usbInfoDict.TryRemove(usbLocation, out enumInfo);
            }
            if (dsnReadyDict.ContainsKey(usbLocation))
            {
                ManualResetEvent e;
                dsnReadyDict.TryRemove(usbLocation, out e);
            }
        }

        /// <summary>
        /// Returns the instance ID recorded at stage 2, waiting up to ten seconds for the
        /// location's event. If the event is already set, the call returns at once. The result is
        /// an empty string when the location has no event (never inserted, or forgotten), when the
        /// wait times out, or when the entry is no longer at stage 2. The calling thread is blocked
        /// for the whole wait.
        /// </summary>
        public string GetUSBDeviceInstanceID(string deviceLocation)
        {
            string deviceInstanceID = "";
            ManualResetEvent dsnReady;
            if (dsnReadyDict.TryGetValue(deviceLocation, out dsnReady))
            {
                // check if stage 2 is ready
                if (dsnReady.WaitOne(10000))
                {   // if stage 2 is successfully reached get the result
                    USB_ENUM_INFO enumInfo;
                    // A new insertion between the signal and this read puts the entry back at
                    // stage 0, and then the empty string is returned.
                    if (usbInfoDict.TryGetValue(deviceLocation, out enumInfo) && enumInfo.UsbEnumStage == USB_ENUM_STAGE.STAGE_2)
                    {
                        deviceInstanceID = enumInfo.DeviceInstanceID;
                    }
                }
            }
            return deviceInstanceID;
        }

        /// <summary>
        /// Unlike GetUSBDeviceInstanceID, this does not wait. It enumerates the present USB devices
        /// at the location right now, but only for a location that is already tracked. Only the
        /// first device found there is considered.
        /// </summary>
        public string QueryUSBDeviceInstanceID(string deviceLocation)
        {
            string deviceInstanceID = "";
            if (usbInfoDict.ContainsKey(deviceLocation))
            {
                List<DeviceProperties> deviceInfoList = new List<DeviceProperties>();
                GetUSBDevice(deviceLocation, ref deviceInfoList);

                // The first device is rejected if its class is Ports or its friendly name contains
                // VCOM in any letter case. Example: a first device of class "Ports" gives an empty
                // result even when a later device at the same location would pass.
                if (deviceInfoList.Count > 0 &&
                    !deviceInfoList[0].DeviceClass.ToUpper().Equals("PORTS") &&
                    deviceInfoList[0].FriendlyName.ToUpper().IndexOf("VCOM") < 0)
                {
                    deviceInstanceID = deviceInfoList[0].DeviceInstanceID;
                }
            }
            return deviceInstanceID;
        }


        /// <summary>
        /// Handles insertion and removal in one handler by branching on EventType. It makes the
        /// same stage changes that PortsAdded and PortsRemoved make separately.
        /// </summary>
        private void SerialPortService_PortsChanged(object sender, PortsChangedArgs e)
        {
            if (e.SerialPorts.Length > 0)
            {
                if (e.EventType == EventType.Insertion)
                {
                    foreach (string comPort in e.SerialPorts)
                    {
                        List<DeviceProperties> deviceInfoList = new List<DeviceProperties>();
                        GetComPortDevice(comPort, ref deviceInfoList);
                        foreach (DeviceProperties deviceProp in deviceInfoList)
                        {
                            if (deviceProp.COMPort.Equals(comPort))
                            {
                                USB_ENUM_INFO enumInfo = new USB_ENUM_INFO();
                                enumInfo.UsbEnumStage = USB_ENUM_STAGE.STAGE_0;
                                enumInfo.DeviceInstanceID = deviceProp.DeviceInstanceID;
                                string deviceLocation = deviceProp.DeviceLocation;
                                usbInfoDict[deviceLocation] = enumInfo;
                                if (!dsnReadyDict.ContainsKey(deviceLocation))
                                {
                                    ManualResetEvent dsnReady = new ManualResetEvent(false);
                                    dsnReadyDict[deviceLocation] = dsnReady;
                                }
                                // An event that already exists may still be set from an earlier
                                // stage-2 cycle. Without this reset, a waiter would return at once
                                // with the old instance ID.
                                dsnReadyDict[deviceLocation].Reset();
                                comportLocationDict[deviceProp.COMPort] = deviceLocation;
                                NewFlashTaskEventHandler handler = NewFlashTaskCallback;
                                if (handler != null)
                                {
                                    handler(deviceProp.COMPort, deviceProp.DeviceLocation);
                                }
                                // Only the first matching device is recorded for each port.
                                break;
                            }
                        }
                    }
                    return;
                }
                else
                {
                    foreach (string comPort in e.SerialPorts)
                    {
                        if (comportLocationDict.ContainsKey(comPort))
                        {
                            string deviceLocation = comportLocationDict[comPort];
                            if (usbInfoDict.ContainsKey(deviceLocation))
                            {
                                if (usbInfoDict[deviceLocation].UsbEnumStage == USB_ENUM_STAGE.STAGE_0)
                                {
                                    USB_ENUM_INFO enumInfo = usbInfoDict[deviceLocation];
                                    enumInfo.UsbEnumStage = USB_ENUM_STAGE.STAGE_1;
                                    usbInfoDict[deviceLocation] = enumInfo;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // when QDLoader9091 mode is entered, Windows will enumerate QDLoader9091 driver, then USBCDCGobi2k driver.
                // when send PortsChanged in Removal state, will see driver removal with last time enumeration, which will have
                // missing report
                if (e.EventType == EventType.Insertion)
                {
                    // Stage 1 marks a location whose COM port disappeared, which means the device
                    // is expected to come back under a different driver.
                    bool usbStage1Found = false;
                    foreach (KeyValuePair<string, USB_ENUM_INFO> usbInfo in usbInfoDict)
                    {
                        if (usbInfo.Value.UsbEnumStage == USB_ENUM_STAGE.STAGE_1)
                        {
                            usbStage1Found = true;
                            break;
                        }
                    }
                    if (usbStage1Found)
                    {
                        List<DeviceProperties> deviceInfoList = new List<DeviceProperties>();
                        GetUSBDevice("", ref deviceInfoList);
                        foreach (DeviceProperties deviceProp in deviceInfoList)
                        {
                            if (usbInfoDict.ContainsKey(deviceProp.DeviceLocation) &&
                                usbInfoDict[deviceProp.DeviceLocation].UsbEnumStage == USB_ENUM_STAGE.STAGE_1)
                            {
                                USB_ENUM_INFO enumInfo = usbInfoDict[deviceProp.DeviceLocation];
                                enumInfo.UsbEnumStage = USB_ENUM_STAGE.STAGE_2;
                                enumInfo.DeviceInstanceID = deviceProp.DeviceInstanceID;
                                usbInfoDict[deviceProp.DeviceLocation] = enumInfo;
                                dsnReadyDict[deviceProp.DeviceLocation].Set();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A non-empty port list records each new port at stage 0 and fires the callback. An empty
        /// list is the trigger that promotes stage-1 locations to stage 2.
        /// </summary>
        private void SerialPortService_PortsAdded(object sender, PortsChangedArgs e)
        {
            if (e.SerialPorts.Length > 0)
            {
                foreach (string comPort in e.SerialPorts)
                {                    
                    List<DeviceProperties> deviceInfoList = new List<DeviceProperties>();
                    // A failed lookup does not stop the other ports. The loop below runs over
                    // whatever entries were added to the list before the failure.
                    try
                    {
                        GetComPortDevice(comPort, ref deviceInfoList);
                    }
                    catch (Exception)
                    {
                    }
                    foreach (DeviceProperties deviceProp in deviceInfoList)
                    {
                        // When comPort is not empty, GetComPortDevice already keeps only devices
                        // whose PortName equals it. This check repeats that match, and it is
                        // case-sensitive.
                        if (deviceProp.COMPort.Equals(comPort))
                        {
                            USB_ENUM_INFO enumInfo = new USB_ENUM_INFO();
                            enumInfo.UsbEnumStage = USB_ENUM_STAGE.STAGE_0;
                            enumInfo.DeviceInstanceID = deviceProp.DeviceInstanceID;
                            string deviceLocation = deviceProp.DeviceLocation;
                            // Overwriting the entry resets a re-inserted location to stage 0 and
                            // discards any earlier stage 1 or stage 2 information.
                            usbInfoDict[deviceLocation] = enumInfo;
                            if (!dsnReadyDict.ContainsKey(deviceLocation))
                            {
                                ManualResetEvent dsnReady = new ManualResetEvent(false);
                                dsnReadyDict[deviceLocation] = dsnReady;
                            }
                            dsnReadyDict[deviceLocation].Reset();
                            // The map is keyed by port name. A device with no location information
                            // is stored under the empty string.
                            comportLocationDict[deviceProp.COMPort] = deviceLocation;
                            // Copying the delegate to a local means an unsubscribe on another
                            // thread between the null check and the call cannot leave a null to
                            // invoke.
                            NewFlashTaskEventHandler handler = NewFlashTaskCallback;
                            if (handler != null)
                            {
                                // The callback runs synchronously on the thread that raised
                                // PortsAdded, after the location's state has been stored.
                                handler(deviceProp.COMPort, deviceProp.DeviceLocation);
                            }
                            break;
                        }
                    }
                }
            }
            else
            {
                // when QDLoader9091 mode is entered, Windows will enumerate QDLoader9091 driver, then USBCDCGobi2k driver.
                // when send PortsChanged in Removal state, will see driver removal with last time enumeration, which will have 
                // missing report
                bool usbStage1Found = false;
                // This scan skips the full USB enumeration when no location is waiting at stage 1.
                foreach (KeyValuePair<string, USB_ENUM_INFO> usbInfo in usbInfoDict)
                {
                    if (usbInfo.Value.UsbEnumStage == USB_ENUM_STAGE.STAGE_1)
                    {
                        usbStage1Found = true;
                        break;
                    }
                }
                if (usbStage1Found)
                {
                    List<DeviceProperties> deviceInfoList = new List<DeviceProperties>();
                    // An empty location returns every present USB device. If several devices share
                    // one stage-1 location, the first one listed promotes it and stores its
                    // instance ID. The later ones then see stage 2 and are skipped.
                    GetUSBDevice("", ref deviceInfoList);
                    foreach (DeviceProperties deviceProp in deviceInfoList)
                    {
                        if (usbInfoDict.ContainsKey(deviceProp.DeviceLocation) &&
                            usbInfoDict[deviceProp.DeviceLocation].UsbEnumStage == USB_ENUM_STAGE.STAGE_1)
                        {
                            USB_ENUM_INFO enumInfo = usbInfoDict[deviceProp.DeviceLocation];
                            enumInfo.UsbEnumStage = USB_ENUM_STAGE.STAGE_2;
                            enumInfo.DeviceInstanceID = deviceProp.DeviceInstanceID;
                            usbInfoDict[deviceProp.DeviceLocation] = enumInfo;
                            // Setting the event releases any waiter in GetUSBDeviceInstanceID. It
                            // stays set until the next stage-0 insertion at that location resets
                            // it.
                            dsnReadyDict[deviceProp.DeviceLocation].Set();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only moves the location of a known port from stage 0 to stage 1. Nothing is removed from
        /// the dictionaries, and an event with no port names is ignored.
        /// </summary>
        private void SerialPortService_PortsRemoved(object sender, PortsChangedArgs e)
        {
            if (e.SerialPorts.Length > 0)
            {
                foreach (string comPort in e.SerialPorts)
                {
                    if (comportLocationDict.ContainsKey(comPort))
                    {
                        string deviceLocation = comportLocationDict[comPort];
                        // A location that is already at stage 1 or 2 is left unchanged, so
                        // repeated removals do not move it backwards.
                        if (usbInfoDict.ContainsKey(deviceLocation) &&
                            usbInfoDict[deviceLocation].UsbEnumStage == USB_ENUM_STAGE.STAGE_0)
                        {
                            USB_ENUM_INFO enumInfo = usbInfoDict[deviceLocation];
                            enumInfo.UsbEnumStage = USB_ENUM_STAGE.STAGE_1;
                            usbInfoDict[deviceLocation] = enumInfo;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills deviceInfoList with Ports-class devices that have a friendly name; when comPort is
        /// non-empty only the device whose PortName value equals it is kept. Returns true when at
        /// least one device was added.
        /// </summary>
        public static bool
        GetComPortDevice(string comPort, ref List<DeviceProperties> deviceInfoList)
        {
            // One buffer is reused for every property read of every device and is freed in the
            // finally block.
            IntPtr buffer = Marshal.AllocHGlobal(BUFFER_SIZE);   //allocating buffer memory used to hold data retrieved by SetupAPI
            IntPtr hDevInfoSet = IntPtr.Zero;       //Device information set handle
            DeviceProperties deviceProp;

            // Clears the caller's list first, so any earlier contents are lost even when no device
            // is found.
            deviceInfoList.Clear();
            // This method never assigns DeviceInstanceID, HardwareID, DeviceClass, DeviceType or
            // DeviceDescription, so those fields keep whatever deviceProp holds here.
            deviceProp = default(DeviceProperties);

            try
            {
                Guid ClassGUID = GUID_DEVCLASS.GUID_DEVCLASS_PORTS;

                // Get information for all COM port devices
                hDevInfoSet = Win32Wrapper.SetupDiGetClassDevs(
                    ref ClassGUID,  // Class GUID.
                    IntPtr.Zero,    // Enumerator (Pnp ID)
                    IntPtr.Zero,    // Top-level window handle
                    Win32Wrapper.DIGCF_PRESENT);  // Flags

                // If the device set cannot be created, the loop is skipped and the method returns
                // false with an empty list.
                if (hDevInfoSet.ToInt64() != INVALID_HANDLE_VALUE)
                {
                    bool bMoreItems = true;
                    int nIndex = 0;

                    // Devices are read by increasing index until SetupDiEnumDeviceInfo fails past
                    // the last one. Every path must increase nIndex before the next pass, or the
                    // same device would be read again forever.
                    while (bMoreItems)
                    {
                        if (bMoreItems)
                        {
                            uint requiredSize = 0;
                            UInt32 PropertyRegDataType = 0;

                            Win32Wrapper.SP_DEVINFO_DATA deviceInfoData = new Win32Wrapper.SP_DEVINFO_DATA();
                            // SetupAPI requires cbSize to be set to the structure size before
                            // SetupDiEnumDeviceInfo is called.
                            deviceInfoData.cbSize = (uint)Marshal.SizeOf(deviceInfoData);
                            bMoreItems = Win32Wrapper.SetupDiEnumDeviceInfo(
                                hDevInfoSet,
                                (uint)nIndex,
                                ref deviceInfoData);

                            if (bMoreItems)
                            {
                                // Size probe with no buffer: when the device has a friendly name,
                                // the call fails with ERROR_INSUFFICIENT_BUFFER and fills
                                // requiredSize. Any other error, or a size over BUFFER_SIZE, skips
                                // the device.
                                Win32Wrapper.SetupDiGetDeviceRegistryProperty(
                                    hDevInfoSet,
                                    ref deviceInfoData,
                                    Win32Wrapper.SPDRP_FRIENDLYNAME,
                                    ref PropertyRegDataType,
                                    IntPtr.Zero,
                                    0,                                    
                                    ref requiredSize);

                                if (Marshal.GetLastWin32Error() ==
                                    Win32Wrapper.ERROR_INSUFFICIENT_BUFFER && requiredSize <= BUFFER_SIZE)
                                {
                                    deviceProp.COMPort = string.Empty;
                                    uint regType = 0;
                                    StringBuilder portName = new StringBuilder(BUFFER_SIZE);
                                    // Opens the device's hardware key, where a Ports-class device
                                    // keeps its PortName value.
                                    IntPtr hDeviceRegistryKey = Win32Wrapper.SetupDiOpenDevRegKey(
                                        hDevInfoSet,
                                        ref deviceInfoData,
                                        Win32Wrapper.DICS_FLAG_GLOBAL,
                                        0,
                                        Win32Wrapper.DIREG_DEV,
                                        0x20019);   // KEY_READ
                                    // A registry key that cannot be opened skips this device only;
                                    // the index is advanced before continue as below.
                                    if (hDeviceRegistryKey.ToInt64() == INVALID_HANDLE_VALUE)
                                    {
                                        nIndex++;
                                        continue;
                                    }
                                    uint portNameSize = (uint)portName.Capacity;
                                    // A return value of zero is success. On failure, COMPort stays
                                    // empty and the device can only pass the filter below when
                                    // comPort is empty.
                                    if (Win32Wrapper.RegQueryValueEx(hDeviceRegistryKey,
                                                                     "PortName",
                                                                     0,
                                                                     out regType,
                                                                     portName,
                                                                     ref portNameSize) == 0)
                                    {
                                        deviceProp.COMPort = portName.ToString();
                                    }
                                    // The key is closed before the filter's continue, so skipping
                                    // a device does not leave the key open.
                                    Win32Wrapper.RegCloseKey(hDeviceRegistryKey);

                                    // The comparison is ordinal and case-sensitive. Example:
                                    // comPort "COM7" against a device whose PortName is "COM3"
                                    // skips that device and moves on to the next index.
                                    if (!string.IsNullOrEmpty(comPort) && !comPort.Equals(deviceProp.COMPort))
                                    {
                                        nIndex++;
                                        continue;
                                    }

                                    deviceProp.FriendlyName = string.Empty;
                                    // A device is added only if this read succeeds. If the
                                    // location read below fails, the location is simply left
                                    // empty.
                                    if (Win32Wrapper.SetupDiGetDeviceRegistryProperty(
                                        hDevInfoSet,
                                        ref deviceInfoData,
                                        Win32Wrapper.SPDRP_FRIENDLYNAME,
                                        ref PropertyRegDataType,
                                        buffer,
                                        BUFFER_SIZE,
                                        ref requiredSize))
                                    {
                                        // PtrToStringAuto stops at the first null character, which
                                        // ends the string the property read wrote into the buffer.
                                        deviceProp.FriendlyName = Marshal.PtrToStringAuto(buffer);

                                        deviceProp.DeviceLocation = string.Empty;
                                        if (Win32Wrapper.SetupDiGetDeviceRegistryProperty(
                                           hDevInfoSet,
                                           ref deviceInfoData,
                                           Win32Wrapper.SPDRP_LOCATION_INFORMATION,
                                           ref PropertyRegDataType,
                                           buffer,
                                           BUFFER_SIZE,
                                           ref requiredSize))
                                        {
                                            deviceProp.DeviceLocation = Marshal.PtrToStringAuto(buffer);
                                        }

                                        deviceInfoList.Add(deviceProp);
                                    }
                                }
                            }
                            nIndex++;
                        }
                    }
                }

                // The result is true only when at least one device passed every filter.
                return deviceInfoList.Count > 0;

            }
            finally
            {
                // Runs on return and on exceptions alike, releasing both the device set and the
                // buffer.
                Win32Wrapper.SetupDiDestroyDeviceInfoList(hDevInfoSet);
                Marshal.FreeHGlobal(buffer);
            }
        }

        
        /// <summary>
        /// Fills deviceInfoList with present USB-enumerated devices of every class; a non-empty
        /// deviceLocation keeps only devices whose location information equals it exactly. COMPort
        /// is always left empty.
        /// </summary>
        public static bool GetUSBDevice(string deviceLocation, ref List<DeviceProperties> deviceInfoList)
        {
            // Shared property buffer for every device, freed in the finally block.
            IntPtr buffer = Marshal.AllocHGlobal(BUFFER_SIZE);   //allocating buffer memory used to hold data retrieved by SetupAPI
            IntPtr hDevInfoSet = IntPtr.Zero;       //Device information set handle
            DeviceProperties deviceProp;

            deviceInfoList.Clear();
            deviceProp = default(DeviceProperties);

            try
            {
                // No class GUID, with the USB enumerator and all classes: this lists every present
                // device enumerated under USB, whatever its class.
                hDevInfoSet = Win32Wrapper.SetupDiGetClassDevs(
                    IntPtr.Zero,   // Class GUID.
                    "USB",         // Enumerator (Pnp ID)
                    IntPtr.Zero,    // Top-level window handle
                    Win32Wrapper.DIGCF_ALLCLASSES | Win32Wrapper.DIGCF_PRESENT);  // Flags

                if (hDevInfoSet.ToInt64() != INVALID_HANDLE_VALUE)
                {
                    bool bMoreItems = true;
                    int nIndex = 0;

                    while (bMoreItems)
                    {
                        if (bMoreItems)
                        {
                            uint requiredSize = 0;
                            UInt32 PropertyRegDataType = 0;

                            Win32Wrapper.SP_DEVINFO_DATA deviceInfoData = new Win32Wrapper.SP_DEVINFO_DATA();
                            deviceInfoData.cbSize = (uint)Marshal.SizeOf(deviceInfoData);
                            bMoreItems = Win32Wrapper.SetupDiEnumDeviceInfo(
                                hDevInfoSet,
                                (uint)nIndex,
                                ref deviceInfoData);
                            if (bMoreItems)
                            {
                                // Size probe on the hardware ID. A device with no hardware ID, or
                                // one longer than BUFFER_SIZE, is skipped.
                                Win32Wrapper.SetupDiGetDeviceRegistryProperty(
                                    hDevInfoSet,
                                    ref deviceInfoData,
                                    Win32Wrapper.SPDRP_HARDWAREID,
                                    ref PropertyRegDataType,
                                    IntPtr.Zero,
                                    0,
                                    ref requiredSize);

                                if (Marshal.GetLastWin32Error() == Win32Wrapper.ERROR_INSUFFICIENT_BUFFER && requiredSize <= BUFFER_SIZE)
                                {
                                    if (Win32Wrapper.SetupDiGetDeviceRegistryProperty(
                                           hDevInfoSet,
                                           ref deviceInfoData,
                                           Win32Wrapper.SPDRP_HARDWAREID,
                                           ref PropertyRegDataType,
                                           buffer,
                                           BUFFER_SIZE,
                                           ref requiredSize))
                                    {
                                        // The hardware ID property is a multi-string, so reading
                                        // up to the first null keeps only its first entry, which
                                        // is then lower-cased.
                                        string hardwareId = Marshal.PtrToStringAuto(buffer);
                                        hardwareId = hardwareId.ToLowerInvariant();
                                        deviceProp.HardwareID = hardwareId;

                                        deviceProp.DeviceLocation = string.Empty;
                                        if (Win32Wrapper.SetupDiGetDeviceRegistryProperty(
                                           hDevInfoSet,
                                           ref deviceInfoData,
                                           Win32Wrapper.SPDRP_LOCATION_INFORMATION,
                                           ref PropertyRegDataType,
                                           buffer,
                                           BUFFER_SIZE,
                                           ref requiredSize))
                                        {
                                            deviceProp.DeviceLocation = Marshal.PtrToStringAuto(buffer);
                                        }

                                        // The location filter runs after the location is read and
                                        // uses an exact, case-sensitive match. Example: asking for
                                        // location L skips every device whose location information
                                        // differs from L by even one character.
                                        if (!string.IsNullOrEmpty(deviceLocation) &&
                                            !deviceLocation.Equals(deviceProp.DeviceLocation))
                                        {
                                            nIndex++;
                                            continue;
                                        }

                                        deviceProp.DeviceInstanceID = string.Empty;
                                        // A separate 256-byte buffer is used for the instance ID.
                                        // It is freed before the return code is checked, so the
                                        // skip path below does not leave it allocated.
                                        IntPtr ptrInstanceBuf = Marshal.AllocHGlobal(256);
                                        int ret = Win32Wrapper.CM_Get_Device_ID(deviceInfoData.DevInst, ptrInstanceBuf, 256, 0);
                                        string instanceId = Marshal.PtrToStringAuto(ptrInstanceBuf);
                                        Marshal.FreeHGlobal(ptrInstanceBuf);
                                        // A nonzero configuration manager result skips the device
                                        // entirely, so the list only holds devices with an
                                        // instance ID.
                                        if(ret!=0)
                                        {
                                            nIndex++;
                                            continue;
                                        }
                                        deviceProp.DeviceInstanceID = instanceId;

                                        deviceProp.FriendlyName = string.Empty;
                                        if (Win32Wrapper.SetupDiGetDeviceRegistryProperty(
                                            hDevInfoSet,
                                            ref deviceInfoData,
                                            Win32Wrapper.SPDRP_FRIENDLYNAME,
                                            ref PropertyRegDataType,
                                            buffer,
                                            BUFFER_SIZE,
                                            ref requiredSize))
                                        {
                                            deviceProp.FriendlyName = Marshal.PtrToStringAuto(buffer);
                                        }
                                        
                                        deviceProp.DeviceType = string.Empty;
                                        if (Win32Wrapper.SetupDiGetDeviceRegistryProperty(
                                            hDevInfoSet,
                                            ref deviceInfoData,
                                            Win32Wrapper.SPDRP_DEVTYPE,
                                            ref PropertyRegDataType,
                                            buffer,
                                            BUFFER_SIZE,
                                            ref requiredSize))
                                        {                                           
                                            deviceProp.DeviceType = Marshal.PtrToStringAuto(buffer);                                           
                                        }

                                        deviceProp.DeviceClass = string.Empty;
                                        if (Win32Wrapper.SetupDiGetDeviceRegistryProperty(
                                             hDevInfoSet,
                                             ref deviceInfoData,
                                             Win32Wrapper.SPDRP_CLASS,
                                             ref PropertyRegDataType,
                                             buffer,
                                             BUFFER_SIZE,
                                             ref requiredSize))
                                        {
                                            deviceProp.DeviceClass = Marshal.PtrToStringAuto(buffer);
                                        }

                                        deviceProp.DeviceDescription = string.Empty;
                                        if (Win32Wrapper.SetupDiGetDeviceRegistryProperty(
                                            hDevInfoSet,
                                            ref deviceInfoData,
                                            Win32Wrapper.SPDRP_DEVICEDESC,
                                            ref PropertyRegDataType,
                                            buffer,
                                            BUFFER_SIZE,
                                            ref requiredSize))
                                        {
                                            deviceProp.DeviceDescription = Marshal.PtrToStringAuto(buffer);
                                        }

                                        // A USB device here carries no port name; COM ports come
                                        // only from GetComPortDevice.
                                        deviceProp.COMPort = string.Empty;

                                        deviceInfoList.Add(deviceProp);
                                    }
                                }
                            }
                            nIndex++;
                        }
                    }
                }

                // Returns true when at least one device passed the filters and got an instance ID.
                return deviceInfoList.Count > 0;
            }
            finally
            {
                Win32Wrapper.SetupDiDestroyDeviceInfoList(hDevInfoSet);
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
