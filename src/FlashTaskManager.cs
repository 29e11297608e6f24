using System.Collections.Concurrent;
using System.Collections.Generic;

namespace PrilaTec
{
    /// <summary>
    /// A device seen on a COM port, waiting to be switched into download mode.
    /// </summary>
    internal class TaskProperties
    {
        /// <summary>
        /// COM Port the device came on. In the format of "COMx".
        /// </summary>
        public string COMPort;

        /// <summary>
        /// USB location of the device, for eg: Port_#0001.Hub_#0002.
        /// </summary>
        public string DeviceLocation;
    }

    /// <summary>
    /// Queues the devices that the USB service sees as tasks per COM port, and keeps the state of
    /// each port and device serial number. The USB watch appends from its own thread while
    /// WaitForDevice polls from one task per port.
    /// </summary>
    internal class FlashTaskManager
    {
        private Logger _logger;

        private ConcurrentDictionary<string, List<TaskProperties>> _portTasksDict = new ConcurrentDictionary<string, List<TaskProperties>>();

        private ConcurrentDictionary<string, PORT_STATUS> _portStatusDict = new ConcurrentDictionary<string, PORT_STATUS>();

        private ConcurrentDictionary<string, string> _portDeviceDict = new ConcurrentDictionary<string, string>();

        private ConcurrentDictionary<string, DEVICE_STATUS> _deviceStatusDict = new ConcurrentDictionary<string, DEVICE_STATUS>();

        public FlashTaskManager(Logger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Handler of UsbSerialPortService.NewFlashTaskCallback: queues the device for its port.
        /// </summary>
        public void AppendNewTask(string port, string location)
        {
            List<TaskProperties> tasks = _portTasksDict.GetOrAdd(port, key => new List<TaskProperties>());
            lock (tasks)
            {
                tasks.Add(new TaskProperties { COMPort = port, DeviceLocation = location });
            }
            _logger.Log("Flash task queued: " + port + " at " + location);
        }

        /// <summary>
        /// Takes out the oldest task queued for the port, and for the location when one is given;
        /// null when there is none.
        /// </summary>
        public TaskProperties GetNextTask(string comPort, string usbLocation)
        {
            List<TaskProperties> tasks;
            if (_portTasksDict.TryGetValue(comPort, out tasks))
            {
                lock (tasks)
                {
                    int index = tasks.FindIndex(task => string.IsNullOrEmpty(usbLocation) || usbLocation.Equals(task.DeviceLocation));
                    if (index >= 0)
                    {
                        TaskProperties nextTask = tasks[index];
                        tasks.RemoveAt(index);
                        return nextTask;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Drops every task queued for the port.
        /// </summary>
        public void ClearPortTask(string comPort, string usbLocation)
        {
            List<TaskProperties> tasks;
            if (_portTasksDict.TryGetValue(comPort, out tasks))
            {
                lock (tasks)
                {
                    tasks.Clear();
                }
            }
        }

        public void SetPortStatus(string comPort, PORT_STATUS status, string usbLocation)
        {
            _portStatusDict[comPort] = status;
        }

        public void SetPortDevice(string comPort, string deviceSN, string usbLocation)
        {
            _portDeviceDict[comPort] = deviceSN;
        }

        public void SetDeviceStatus(string deviceSN, DEVICE_STATUS status)
        {
            _deviceStatusDict[deviceSN] = status;
        }

        /// <summary>
        /// DEVICE_NEW for a serial number never seen.
        /// </summary>
        public DEVICE_STATUS GetDeviceStatus(string deviceSN)
        {
            DEVICE_STATUS status;
            if (_deviceStatusDict.TryGetValue(deviceSN, out status))
            {
                return status;
            }
            return DEVICE_STATUS.DEVICE_NEW;
        }
    }
}
