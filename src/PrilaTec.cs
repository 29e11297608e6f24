/*
 * Exposes the entry point that waits for devices on one or more COM ports, switches each device
 * into download mode with fbtool, and can then run a flash script against the serial number
 * obtained. The constructor builds the shared static services once and wires the USB port
 * service's new-task callback into the flash task manager, so device arrivals become per-port
 * tasks. WaitForDevice splits '+'-joined product, port and location lists, runs
 * WaitForSingleDevice for every port in parallel, and joins the serial numbers back with '+'.
 * Per-port failures are stored in an error dictionary keyed by the port text as given and
 * collected after all waits end. DORVOLIO_Function parses a '|'-separated key=value string and
 * drives both steps.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Management;
using System.Diagnostics;
using System.Timers;

namespace PrilaTec
{
    /// <summary>
    /// Logger, task manager and USB service live in static fields, so every instance shares one
    /// set, while the error dictionary belongs to each instance.
    /// </summary>
    public class PrilaTec
    {
        private static UsbSerialPortService _usbService = null;

        private static FlashTaskManager _ftm = null;

        private static Logger _logger = null;

        /// <summary>
        /// Set once leftover fbtool processes have been ended, so later instances skip that sweep.
        /// </summary>
        private static bool _dllInitialized = false;

        private const string FBTOOL_EXE = "fbtool.exe";

        private const string FASTBOOT_EXE = "fastboot.exe";

        /// <summary>
        /// Maps the COM port string exactly as the caller passed it, before any COM prefix is
        /// added, to the last error for that port; WaitForSingleDevice removes the entry at its
        /// start and writes it in its catch.
        /// </summary>
        private ConcurrentDictionary<string, string> _errorMsgDict = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Separates per-device values both in the inputs and in the returned serial list, e.g.
        /// 'COM3+COM4'.
        /// </summary>
        private const char DEVICE_SEPARATOR = '+';

        /// <summary>
        /// Gives, for each supported product name, the third argument string passed to fbtool; a
        /// product missing from this table is rejected before any wait starts.
        /// </summary>
        private static readonly Dictionary<string, string> _productMagicNumber = new Dictionary<string, string>
        {
            { "Biscuit", "12124 1 Biscuit" },
            { "Rook", "12136 1 Rook" },
            { "Suez", "12137 1 Suez" },
            { "Kino", "12140 1 Kino" },
            { "Donut", "12142 1 Donut" },
            { "Lidar", "12143 1 Lidar" },
            { "Mantis", "12144 1 Mantis" },
            { "Pablo", "12145 1 Pablo" },
            { "Cupcake", "12146 1 Cupcake" },
            { "Sapphire", "12147 1 Sapphire" },
            { "Kyanite", "12148 1 Kyanite" },
            { "Mustang", "12149 1 Mustang" },
            { "Octave", "12150 1 Octave" },
            { "Radar", "12151 1 Radar" },
            { "Crumpet", "12152 1 Crumpet" },
            { "Maverick", "12153 1 Maverick" },
            { "Checkers", "12154 1 Checkers" },
            { "Pascal", "12156 1 Pascal" },
            { "Doebrite", "12157 1 Doebrite" },
            { "Croissant","12158 1 Croissant" },
            { "Kayak", "12159 1 Kayak" },
            { "Crown", "12160 1 Crown" },
            { "Onyx", "12161 1 Onyx" },
            { "Theia", "12162 1 Theia" },
            { "Laser", "12163 1 Laser" },
            { "Brownie", "12164 1 BrownieEMMC" },
            { "Sheldon", "12165 1 Sheldon" },
            { "Mopac", "12166 1 Mopac" },
            { "BrownieNAND", "12167 1 BrownieNAND" },
            { "Athena", "12168 1 Athena" },
            { "Ganache", "12169 1 Ganache" },
            { "Trona", "12170 1 Trona" },
            { "Malbec", "12171 1 Malbec" },
            { "Cronos", "12172 1 Cronos" }
        };

        /// <summary>
        /// Each null check lets only the first instance create a shared service; later instances
        /// reuse it, and the callback is subscribed once because it is attached inside the block
        /// that creates the service.
        /// </summary>
        public PrilaTec()
        {
            // One-time initialization in the main thread
            if (_logger == null)
            {
                _logger = new Logger();
            }

            if (_ftm == null)
            {
                _ftm = new FlashTaskManager(_logger);
            }

            if (_usbService == null)
            {
                _usbService = new UsbSerialPortService(_logger);
                // Hands new-task notifications from the USB service to the task manager, which
                // WaitForSingleDevice then polls for its port.
                _usbService.NewFlashTaskCallback += _ftm.AppendNewTask;
            }

            if (!_dllInitialized)
            {
                // Kill all fbtool process (usually leftover process that is still running)
                Process[] fbtoolProcesses = Process.GetProcessesByName("fbtool");
                foreach (var proc in fbtoolProcesses)
                {
                    // Any fbtool process still running would hold a port, so all of them are ended
                    // before the first wait; one that has already exited or cannot be ended is
                    // skipped.
                    try
                    {
                        proc.Kill();
                    }
                    catch (Exception)
                    {
                    }
                }

                _errorMsgDict.Clear();
                _dllInitialized = true;
            }
        }

        /// <summary>
        /// Only the USB service is cleaned up; the static field still holds it, so a later instance
        /// reuses that same object instead of creating a new one.
        /// </summary>
        public void CleanUp()
        {
            if (_usbService != null)
            {
                _usbService.CleanUp();
            }
        }

        /// <summary>
        /// Return error message to the user.
        /// </summary>
        /// <param name="deviceSN"></param>
        /// <param name="productName"></param>
        /// <param name="workingDir"></param>
        /// <param name="timeoutSec"></param>
        /// <param name="comPort"></param>
        public string WaitForDevice(out string deviceSN, string productName, string comPort = "", string workingDir = "", int timeoutSec = 10, string usbLocation="")
        {
            // Returns the per-port errors, each followed by a space, or the message of an
            // exception raised while splitting or validating; an empty string means no port
            // reported an error.
            string errMsg = "";
            deviceSN = "";

            try
            {
                string[] productList = null;
                string[] comPortList = null;
                string[] usbLocationList = null;

                // 'A+B' with 'COM3+COM4' pairs A with COM3 and B with COM4, while a lone 'A'
                // serves both ports through the index-0 default below; a null product or port
                // throws here and its message is returned.
                productList = productName.Split(DEVICE_SEPARATOR);
                comPortList = comPort.Split(DEVICE_SEPARATOR);
                if (!string.IsNullOrEmpty(usbLocation))
                {
                    usbLocationList = usbLocation.Split(DEVICE_SEPARATOR);
                }

                if (comPortList != null)
                {
                    // Locations, when given, must be one per port; the product list need not
                    // match, and extra products are ignored.
                    if (usbLocationList != null && (comPortList.Length != usbLocationList.Length))
                    {
                        throw new Exception("Error: COM port and USB location mismatch.");
                    }

                    // One task per port lets ports wait concurrently, so a slow device on one port
                    // does not delay detection on another.
                    var tasks = new Task<string>[comPortList.Length];

                    for (int i = 0; i < comPortList.Length; i++)
                    {
                        // A little hack to fix NullReferenceException while lambda execution as value for i can change in for loop
                        string usb = ((usbLocationList != null) ? usbLocationList[i] : "");
                        string com = comPortList[i];
                        string product = productList[0];
                        if (i < productList.Length)
                        {
                            product = productList[i];
                        }

                        tasks[i] = Task<string>.Factory.StartNew(() => WaitForSingleDevice(product, com, workingDir, timeoutSec, usb));
                    }

                    // WaitForSingleDevice catches its own exceptions, so each task ends with a
                    // serial number or an empty string rather than faulting.
                    Task.WaitAll(tasks);

                    string[] ListDeviceSN = new string[tasks.Length];
                    for (int i = 0; i < tasks.Length; i++)
                    {
                        ListDeviceSN[i] = tasks[i].Result;
                    }

                    // An empty serial keeps its slot, e.g. 'SN1++SN3' when the second of three
                    // ports failed.
                    if (ListDeviceSN.Length > 1)
                    {
                        deviceSN = string.Join(DEVICE_SEPARATOR, ListDeviceSN);
                    }
                    else
                    {
                        deviceSN = ListDeviceSN[0];
                    }

                    string tmpErrMsg;

                    // Errors are looked up by the raw port strings, which match the key
                    // WaitForSingleDevice writes before normalizing.
                    for (int i = 0; i < comPortList.Length; i++)
                    {
                        if (_errorMsgDict.ContainsKey(comPortList[i]))
                        {
                            if (_errorMsgDict.TryGetValue(comPortList[i], out tmpErrMsg))
                            {
                                errMsg = errMsg + tmpErrMsg + " ";
                            }
                        }
                    }
                }
                else
                {
                    throw new Exception("Error: invalid COM port settings.");
                }
            }
            catch (Exception e)
            {
                errMsg = e.Message;
            }

            return errMsg;
        }

        /// <summary>
        /// Resets the port's state, validates inputs, polls for a task on the port until the
        /// timeout, then enters download mode; any failure is stored under the original port string
        /// and an empty serial is returned.
        /// </summary>
        private string WaitForSingleDevice(string productName, string comPort="", string workingDir="", int timeoutSec=30, string usbLocation="")
        {
            string DeviceSN = "";
            string origComPort = comPort;
            try
            {
                // Normalize COM port
                if (comPort.ToUpper().IndexOf("COM") < 0)
                {
                    // '5' becomes 'COM5', while 'com5' already contains COM after ToUpper and is
                    // left as 'com5'.
                    comPort = "COM" + comPort;
                }

                // Remove existing error message
                string tmpErrMsg;
                // Drops a message from an earlier call so it is not reported if this run succeeds.
                _errorMsgDict.TryRemove(origComPort, out tmpErrMsg);

                // Reset and prepare per-port structures
                _usbService.RestartPort(comPort, usbLocation);
                // The port is reset before the inputs are validated, so even a call that fails on
                // a missing product or tool leaves the port cleared and idle.
                _ftm.ClearPortTask(comPort, usbLocation);
                _ftm.SetPortDevice(comPort, "", usbLocation);
                _ftm.SetPortStatus(comPort, PORT_STATUS.PORT_IDLE, usbLocation);

                // Validate input arguments
                if (string.IsNullOrEmpty(productName))
                {
                    throw new Exception("Error: PRODUCT not specified.");
                }

                if (string.IsNullOrEmpty(workingDir))
                {
                    workingDir = Directory.GetCurrentDirectory();
                }

                string fbtoolPath = Path.Combine(workingDir, FBTOOL_EXE);
                if (!File.Exists(fbtoolPath))
                {
                    throw new Exception("File does not exists: " + fbtoolPath);
                }

                // Checked here so the dictionary lookup in EnterDownloadMode cannot miss.
                if (!_productMagicNumber.ContainsKey(productName))
                {
                    throw new Exception("Unsupported product: " + productName);
                }

                // Wait until a USB device has been plugged in to the USB port associated with the indicated COM port.
                Stopwatch sw = Stopwatch.StartNew();
                long startTime = sw.ElapsedMilliseconds;

                TaskProperties nextTask = _ftm.GetNextTask(comPort, usbLocation);
                // Polls every 10 ms; timeoutSec 10 gives a 10000 ms limit, about a thousand polls,
                // and timeoutSec 0 throws after the first poll unless the check before the loop
                // already found a task.
                while (nextTask == null)
                {
                    Thread.Sleep(10);

                    nextTask = _ftm.GetNextTask(comPort, usbLocation);

                    if ((sw.ElapsedMilliseconds - startTime) >= (timeoutSec * 1000d))
                    {
                        // Mark the port busy on timeout
                        _ftm.SetPortStatus(comPort, PORT_STATUS.PORT_BUSY, usbLocation);
                        throw new Exception("Error: Timeout, no device detected within " + timeoutSec + " sec.");
                    }
                }

                // Enter download mode and retrieve unique serial number (fserial), required in future flashing operations.
                DeviceSN = EnterDownloadMode(nextTask, productName, workingDir);

                // EnterDownloadMode swallows its own errors and returns an empty string, so a
                // failed fbtool run or an unresolved instance ID becomes a reported error here.
                if (string.IsNullOrEmpty(DeviceSN))
                {
                    throw new Exception("Error: failed to retrieve SN.");
                }
            }
            catch (Exception e)
            {
                // The indexer overwrites, so a port keeps only its latest message.
                _errorMsgDict[origComPort] = e.Message;
            }

            return DeviceSN;
        }

        /// <summary>
        /// The flash runs on a pool task, but Result blocks, so the caller still waits for the
        /// script to end and receives its exit code or -1.
        /// </summary>
        public int FlashImage(string deviceSN, string flashScriptsPath, string flashArgs="")
        {
            Task<int> execFlashTask = Task<int>.Factory.StartNew(() => FlashImageWithPy(deviceSN, flashScriptsPath, flashArgs));
            return (execFlashTask.Result);
        }

        /// <summary>
        /// Reads PRODUCT, COM, WorkingDir, TIMEOUT and UsbLocation, plus FlashToolPath and
        /// FlashArgs when flashing, from input such as 'PRODUCT=X|COM=3|TIMEOUT=20'.
        /// </summary>
        public string DORVOLIO_Function(string parametersIn, bool flashImage = false)
        {
            string product = GetValue(parametersIn, "PRODUCT");
            string comPort = GetValue(parametersIn, "COM");
            string workingDir = GetValue(parametersIn, "WorkingDir");
            string errMsg;

            string timeoutStr = GetValue(parametersIn, "TIMEOUT");
            string usbLocation = GetValue(parametersIn, "UsbLocation");
            // A missing TIMEOUT keeps 10 seconds; one present but not an integer returns at once
            // without touching any port.
            int timeout = 10;
            if (!string.IsNullOrEmpty(timeoutStr) && !int.TryParse(timeoutStr, out timeout))
            {
                return "Error: invalid TIMEOUT value.";
            }

            string deviceSN = "";
            errMsg = WaitForDevice(out deviceSN, product, comPort, workingDir, timeout, usbLocation);

            // Flashing runs only when a serial came back; with several ports the joined 'SN1+SN2'
            // string is what gets passed.
            if (flashImage && !string.IsNullOrEmpty(deviceSN))
            {
                string flashToolPath = GetValue(parametersIn, "FlashToolPath");
                string flashArgs = GetValue(parametersIn, "FlashArgs");
                // Any non-zero result, including -1 for a missing script, appends a flashing error
                // after the wait errors.
                if (FlashImage(deviceSN, flashToolPath, flashArgs) != 0)
                {
                    errMsg = errMsg + "Error: flashing failed. ";
                }
            }

            return errMsg;
        }

        /// <summary>
        /// Splits on '|' and then '=', returning the trimmed value of the first pair whose trimmed
        /// key matches ignoring case; a missing key or a pair without '=' gives an empty string,
        /// and 'A=b=c' gives 'b'.
        /// </summary>
        private string GetValue(string parameters, string key)
        {
            string[] pairs = parameters.Split('|');
            string value = "";
            for (int i = 0; i < pairs.Length; i++)
            {
                string[] keyValue = pairs[i].Split('=');

                if (keyValue[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase)
                    && keyValue.Length > 1)
                {
                    value = keyValue[1].Trim();
                    break;
                }
            }

            return value;
        }

        /// <summary>
        /// Query for Device Serial Number (fserial). Returns the fsn of the new USB device attached, or empty-string if failed to do so.
        /// </summary>
        /// <param name="cmdResp"></param>
        /// <returns></returns>
        private string GetDeviceSN(string cmdResp, string comPort)
        {
            // Takes each non-empty line's text before the first tab as a serial; every one in
            // DEVICE_NEW state is marked waiting and bound to the port, and the last such serial
            // is returned.
            string deviceSN = "";

            if (!string.IsNullOrEmpty(cmdResp))
            {
                string[] outputLines = cmdResp.Split('\n');
                foreach (var outputLine in outputLines)
                {
                    if (!string.IsNullOrEmpty(outputLine))
                    {
                        var device_serial = outputLine.Split('\t')[0];
                        if (_ftm.GetDeviceStatus(device_serial) == DEVICE_STATUS.DEVICE_NEW)
                        {
                            deviceSN = device_serial;
                            _ftm.SetDeviceStatus(deviceSN, DEVICE_STATUS.DEVICE_WAIT_FLASH);
                            _ftm.SetPortDevice(comPort, deviceSN, "");
                        }
                    }
                }
            }

            return deviceSN;
        }

        /// <summary>
        /// Uses the service's stored instance ID for the location, querying for one when that is
        /// empty, and takes the text after the last backslash as the serial.
        /// </summary>
        private string GetUSBDeviceSN(string comPort, string deviceLocation)
        {
            string usbDeviceSN = "";
            try
            {
                string instanceID = _usbService.GetUSBDeviceInstanceID(deviceLocation);
                if (string.IsNullOrEmpty(instanceID))
                {
                    instanceID = _usbService.QueryUSBDeviceInstanceID(deviceLocation);
                }

                // A null instance ID throws here, and the catch below turns that into an empty
                // serial.
                if (instanceID.Length > 0)
                {
                    // An ID such as 'USB\VID_X&PID_Y\ABC123' gives 'ABC123'; a last part that
                    // itself contains '&' is lower-cased.
                    usbDeviceSN = instanceID.Substring(instanceID.LastIndexOf('\\') + 1);
                    if (!string.IsNullOrEmpty(usbDeviceSN))
                    {
                        if (usbDeviceSN.IndexOf('&') >= 0)
                        {
                            usbDeviceSN = usbDeviceSN.ToLower();
                        }
                        _ftm.SetDeviceStatus(usbDeviceSN, DEVICE_STATUS.DEVICE_WAIT_FLASH);
                    }
                    // The port is bound to the result even when the serial is empty.
                    _ftm.SetPortDevice(comPort, usbDeviceSN, deviceLocation);
                }
            }
            catch (Exception)
            {
            }

            return usbDeviceSN;
        }

        /// <summary>
        /// Merely enter download mode for a device via fbtool
        /// </summary>
        /// <param name="tp"></param>
        /// <param name="productName"></param>
        /// <param name="workingDir"></param>
        /// <returns></returns>
        private string EnterDownloadMode(TaskProperties tp, string productName, string workingDir = null)
        {
            string usbDeviceSN = "";

            try
            {
                // An unknown product throws here and the catch turns it into an empty result.
                string productNumber = _productMagicNumber[productName];

                string shellOutput = "";
                string output;
                string errMessage;
                // fbtool receives the COM port, the device location and the product string, e.g.
                // 'COM5 <location> <product string>'; only a zero return leads to the serial
                // lookup.
                if (ShellExecutor.RunCmd(FBTOOL_EXE, tp.COMPort + " " + tp.DeviceLocation + " " + productNumber, out output, out errMessage, out shellOutput, workingDir, 15, true) == 0)
                {
                    // Wait to give OS enough time to update USB records in registry
                    Thread.Sleep(1000);
                    usbDeviceSN = GetUSBDeviceSN(tp.COMPort, tp.DeviceLocation);
                }

                if (!string.IsNullOrEmpty(usbDeviceSN))
                {
                    // Repeats the status already set in GetUSBDeviceSN for any non-empty serial.
                    _ftm.SetDeviceStatus(usbDeviceSN, DEVICE_STATUS.DEVICE_WAIT_FLASH);
                }
            }
            catch (Exception)
            {
            }

            return usbDeviceSN;
        }

        /// <summary>
        /// Returns the script's exit code, or -1 when the serial number or script is missing or the
        /// run throws.
        /// </summary>
        private int FlashImageWithPy(string deviceSN, string flashScriptsPath, string args="")
        {
            int ret = -1;

            try
            {
                if (string.IsNullOrEmpty(deviceSN))
                {
                    throw new Exception("Error: Empty or null device SN.");
                }

                if (!File.Exists(flashScriptsPath))
                {
                    throw new Exception("Error: File does not exists: " + flashScriptsPath);
                }

                // Extra arguments follow the serial, so args 'x y' with serial ABC123 gives
                // '--fserial ABC123 x y'.
                string arguments = "--fserial " + deviceSN;
                if (!string.IsNullOrEmpty(args))
                {
                    arguments = arguments + " " + args;
                }
                ret = ShellExecutor.RunExe(flashScriptsPath, arguments, 0, false, true);
                // The status becomes DEVICE_FLASH_DONE whatever the exit code, provided RunExe
                // returns without throwing.
                _ftm.SetDeviceStatus(deviceSN, DEVICE_STATUS.DEVICE_FLASH_DONE);
            }
            catch (Exception)
            {
            }

            return ret;
        }
    }
}
