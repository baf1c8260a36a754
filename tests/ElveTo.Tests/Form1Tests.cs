using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElveTo.Tests
{
    public class Form1Tests : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance, and xUnit makes one instance per test, so no test sees
        /// another's files.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly Form1 form;

        public Form1Tests()
        {
            // Outside the bench, the window's search would open the system console, /dev/ttyS0.
            Assert.True(Environment.GetEnvironmentVariable("BENCH_DEVICE") != null, "run the tests through stubs/bench");
            Directory.CreateDirectory(folder);
            form = new Form1();
            form.Show();
        }

        public void Dispose()
        {
            form.Dispose();
            Directory.Delete(folder, true);
        }

        private string Received => Path.Combine(folder, "received.bin");

        private string Firmware(string name, int length)
        {
            string path = Path.Combine(folder, name);
            // Each byte is i*7 plus one for each full 256 bytes, kept as a byte, so the blocks
            // differ: i = 1 gives 7, i = 37 gives 259, kept as 3, and i = 256 gives 1793, kept as
            // 1.
            File.WriteAllBytes(path, Enumerable.Range(0, length).Select(i => (byte)(i * 7 + i / 256)).ToArray());
            return path;
        }

        /// <summary>
        /// Polls for up to 20 seconds, and a timeout returns false, which fails the Assert.True
        /// around it.
        /// </summary>
        private bool Shows(string control, string text) => Bench.WaitFor(() => Bench.Text(form, control).Contains(text));

        [Theory]
        [InlineData("52", "AdvancedRx")]
        [InlineData("53", "NanoRx UFL")]
        public void DetectNamesTheModel(string id, string model)
        {
            using (new Device(id, Received))
            {
                Assert.True(Shows("SerialOutBox", model + " connected"));
                Assert.Equal(model + " ready for firmware", Bench.Text(form, "lblRestarted"));
            }
        }

        [Fact]
        public void DeviceInNormalFirmwareRestartsAndIsFound()
        {
            using (new Device("65", Received, "--normal"))
            {
                Assert.True(Shows("lblRestarted", "Hardware found, restarted to accept new firmware. Reconnecting..."));
                Assert.True(Shows("lblRestarted", "V3 TX ready for firmware"));
            }
        }

        [Fact]
        public void NothingFoundSearchesAgain()
        {
            Assert.True(Shows("SerialOutBox", "Nothing found"));
            // With no device, the search reports nothing, and that message is later replaced by a
            // new search.
            Assert.True(Bench.WaitFor(() => !Bench.Text(form, "SerialOutBox").Contains("Nothing found")));
            Assert.StartsWith("Searching for DalteNo hardware", Bench.Text(form, "SerialOutBox"));
        }

        [Fact]
        public void SelectLoadsAnyFileAndNamesItsKind()
        {
            string path = Firmware("fw.V3Tx", 300);
            Bench.Select(form, path);
            Assert.Contains("Firmware file loaded\nSize: 300 bytes", Bench.Text(form, "SerialOutBox"));
            Assert.Equal("V3Tx firmware selected", Bench.Text(form, "lblFirmwareVersion"));
            Assert.Equal("File selected: " + path, Bench.Text(form, "infoLbl"));
            Bench.Select(form, Firmware("firmware", 200));
            Assert.Contains("Firmware file loaded\nSize: 200 bytes", Bench.Text(form, "SerialOutBox"));
        }

        [Fact]
        public void UploadSendsTheWholeFileAndClosesThePort()
        {
            using (new Device("52", Received))
            {
                string path = Firmware("fw.MicroRx", 1000);
                Assert.True(Shows("lblRestarted", "AdvancedRx ready for firmware"));
                Bench.Select(form, path);
                ((Button)form.Controls["uploadFirmwareBtn"]).PerformClick();
                Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(Received));
                Assert.EndsWith("Successfull update\nReceiver restarted\n\n", Bench.Text(form, "SerialOutBox"));
                Assert.Contains("Please make sure hardware is connected", Bench.UploadToMessageBox(form));
            }
        }

        [Fact]
        public void UploadResendsARejectedPacketAndNeedsAFile()
        {
            using (new Device("52", Received, "--garble"))
            {
                string path = Firmware("fw.MicroRx", 100);
                Assert.True(Shows("lblRestarted", "AdvancedRx ready for firmware"));
                Assert.Contains("Please make sure hardware is connected\nand firmware file selected", Bench.UploadToMessageBox(form));
                Assert.DoesNotContain("responding", Bench.Text(form, "SerialOutBox"));
                Bench.Select(form, path);
                ((Button)form.Controls["uploadFirmwareBtn"]).PerformClick();
                Assert.Contains("Crc error, resending...", Bench.Text(form, "SerialOutBox"));
                Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(Received));
            }
        }

        [Fact]
        public void UploadEndsWhenTheDeviceFallsSilent()
        {
            using (new Device("52", Received, "--silent"))
            {
                Assert.True(Shows("lblRestarted", "AdvancedRx ready for firmware"));
                Bench.Select(form, Firmware("fw.MicroRx", 100));
                // --silent answers the search's handshake at once but holds back the upload's for
                // 30 seconds, so the window must give up first.
                Assert.Contains("No answer from the hardware,\nplease restart the update", Bench.UploadToMessageBox(form));
            }
        }
    }
}
