/*
 * Builds a two-element DfuSe file byte by byte and drives FirmwareUpdate with it, checking
 * parsing, device search and full updates. Update subscribes to OnFirmwareUpdateProgress, deletes
 * any earlier dfu-flash.bin, starts the update and blocks until an event reports failure or 100
 * percent. The tests then check the collected events and the flash image left in dfu-flash.bin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Text;
using System.Threading;
using BEAM.DFU;
using Xunit;

namespace BEAM.Tests
{
    /// <summary>
    /// The firmware update through FirmwareUpdate as the window uses it, against stubs/DFU, with
    /// DfuSe files of two elements built here.
    /// </summary>
    public class FirmwareUpdateTests
    {
        /// <summary>
        /// The elements sit 0x2800 = 10240 bytes apart, so the flashed image holds 3000 data bytes,
        /// a 7240-byte gap, then 500 more.
        /// </summary>
        private const uint FirstAddress = 0x08000000;
        private const uint SecondAddress = 0x08002800;
        private static readonly byte[] FirstData = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
        private static readonly byte[] SecondData = Enumerable.Range(0, 500).Select(i => (byte)(i + 3)).ToArray();

        /// <summary>
        /// A DfuSe file (UM0391) with one target holding both elements.
        /// </summary>
        private static string WriteDfuFile()
        {
            var elements = new MemoryStream();
            // Each element is a 4-byte address, a 4-byte length and the data: 3008 + 508 = 3516
            // bytes.
            foreach (var (address, data) in new[] { (FirstAddress, FirstData), (SecondAddress, SecondData) })
            {
                elements.Write(BitConverter.GetBytes(address));
                elements.Write(BitConverter.GetBytes(data.Length));
                elements.Write(data);
            }
            // Target prefix: signature, alternate setting 0, a four-byte 1, a zeroed 255-byte
            // name, the elements' length and count, 274 bytes in all.
            var target = new MemoryStream();
            target.Write(Encoding.ASCII.GetBytes("Target"));
            target.WriteByte(0);
            target.Write(BitConverter.GetBytes(1));
            target.Write(new byte[255]);
            target.Write(BitConverter.GetBytes((int)elements.Length));
            target.Write(BitConverter.GetBytes(2));
            elements.WriteTo(target);

            var file = new MemoryStream();
            file.Write(Encoding.ASCII.GetBytes("DfuSe"));
            file.WriteByte(0x01);
            // The image size covers the 11-byte prefix and the target, 11 + 274 + 3516 = 3801, but
            // not the suffix.
            file.Write(BitConverter.GetBytes((int)(11 + target.Length)));
            file.WriteByte(1);
            target.WriteTo(file);
            // Suffix values in the order ParseDFU_File returns them as productVersionId, productId
            // and vendorId.
            file.Write(BitConverter.GetBytes((ushort)0x2200));
            file.Write(BitConverter.GetBytes((ushort)0xDF11));
            file.Write(BitConverter.GetBytes((ushort)0x0483));
            file.Write(BitConverter.GetBytes((ushort)0x011A));
            file.Write(Encoding.ASCII.GetBytes("UFD"));
            file.WriteByte(16);
            // The inverted CRC covers every earlier byte and ends the 16-byte suffix, making the
            // file 3817 bytes.
            file.Write(BitConverter.GetBytes(~Crc32.HashToUInt32(file.ToArray())));

            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, file.ToArray());
            return path;
        }

        private static List<FirmwareUpdateProgressEventArgs> Update(bool isDFUDevice, string path)
        {
            var update = new FirmwareUpdate(isDFUDevice);
            var events = new List<FirmwareUpdateProgressEventArgs>();
            var done = new ManualResetEventSlim();
            update.OnFirmwareUpdateProgress += (s, e) => { events.Add(e); if (e.Failed || e.Percentage == 100) done.Set(); };
            // Removing the flash file first keeps a previous run's image from satisfying the
            // checks that follow.
            File.Delete("dfu-flash.bin");
            update.UpdateFirmware(path, false, 3);
            // A 40-second timeout fails the test instead of hanging it.
            Assert.True(done.Wait(40000), "the update did not end");
            return events;
        }

        [Fact]
        public void ParseGivesTheSuffixIdsAndRefusesAChangedFile()
        {
            string path = WriteDfuFile();
            ushort vendorId = 0, productId = 0, productVersionId = 0;
            Assert.True(new FirmwareUpdate(true).ParseDFU_File(path, ref vendorId, ref productId, ref productVersionId));
            Assert.Equal((0x0483, 0xDF11, 0x2200), (vendorId, productId, productVersionId));

            byte[] bytes = File.ReadAllBytes(path);
            // Offset 400 falls in the first element's data, which starts at 11 + 274 + 8 = 293, so
            // the CRC no longer matches.
            bytes[400] ^= 1;
            File.WriteAllBytes(path, bytes);
            Assert.False(new FirmwareUpdate(true).ParseDFU_File(path, ref vendorId, ref productId, ref productVersionId));
        }

        [Fact]
        public void SearchFindsTheDeviceInDFUMode()
        {
            Assert.Equal(new[] { "BEAM DFU (stub00001)" }, new FirmwareUpdate(true).SearchDFUDevices());
        }

        [Fact]
        public void UpdatingADFUDeviceFlashesEveryElement()
        {
            List<FirmwareUpdateProgressEventArgs> events = Update(true, WriteDfuFile());

            // No event may fail, and each must carry Index 3, the value passed as the third
            // argument of UpdateFirmware.
            Assert.DoesNotContain(events, e => e.Failed || e.Index != 3);
            Assert.Equal("____________________", events.Last().Message);
            Assert.Equal(100, events.Last().Percentage);
            Assert.DoesNotContain(events.Take(events.Count - 1), e => e.Percentage >= 100);

            byte[] flash = File.ReadAllBytes("dfu-flash.bin");
            // The image spans from the first address to the end of the second element, 10240 + 500
            // = 10740 bytes, with the gap expected as 0xFF.
            Assert.Equal(SecondAddress - FirstAddress + SecondData.Length, (uint)flash.Length);
            Assert.Equal(FirstData, flash.Take(FirstData.Length));
            Assert.All(flash.Skip(FirstData.Length).Take((int)(SecondAddress - FirstAddress) - FirstData.Length), b => Assert.Equal(0xFF, b));
            Assert.Equal(SecondData, flash.Skip((int)(SecondAddress - FirstAddress)));
        }

        [Fact]
        public void UpdatingACOMDeviceAsksItToEnterDFUModeFirst()
        {
            List<FirmwareUpdateProgressEventArgs> events = Update(false, WriteDfuFile());

            Assert.Equal("enter_DFU", events.First().Message);
            Assert.Equal("____________________", events.Last().Message);
            Assert.DoesNotContain(events, e => e.Failed);
        }

        [Fact]
        public void ABadFileFailsOnceAndFlashesNothing()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "not a DfuSe file");

            // Single requires exactly one event: the failure, reported below 100 percent.
            var failure = Update(false, path).Single();
            Assert.True(failure.Failed);
            Assert.True(failure.Percentage < 100);
            Assert.False(File.Exists("dfu-flash.bin"));
        }
    }
}
