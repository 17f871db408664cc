using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BEAM.DFU.Helpers;
using BEAM.FactoryTest;
using BEAM.FactoryTest.Models;
using BEAM.Managers;
using BEAM.Models;
using Xunit;

// The stand-in device and the SerialPort singleton are one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BEAM.Tests
{
    /// <summary>
    /// The device jobs, through the app's own classes as the window joins them, against
    /// stubs/VirtualCOM. Tests that change the device set it back.
    /// </summary>
    public class DeviceTests
    {
        private const int PortNumber = 7;

        /// <summary>
        /// Reads the device as a scan does, with a new manager unless one is given, and waits until
        /// the device has answered the last brightness echo, so that the next job starts on a quiet
        /// port.
        /// </summary>
        private static DeviceManager ReadDevice(DeviceManager manager = null)
        {
            manager = manager ?? new DeviceManager();
            var loaded = new ManualResetEventSlim();
            var echoed = new ManualResetEventSlim();
            SerialPort.DataReceivedHandler echo = (s, e) => { if (e.Data.StartsWith("Brightness set to")) echoed.Set(); };
            manager.LoadDataComplete += (s, e) => loaded.Set();
            // Opening the port here drops what an earlier job left unread.
            manager.UpdateDeviceInfo(new DeviceModel { Name = "BEAM (COM7)", PortName = "COM7", PortNumber = PortNumber, DeviceState = DeviceState.COM });
            SerialPort.Instance.OnDataReceived += echo;
            Assert.True(loaded.Wait(20000), "the device was not read");
            Assert.True(echoed.Wait(5000), "the brightness echo did not come");
            SerialPort.Instance.OnDataReceived -= echo;
            return manager;
        }

        /// <summary>
        /// Starts a job and gives the text that the manager's result event carries.
        /// </summary>
        private static string Result(Action<EventHandler> subscribe, Action job)
        {
            string result = null;
            var done = new ManualResetEventSlim();
            subscribe((s, e) => { result = s as string; done.Set(); });
            job();
            Assert.True(done.Wait(10000), "no result");
            return result;
        }

        private static void SetBrightness(DeviceManager manager, int brightness)
        {
            Result(h => manager.OnBrightnessUpdate += h, () => manager.SetBrightness(brightness));
        }

        [Fact]
        public void ReadingADeviceFillsItsModel()
        {
            DeviceManager manager = ReadDevice();
            manager.Disconnect();
            // A second read on the same manager reads the brightness again instead of setting it.
            DeviceModel device = ReadDevice(manager).CurrentDevice;

            Assert.Equal("BEAM__03A507 (COM7)", device.Name);
            Assert.Equal("00:80:E1:03:A5:07", device.MAC);
            Assert.Equal("PSN0000000000001", device.PSN);
            Assert.Equal("DSN0000000000001", device.DSN);
            Assert.Equal("3", device.BoardID);
            Assert.Equal("Firmware version 1.3.26.0-1017", device.SoftwareVersion);
            Assert.Equal(180, device.Brightness);
            Assert.Equal(11, device.BEAMMenu.Count);
            Assert.Equal("11", device.BEAMMenu[10].ItemNumber);
            Assert.Equal("Enter DFU Mode", device.BEAMMenu[10].ItemName);
        }

        [Fact]
        public void SetMACIsReadBackAndABadValueIsRefused()
        {
            DeviceManager manager = ReadDevice();
            Assert.Equal("", Result(h => manager.OnMACUpdate += h, () => manager.SetMAC("12:34:56")));

            manager = ReadDevice();
            Assert.Equal("00:80:E1:12:34:56", manager.CurrentDevice.MAC);
            Assert.Equal("BEAM__123456 (COM7)", manager.CurrentDevice.Name);
            Assert.Equal("Invalid MAC Address", Result(h => manager.OnMACUpdate += h, () => manager.SetMAC("zz:zz:zz")));
            // A retry after the refusal is handled once, so it is refused again.
            Assert.Equal("Invalid MAC Address", Result(h => manager.OnMACUpdate += h, () => manager.SetMAC("zz:zz:zz")));

            manager = ReadDevice();
            Assert.Equal("00:80:E1:12:34:56", manager.CurrentDevice.MAC);
            Assert.Equal("", Result(h => manager.OnMACUpdate += h, () => manager.SetMAC("03:a5:07")));
        }

        [Fact]
        public void SetPSNAndDSNAreReadBackAndAWrongLengthIsRefused()
        {
            DeviceManager manager = ReadDevice();
            Assert.Equal("", Result(h => manager.OnPSNUpdate += h, () => manager.SetPSN("PSN9999999999999")));
            Assert.Equal("", Result(h => manager.OnDSNUpdate += h, () => manager.SetDSN("DSN9999999999999")));

            manager = ReadDevice();
            Assert.Equal("PSN9999999999999", manager.CurrentDevice.PSN);
            Assert.Equal("DSN9999999999999", manager.CurrentDevice.DSN);
            Assert.Equal("Internal Error", Result(h => manager.OnPSNUpdate += h, () => manager.SetPSN("PSN1")));

            Assert.Equal("", Result(h => manager.OnPSNUpdate += h, () => manager.SetPSN("PSN0000000000001")));
            Assert.Equal("", Result(h => manager.OnDSNUpdate += h, () => manager.SetDSN("DSN0000000000001")));
        }

        [Fact]
        public void SetBrightnessIsReadBack()
        {
            SetBrightness(ReadDevice(), 100);

            DeviceManager manager = ReadDevice();
            Assert.Equal(100, manager.CurrentDevice.Brightness);
            SetBrightness(manager, 180);
        }

        [Fact]
        public void ClearDeviceSetsBrightness222AndTheDeviceLogsInAnew()
        {
            DeviceManager manager = ReadDevice();
            Assert.True(manager.FWVersionsCheck());
            var restarted = new ManualResetEventSlim();
            SerialPort.DataReceivedHandler restart = (s, e) => { if (e.Data == "Bonds deleted, restarting\r\n") restarted.Set(); };
            SerialPort.Instance.OnDataReceived += restart;
            Result(h => manager.OnBrightnessUpdate += h, () => manager.ClearDevice());
            Assert.True(restarted.Wait(5000), "the device did not restart");
            SerialPort.Instance.OnDataReceived -= restart;

            Assert.Equal("BEAM__03A507 (COM7)", ReadDevice().CurrentDevice.Name);
        }

        [Fact]
        public void DeleteImagesReportsEverySlot()
        {
            DeviceManager manager = ReadDevice();
            var lines = new List<string>();
            var done = new ManualResetEventSlim();
            manager.DeleteStatusUpdateHandler += (s, e) =>
            {
                lines.AddRange(s as string[] ?? new[] { (string)s });
                if (lines.Last().StartsWith("Slot 127")) done.Set();
            };
            manager.DeleteImages();
            Assert.True(done.Wait(15000), "erase did not end");
            manager.Disconnect();

            Assert.Equal("Erase started\r\r", lines[0]);
            Assert.Equal(Enumerable.Range(16, 112).Select(n => $"Slot {n} erased"), lines.Skip(1));
        }

        [Fact]
        public void FactoryTestsShowTheDeviceLine()
        {
            ReadDevice();
            Assert.Equal(new[] { "\nTest started", "LED Test: all LEDs on\r", "\r\rTest stopped" }, RunFactoryTest(4, "LED Test"));
            Assert.Equal("Button 1 NOT PRESSED\r", RunFactoryTest(5, "Button 1 Test")[1]);
        }

        [Fact]
        public void FactoryTestsStartedAgainWithoutStopReportEachLineOnceUnderTheirOwnTest()
        {
            ReadDevice();
            var runner = new FactoryTestRunner();
            var messages = new List<TestProgressEventArgs>();
            runner.OnTestProgress += (s, e) => { lock (messages) messages.Add(e); };
            var led = new TestModel { Name = "LED Test", Index = 4 };
            var button = new TestModel { Name = "Button 1 Test", Index = 5 };
            // Each run's thread may start before or after the next run; repeated, both orders come.
            for (int i = 0; i < 20; i++)
            {
                runner.RunTest(led, SerialPort.Instance, PortNumber);
                runner.RunTest(button, SerialPort.Instance, PortNumber);
            }
            Func<Func<TestProgressEventArgs, bool>, int> count = match => { lock (messages) return messages.Count(match); };
            Func<TestModel, int> started = test => count(e => e.Message == "\nTest started" && e.Test == test);
            Assert.True(SpinWait.SpinUntil(() => started(led) + started(button) == 40 && count(e => e.Message.EndsWith("\r")) > 0, 5000), "the tests did not answer");
            Thread.Sleep(300);
            runner.StopTest();

            Assert.Equal((20, 20), (started(led), started(button)));
            // The device runs the first index it gets and ignores the others.
            Assert.Equal(1, count(e => e.Message.EndsWith("\r")));
        }

        private static List<string> RunFactoryTest(int index, string name)
        {
            var runner = new FactoryTestRunner();
            var messages = new List<string>();
            var answered = new ManualResetEventSlim();
            runner.OnTestProgress += (s, e) => { messages.Add(e.Message); if (messages.Count == 2) answered.Set(); };
            runner.RunTest(new TestModel { Name = name, Index = index }, SerialPort.Instance, PortNumber);
            Assert.True(answered.Wait(5000), "the test did not answer");
            runner.StopTest();
            return messages;
        }

        [Fact]
        public void ImageTransferCompletesAndAMissingFileOrARefusalFails()
        {
            ReadDevice();
            var random = new Random(1);
            var images = new List<LoadedImageModel>();
            foreach (int size in new[] { 300, 57 })
            {
                byte[] bytes = new byte[size];
                random.NextBytes(bytes);
                string path = Path.GetTempFileName();
                File.WriteAllBytes(path, bytes);
                images.Add(new LoadedImageModel { Path = path, Name = "image" + images.Count, ID = 100 + (ulong)images.Count });
            }

            List<TestProgressEventArgs> events = Transfer(images);
            Assert.DoesNotContain(events, e => e.Failed);
            Assert.Equal(100, events.Last().Test.Index);
            Assert.Equal("Completed successful", events.Last().Message);
            Assert.DoesNotContain(events.Take(events.Count - 1), e => e.Message == "Completed successful");

            images[1].Path = Path.Combine(Path.GetTempPath(), "missing.jpg");
            events = Transfer(images);
            Assert.True(events.Single().Failed);
            Assert.Contains("image1", events.Single().Message);

            // The device refuses a start with no images.
            events = Transfer(new List<LoadedImageModel>());
            Assert.True(events.Single().Failed);
            Assert.Contains("start of transfer", events.Single().Message);
        }

        private static List<TestProgressEventArgs> Transfer(List<LoadedImageModel> images)
        {
            var transferManager = new ContentPreloadingManager();
            var events = new List<TestProgressEventArgs>();
            var done = new ManualResetEventSlim();
            transferManager.OnTransferProgress += (s, e) => { events.Add(e); if (e.Failed || e.Message == "Completed successful") done.Set(); };
            transferManager.TransferImage(images, SerialPort.Instance, PortNumber, DataTransferConstants.SLIDESHOW, 42, 5);
            Assert.True(done.Wait(20000), "the transfer did not end");
            return events;
        }

        [Fact]
        public void EnterDFUModeLeavesTheDeviceAtItsPasswordPrompt()
        {
            ReadDevice().EnterDFUMode();

            string answer = null;
            var answered = new ManualResetEventSlim();
            SerialPort.DataReceivedHandler handler = (s, e) => { answer = e.Data; answered.Set(); };
            SerialPort.Instance.OnDataReceived += handler;
            SerialPort.Instance.OpenSerialPort(PortNumber);
            SerialPort.Instance.WriteToSerialPort("\r", false);
            Assert.True(answered.Wait(5000), "no answer");
            SerialPort.Instance.OnDataReceived -= handler;
            Assert.Equal("BEAM 0451 password: ", answer);
        }
    }
}
