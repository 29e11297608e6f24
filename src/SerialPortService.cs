using System;
using System.Collections.Generic;
using System.Timers;

namespace PrilaTec
{
    /// <summary>
    /// COM ports that came or went (Part of USB device connection event information).
    /// </summary>
    internal class PortsChangedArgs : EventArgs
    {
        public PortsChangedArgs(EventType eventType, string[] serialPorts)
        {
            EventType = eventType;
            SerialPorts = serialPorts;
        }

        public EventType EventType { get; private set; }

        /// <summary>
        /// COM port names, in the format of "COMx"; empty when only a USB device came.
        /// </summary>
        public string[] SerialPorts { get; private set; }
    }

    /// <summary>
    /// Watches the present COM ports and USB devices by polling, from the first use of the class
    /// until CleanUp. Devices present at the start raise nothing.
    /// </summary>
    internal static class SerialPortService
    {
        private const double POLL_INTERVAL_MS = 200;

        private static readonly object _watchLock = new object();

        private static readonly Timer _pollTimer = new Timer(POLL_INTERVAL_MS);

        private static bool _watching = true;

        private static HashSet<string> _presentPorts = new HashSet<string>();

        private static HashSet<string> _presentUsbDevices = new HashSet<string>();

        private static Logger _logger = null;

        public static event EventHandler<PortsChangedArgs> PortsAdded;

        public static event EventHandler<PortsChangedArgs> PortsRemoved;

        static SerialPortService()
        {
            try
            {
                ReadPresentDevices(out _presentPorts, out _presentUsbDevices);
            }
            catch (Exception)
            {
            }

            // One pass at a time: the timer fires once and is started again when the pass ends.
            _pollTimer.AutoReset = false;
            _pollTimer.Elapsed += PollDevices;
            _pollTimer.Start();
        }

        public static void SetLogger(Logger logger)
        {
            _logger = logger;
        }

        public static void CleanUp()
        {
            lock (_watchLock)
            {
                _watching = false;
                _pollTimer.Stop();
            }
        }

        private static void ReadPresentDevices(out HashSet<string> ports, out HashSet<string> usbDevices)
        {
            List<DeviceProperties> deviceInfoList = new List<DeviceProperties>();
            ports = new HashSet<string>();
            UsbSerialPortService.GetComPortDevice("", ref deviceInfoList);
            foreach (DeviceProperties deviceProp in deviceInfoList)
            {
                ports.Add(deviceProp.COMPort);
            }

            usbDevices = new HashSet<string>();
            UsbSerialPortService.GetUSBDevice("", ref deviceInfoList);
            foreach (DeviceProperties deviceProp in deviceInfoList)
            {
                usbDevices.Add(deviceProp.DeviceInstanceID);
            }
        }

        /// <summary>
        /// Raises PortsRemoved with the COM ports that went away, then PortsAdded with the COM ports
        /// that came or, when none came but a new USB device is present, with an empty list: the
        /// device coming back in download mode.
        /// </summary>
        private static void PollDevices(object sender, ElapsedEventArgs e)
        {
            try
            {
                HashSet<string> ports;
                HashSet<string> usbDevices;
                ReadPresentDevices(out ports, out usbDevices);

                List<string> removedPorts = new List<string>(_presentPorts);
                removedPorts.RemoveAll(port => ports.Contains(port));
                List<string> addedPorts = new List<string>(ports);
                addedPorts.RemoveAll(port => _presentPorts.Contains(port));
                bool newUsbDevice = !usbDevices.IsSubsetOf(_presentUsbDevices);
                _presentPorts = ports;
                _presentUsbDevices = usbDevices;

                if (removedPorts.Count > 0)
                {
                    Log("Ports removed: " + string.Join(", ", removedPorts));
                    RaiseEvent(PortsRemoved, EventType.Removal, removedPorts);
                }

                if (addedPorts.Count > 0 || newUsbDevice)
                {
                    Log("Ports added: " + (addedPorts.Count > 0 ? string.Join(", ", addedPorts) : "none, new USB device"));
                    RaiseEvent(PortsAdded, EventType.Insertion, addedPorts);
                }
            }
            catch (Exception ex)
            {
                Log("Port watch failed: " + ex.Message);
            }
            finally
            {
                lock (_watchLock)
                {
                    if (_watching)
                    {
                        _pollTimer.Start();
                    }
                }
            }
        }

        private static void RaiseEvent(EventHandler<PortsChangedArgs> handler, EventType eventType, List<string> ports)
        {
            if (handler != null)
            {
                handler(null, new PortsChangedArgs(eventType, ports.ToArray()));
            }
        }

        private static void Log(string message)
        {
            if (_logger != null)
            {
                _logger.Log(message);
            }
        }
    }
}
