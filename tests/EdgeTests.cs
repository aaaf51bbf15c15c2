/*
 * Drives the Edge protocol, attached through Device.Attach, against a SimulatedSlsDevice backed by
 * a temporary folder. Each command is checked through the simulator's fields or the folder's
 * files. The failing cases are also covered: a device error, a corrupted acknowledgement and a
 * reply that never comes. xUnit makes a new instance per test, so each test gets its own folder
 * and device, and Dispose deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Devices.Common.Interfaces.Devices;
using Devices.Common.Interfaces.Protocol;
using Devices.Communication.Edge.Exceptions;
using Devices.Communication.Edge.Protocol.Message;
using Devices.Communication.Edge.Toolkit;
using SlsSimulator;
using Xunit;

namespace Tests
{
    public class EdgeTests : IDisposable
    {
        private readonly string folder = Device.NewFolder();
        private readonly SimulatedSlsDevice device;

        public EdgeTests()
        {
            this.device = new SimulatedSlsDevice(this.folder);
        }

        public void Dispose()
        {
            Directory.Delete(this.folder, true);
        }

        /// <summary>
        /// An observer whose details give the pretty name other, used to show that Setup refuses a
        /// device that is not the simulator.
        /// </summary>
        class OtherDevice : IDeviceObserver, IDeviceDetails
        {
            public IDeviceDetails Details { get { return this; } }
            public string PrettyName { get { return "other"; } }
        }

        [Fact]
        public void SetupAttachesOnlySlsDevices()
        {
            var starter = Device.Di.New<IProtocolStarter>();
            Assert.NotNull(Device.Attach(this.device));
            // Setup returns null for the foreign device rather than throwing.
            Assert.Null(starter.Setup(new MemoryStream(), new OtherDevice(), null));
        }

        [Fact]
        public async Task IdentifiesTheDevice()
        {
            this.device.Serial = "SN-42";
            // Six distinct strings, so any swap in how the reply is split into the fields fails
            // the comparison below.
            this.device.Versions = new[] { "p", "f", "c", "nios 2.1", "fn", "msp" };
            var protocol = Device.Attach(this.device);
            Assert.Equal("SN-42", await protocol.GetSerialNumber());
            var versions = await protocol.GetDeviceVersions();
            Assert.Equal(new[] { "p", "f", "c", "nios 2.1", "fn", "msp" },
                new[] { versions.PlatformType, versions.Fpga, versions.Calibration, versions.FirmwareNios, versions.FpgaNios, versions.FirmwareMsp430 });
        }

        [Fact]
        public async Task DisplaysAMessageWithNonAsciiLetters()
        {
            // The dash, umlauts and check mark lie outside ASCII, so the text must get through the
            // message encoding unchanged to match the screen.
            await Device.Attach(this.device).DisplayMessage("Nicht trennen – Größe ✓", "messagewindow");
            Assert.Equal("Nicht trennen – Größe ✓", this.device.Screen);
        }

        [Fact]
        public async Task LoadsRunsAndStopsAnAppWithinTheMaxSize()
        {
            var protocol = Device.Attach(this.device);
            // 600 bytes, with the byte cast wrapping 256 back to 0, so later the same app is too
            // big once MaxAppSize is 100.
            var app = Enumerable.Range(0, 600).Select(i => (byte)i).ToArray();
            await protocol.LoadApp("File", app);
            await protocol.ExecApp("File");
            Assert.Equal(app, this.device.Apps["File"]);
            Assert.Equal("File", this.device.RunningApp);
            await protocol.StopApp();
            Assert.Null(this.device.RunningApp);

            this.device.MaxAppSize = 100;
            // Over the limit, LoadApp must throw InvalidOperationException and store nothing under
            // the name.
            await Assert.ThrowsAsync<InvalidOperationException>(() => protocol.LoadApp("Big", app));
            Assert.False(this.device.Apps.ContainsKey("Big"));
        }

        [Fact]
        public async Task ReadsAFileInPartsWithProgress()
        {
            Directory.CreateDirectory(Path.Combine(this.folder, "logs"));
            // 1000 bytes, enough that the read comes back in several parts, so more than one
            // progress report is expected, the last at 100.
            var data = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(Path.Combine(this.folder, "logs", "a.bin"), data);
            var progress = new System.Collections.Generic.List<int>();
            var protocol = Device.Attach(this.device);
            Assert.Equal(data, await protocol.ReadFile("/logs/a.bin", progress.Add));
            Assert.True(progress.Count > 1);
            Assert.Equal(100, progress.Last());

            // A root a.bin with other content checks that logs/a.bin is resolved against the
            // current directory and not reduced to its file name.
            File.WriteAllText(Path.Combine(this.folder, "a.bin"), "root");
            await protocol.ChangeDirectory("/");
            Assert.Equal(data, await protocol.ReadFile("logs/a.bin"));
        }

        [Fact]
        public async Task WritesAFileInPacketsWithProgress()
        {
            var data = Enumerable.Range(0, 1000).Select(i => (byte)(i * 3)).ToArray();
            var progress = new System.Collections.Generic.List<int>();
            var protocol = Device.Attach(this.device);
            await protocol.WriteFile("/b.bin", data, progress.Add);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(this.folder, "b.bin")));
            // Four reports, rounded down: with 256-byte packets, for instance, 256, 512 and 768 of
            // 1000 bytes give 25.6, 51.2 and 76.8, and the last short packet reaches 100.
            Assert.Equal(new[] { 25, 51, 76, 100 }, progress);

            Directory.CreateDirectory(Path.Combine(this.folder, "sub"));
            await protocol.WriteFile("sub/b.bin", new byte[] { 1 });
            Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(Path.Combine(this.folder, "sub", "b.bin")));
        }

        [Fact]
        public async Task DeletesAFile()
        {
            File.WriteAllText(Path.Combine(this.folder, "gone.txt"), "x");
            var protocol = Device.Attach(this.device);
            await protocol.DeleteFile("/gone.txt");
            Assert.False(File.Exists(Path.Combine(this.folder, "gone.txt")));

            Directory.CreateDirectory(Path.Combine(this.folder, "sub"));
            File.WriteAllText(Path.Combine(this.folder, "sub", "gone.txt"), "x");
            // The root file of the same name must survive, so the relative path cannot be matched
            // by file name alone.
            File.WriteAllText(Path.Combine(this.folder, "gone.txt"), "kept");
            await protocol.DeleteFile("sub/gone.txt");
            Assert.False(File.Exists(Path.Combine(this.folder, "sub", "gone.txt")));
            Assert.True(File.Exists(Path.Combine(this.folder, "gone.txt")));
        }

        [Fact]
        public async Task SetsThenGetsFileInfoInDosTwoSecondSteps()
        {
            File.WriteAllBytes(Path.Combine(this.folder, "info.bin"), new byte[5]);
            var protocol = Device.Attach(this.device);
            // Times are kept in two-second steps as in DOS file times: 45 seconds halves to 22,
            // which reads back as 44.
            var set = await protocol.SetFileInfo("/info.bin", new DateTime(2024, 3, 15, 10, 20, 45), new FileInfoSecurity { Flags = 1 });
            Assert.True(set.CreationTimeSet && set.SecuritySet);
            var info = await protocol.GetFileInfo("/info.bin");
            Assert.Equal(new DateTime(2024, 3, 15, 10, 20, 44), info.Creation);
            Assert.Equal(5u, info.FileSize);
            Assert.Equal(1u, info.Security.Flags);
        }

        [Fact]
        public async Task CreatesChangesToAndRemovesDirectories()
        {
            var protocol = Device.Attach(this.device);
            await protocol.CreateDirectory("/a");
            await protocol.CreateDirectory("/a/b");
            // Backslashes are accepted, but the current directory is reported with forward
            // slashes.
            await protocol.ChangeDirectory("\\a\\b");
            Assert.Equal("/a/b", await protocol.GetCurrentDirectory());
            await protocol.ChangeDirectory("..");
            Assert.Equal("/a", await protocol.GetCurrentDirectory());
            await protocol.RemoveDirectory("/a/b");
            Assert.False(Directory.Exists(Path.Combine(this.folder, "a", "b")));
            await Assert.ThrowsAsync<ProteusCommunicationException>(() => protocol.ChangeDirectory("/a/b"));
        }

        [Fact]
        public async Task ListsByDosMask()
        {
            Directory.CreateDirectory(Path.Combine(this.folder, "1FTFW1ET5DFC10312"));
            File.WriteAllText(Path.Combine(this.folder, "stock.pec"), "s");
            File.WriteAllText(Path.Combine(this.folder, "a.epq"), "a");
            File.WriteAllText(Path.Combine(this.folder, "B.EPQ"), "b");
            var protocol = Device.Attach(this.device);

            // *. matches only names without an extension, which here is the VIN folder alone,
            // since every file has one.
            var folders = (await protocol.ListDirectory("*.")).ToList();
            Assert.Equal("1FTFW1ET5DFC10312", Assert.Single(folders).Filename);
            Assert.True(folders[0].IsDirectory);
            // Matching ignores case, so *.epq also finds B.EPQ; the sort only fixes the order for
            // comparison.
            Assert.Equal(new[] { "a.epq", "B.EPQ" }, (await protocol.ListDirectory("*.epq")).Select(f => f.Filename).OrderBy(n => n));
            var stock = Assert.Single(await protocol.ListDirectory("stock.pec"));
            Assert.False(stock.IsDirectory);
            Assert.Equal(1u, stock.FileSize);
            // A mask that matches nothing yields null, not an empty list.
            Assert.Null(await protocol.ListDirectory("*.php"));
        }

        [Fact]
        public async Task ListsAnEntryWhoseNameRunsOverSeveralReplies()
        {
            // A 204-character name, long enough that its entry must be put together from several
            // replies; z.txt checks that listing carries on correctly after it.
            var name = new string('n', 200) + ".txt";
            File.WriteAllText(Path.Combine(this.folder, name), "x");
            File.WriteAllText(Path.Combine(this.folder, "z.txt"), "x");
            var names = (await Device.Attach(this.device).ListDirectory("*.txt")).Select(f => f.Filename);
            Assert.Equal(new[] { name, "z.txt" }, names.OrderBy(n => n));
        }

        [Fact]
        public async Task StimulatedReadLetsTheDeviceBeReadAfterTheNextWrite()
        {
            var protocol = Device.Attach(this.device);
            // StimulateRead before any command must not upset the next exchange, so the serial
            // read right after still matches.
            protocol.StimulateRead();
            Assert.Equal("SLS0000001", await protocol.GetSerialNumber());
        }

        [Fact]
        public async Task ReadingAMissingFileFailsWithTheDevicesError()
        {
            // The simulator's refusal of a missing file must surface as ProteusCommandException.
            await Assert.ThrowsAsync<ProteusCommandException>(() => Device.Attach(this.device).ReadFile("/missing.bin"));
        }

        /// <summary>
        /// Flips every bit of the byte at offset 7 in writes whose third byte is 0x2C, before the
        /// simulator handles them; the test below expects WriteFile then to fail with a CRC
        /// mismatch on packet 1.
        /// </summary>
        class CorruptingDevice : SimulatedSlsDevice
        {
            public CorruptingDevice(string folder) : base(folder) { }

            public override void Write(byte[] buffer, int offset, int count)
            {
                if (buffer[offset + 2] == 0x2C)
                    buffer[offset + 7] ^= 0xFF;
                base.Write(buffer, offset, count);
            }
        }

        [Fact]
        public async Task AWriteFailsWhenAPacketAckCarriesAnotherCrc()
        {
            var protocol = Device.Attach(new CorruptingDevice(this.folder));
            var e = await Assert.ThrowsAsync<ProteusCommunicationException>(() => protocol.WriteFile("/c.bin", new byte[10]));
            Assert.Contains("CRC did not match on packet 1", e.Message);
        }

        [Fact]
        public async Task ACommandThatNothingAnswersTimesOut()
        {
            // Setup gets an empty MemoryStream in place of the device's stream, so no reply ever
            // arrives and the command must end in TimeoutException; the device serves only as the
            // observer.
            var protocol = Device.Di.New<IProtocolStarter>().Setup(new MemoryStream(), this.device, null);
            await Assert.ThrowsAsync<TimeoutException>(() => protocol.GetSerialNumber());
        }
    }
}
