using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace PrilaTecTests
{
    /// <summary>
    /// Each job run through PrilaTec as a test station joins it, on the stand-ins in stubs/: a
    /// device is plugged in by writing its file into the device folder while the call waits. The
    /// services are static and shared, so the tests run one at a time, CleanUp's last.
    /// </summary>
    [TestCaseOrderer("PrilaTecTests.CleanUpLast", "PrilaTec.Tests")]
    public class PrilaTecTests
    {
        private static readonly string DeviceFolder = Environment.GetEnvironmentVariable("PRILATEC_DEVICES") ?? "/tmp/prilatec-devices";

        private static readonly string StubsFolder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs"));

        private readonly PrilaTec.PrilaTec _prilaTec = new PrilaTec.PrilaTec();

        public PrilaTecTests()
        {
            Directory.CreateDirectory(DeviceFolder);
            foreach (string file in Directory.GetFiles(DeviceFolder))
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Writes the file of a device on the COM port, as it is in its first mode, a second from
        /// now, from a thread of its own so that the waits started meanwhile get pool threads.
        /// </summary>
        private static Task PlugInLater(string port, string serial)
        {
            return Task.Factory.StartNew(() =>
            {
                Thread.Sleep(1000);
                string next = Path.Combine(DeviceFolder, "." + port);
                File.WriteAllText(next,
                    "InstanceID=USB\\VID_05C6&PID_9091&MI_00\\7&" + port + "&0&0000\n" +
                    "HardwareID=USB\\VID_05C6&PID_9091&MI_00\nClass=Ports\n" +
                    "FriendlyName=USB Serial Device (" + port + ")\nDeviceDesc=USB Serial Device\n" +
                    "Location=Port_#000" + port.Substring(3) + ".Hub_#0002\nPortName=" + port + "\nSerial=" + serial + "\n");
                File.Move(next, Path.Combine(DeviceFolder, port), true);
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// A flash script that writes its arguments to the returned path's ".args" file and exits
        /// with exitCode.
        /// </summary>
        private static string WriteFlashScript(int exitCode)
        {
            string script = Path.Combine(Path.GetTempPath(), "flash-" + Guid.NewGuid().ToString("N") + ".sh");
            File.WriteAllText(script, "#!/bin/sh\necho \"$@\" > \"$0.args\"\nexit " + exitCode + "\n");
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return script;
        }

        [Fact]
        public void WaitForDevice_ReturnsTheSerialNumberOfEachPluggedInDevice()
        {
            string deviceSN;
            Task plugIn = PlugInLater("COM5", "ABC123");
            Assert.Equal("", _prilaTec.WaitForDevice(out deviceSN, "Rook", "COM5", StubsFolder, 10));
            Assert.Equal("ABC123", deviceSN);
            plugIn.Wait();

            Task plugInBoth = Task.WhenAll(PlugInLater("COM6", "5&2B&0&1"), PlugInLater("COM5", "DEF456"));
            Assert.Equal("", _prilaTec.WaitForDevice(out deviceSN, "Rook", "5+COM6", StubsFolder, 10));
            Assert.Equal("DEF456+5&2b&0&1", deviceSN);
            plugInBoth.Wait();
        }

        [Fact]
        public void WaitForDevice_ReturnsItsMessageAndNoSerialNumberOnError()
        {
            string deviceSN;
            string emptyFolder = Directory.CreateTempSubdirectory().FullName;

            Assert.Equal("Unsupported product: Nokia ", _prilaTec.WaitForDevice(out deviceSN, "Nokia", "COM5", StubsFolder, 1));
            Assert.Equal("", deviceSN);

            Assert.Equal("File does not exists: " + Path.Combine(emptyFolder, "fbtool.exe") + " ", _prilaTec.WaitForDevice(out deviceSN, "Rook", "COM5", emptyFolder, 1));
            Assert.Equal("", deviceSN);

            Assert.Equal("Error: Timeout, no device detected within 1 sec. ", _prilaTec.WaitForDevice(out deviceSN, "Rook", "COM5", StubsFolder, 1));
            Assert.Equal("", deviceSN);

            Assert.Equal("Error: COM port and USB location mismatch.", _prilaTec.WaitForDevice(out deviceSN, "Rook", "COM5+COM6", StubsFolder, 1, "Port_#0005.Hub_#0002"));
            Assert.Equal("", deviceSN);
        }

        [Fact]
        public void FlashImage_PassesTheSerialNumberAndArgumentsAndReturnsTheExitCode()
        {
            string script = WriteFlashScript(3);

            Assert.Equal(3, _prilaTec.FlashImage("ABC123", script, "--image a.bin"));
            Assert.Equal("--fserial ABC123 --image a.bin\n", File.ReadAllText(script + ".args"));

            Assert.Equal(-1, _prilaTec.FlashImage("ABC123", script + ".missing"));
        }

        [Fact]
        public void DORVOLIO_Function_WaitsForTheDeviceAndFlashesIt()
        {
            string script = WriteFlashScript(0);
            Task plugIn = PlugInLater("COM5", "XYZ789");

            string parameters = "PRODUCT=Rook|COM=COM5|WorkingDir=" + StubsFolder + "|TIMEOUT=10|FlashToolPath=" + script + "|FlashArgs=--image b.bin";
            Assert.Equal("", _prilaTec.DORVOLIO_Function(parameters, true));
            Assert.Equal("--fserial XYZ789 --image b.bin\n", File.ReadAllText(script + ".args"));
            plugIn.Wait();

            plugIn = PlugInLater("COM5", "XYZ790");
            Assert.Equal("Error: flashing failed. ", _prilaTec.DORVOLIO_Function(parameters.Replace(script, script + ".missing"), true));
            plugIn.Wait();

            Assert.Equal("Error: invalid TIMEOUT value.", _prilaTec.DORVOLIO_Function("PRODUCT=Rook|COM=COM5|TIMEOUT=ten"));
        }

        [Fact]
        public void CleanUp_StopsTheUsbWatch()
        {
            string deviceSN;
            _prilaTec.CleanUp();
            Task plugIn = PlugInLater("COM5", "ABC123");

            Assert.Equal("Error: Timeout, no device detected within 2 sec. ", _prilaTec.WaitForDevice(out deviceSN, "Rook", "COM5", StubsFolder, 2));
            Assert.Equal("", deviceSN);
            plugIn.Wait();
        }
    }

    /// <summary>
    /// Runs CleanUp's test last, since the USB watch it stops is shared by the whole run.
    /// </summary>
    public class CleanUpLast : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            return testCases.OrderBy(testCase => testCase.TestMethod.Method.Name == nameof(PrilaTecTests.CleanUp_StopsTheUsbWatch));
        }
    }
}
