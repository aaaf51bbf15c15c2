/*
 * Checks IDeviceCommunication against a SimulatedSlsDevice whose storage is a temporary folder,
 * with a second folder standing for the PC. Each test lays out files in these folders, claims the
 * device, runs one operation and then reads the folders directly. The tests expect an .epq file on
 * the PC to equal the device file without the leading Header bytes. xUnit makes a new instance per
 * test, so every test gets fresh folders, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Distributor.Communication;
using Distributor.Models;
using SlsSimulator;
using Xunit;

namespace Tests
{
    public class DistributorTests : IDisposable
    {
        private const string Vin = "1FTFW1ET5DFC10312";
        private static readonly byte[] Header = { 0x01, 0x02, 0x14, 0x38, 0x36, 0x31, 0x30, 0x30, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20 };
        private static readonly byte[] Pec = { 0x01, 0x05, 0x14, 0x77, 0x88 };
        private readonly string folder = Device.NewFolder();
        private readonly string pc = Device.NewFolder();

        public void Dispose()
        {
            Directory.Delete(this.folder, true);
            Directory.Delete(this.pc, true);
        }

        /// <summary>
        /// Each call activates a new communication object on a new simulated device over the same
        /// folder, so a later Claim sees what an earlier one wrote; the test fails here if Activate
        /// refuses.
        /// </summary>
        private IDeviceCommunication Claim(string prettyName = "CTS3")
        {
            var communication = Device.Di.New<IDeviceCommunication>();
            Assert.True(communication.Activate(Device.Attach(new SimulatedSlsDevice(this.folder, prettyName))));
            return communication;
        }

        private string OnDevice(params string[] path)
        {
            return Path.Combine(new[] { this.folder }.Concat(path).ToArray());
        }

        [Fact]
        public void ClaimsOnlyCsAndCtsDevices()
        {
            this.Claim();
            // The default pretty name CTS3 in Claim is accepted, and SLS2 must be refused.
            Assert.False(Device.Di.New<IDeviceCommunication>().Activate(Device.Attach(new SimulatedSlsDevice(this.folder, "SLS2"))));
        }

        [Fact]
        public async Task ReadsDeviceInfo()
        {
            // Only this folder should appear in Vins: the second VIN-shaped folder has no
            // stock.pec, and SHORTNAME has one but must still be left out.
            Directory.CreateDirectory(OnDevice(Vin));
            File.WriteAllBytes(OnDevice(Vin, "stock.pec"), Pec);
            Directory.CreateDirectory(OnDevice("2FTFW1ET5DFC10312"));
            Directory.CreateDirectory(OnDevice("SHORTNAME"));
            File.WriteAllBytes(OnDevice("SHORTNAME", "stock.pec"), Pec);
            // The test ties Is87x00Device to this empty config.php, and deleting it below turns
            // the flag false.
            Directory.CreateDirectory(OnDevice("UIResources"));
            File.WriteAllText(OnDevice("UIResources", "config.php"), "");

            var info = await this.Claim().GetDeviceInfo();
            // The test sets no serial or firmware version, so these are the simulator's own
            // values.
            Assert.Equal("SLS0000001", info.SerialNumber);
            Assert.Equal("1.0", info.FirmwareVersion);
            Assert.Equal(new[] { Vin }, info.Vins);
            Assert.True(info.FirmwareUpToDate);
            Assert.True(info.Is87x00Device);

            // An .epq file in the VIN folder must make FirmwareUpToDate false.
            File.WriteAllBytes(OnDevice(Vin, "old.epq"), Pec);
            File.Delete(OnDevice("UIResources", "config.php"));
            info = await this.Claim().GetDeviceInfo();
            Assert.False(info.FirmwareUpToDate);
            Assert.False(info.Is87x00Device);
        }

        [Fact]
        public async Task SavesAStockFileByItsHeader()
        {
            Directory.CreateDirectory(OnDevice(Vin));
            // Because the stock file starts with Header, saving it as .epq must drop Header and
            // keep only Pec, and saving it as .pec must be refused.
            File.WriteAllBytes(OnDevice(Vin, "stock.pec"), Header.Concat(Pec).ToArray());
            var communication = this.Claim();
            var states = new List<string>();
            await communication.GetStockFile(Vin, Path.Combine(this.pc, "s.epq"), (state, percent) => states.Add(state));
            Assert.Equal(Pec, File.ReadAllBytes(Path.Combine(this.pc, "s.epq")));
            // Distinct, because the callback may report the same state several times with
            // different percentages.
            Assert.Equal(new[] { "Reading stock", "Saving file" }, states.Distinct());
            await Assert.ThrowsAsync<ArgumentException>(() => communication.GetStockFile(Vin, Path.Combine(this.pc, "s.pec")));

            // Without Header the rule reverses: .pec is saved unchanged and .epq is refused.
            File.WriteAllBytes(OnDevice(Vin, "stock.pec"), Pec);
            await communication.GetStockFile(Vin, Path.Combine(this.pc, "s.pec"));
            Assert.Equal(Pec, File.ReadAllBytes(Path.Combine(this.pc, "s.pec")));
            await Assert.ThrowsAsync<ArgumentException>(() => communication.GetStockFile(Vin, Path.Combine(this.pc, "t.epq")));

            // A file that starts with neither the Header nor the Pec bytes is refused too.
            File.WriteAllBytes(OnDevice(Vin, "stock.pec"), new byte[] { 0x02, 0x02, 0x14 });
            await Assert.ThrowsAsync<ArgumentException>(() => communication.GetStockFile(Vin, Path.Combine(this.pc, "u.pec")));
        }

        [Fact]
        public async Task WritesLevelFilesAndTheirNames()
        {
            Directory.CreateDirectory(OnDevice(Vin));
            File.WriteAllText(OnDevice(Vin, "Level_1.pec"), "old");
            File.WriteAllBytes(Path.Combine(this.pc, "Towing.epq"), new byte[] { 9, 8, 7 });
            File.WriteAllBytes(Path.Combine(this.pc, "Economy.pec"), Pec);
            var vin = new VinFolder { Name = Vin };
            // Levels are numbered from 1 in sequence order: Towing.epq must become Level_1.pec,
            // replacing its old text, with Header in front of its bytes, and Economy.pec must
            // become Level_2.pec unchanged.
            var levels = new[] { "Towing.epq", "Economy.pec" }.Select(n => new LevelFile { Name = n, FullPath = Path.Combine(this.pc, n), Parent = vin });

            await this.Claim().WriteLevels(Vin, levels);
            Assert.Equal(Header.Concat(new byte[] { 9, 8, 7 }), File.ReadAllBytes(OnDevice(Vin, "Level_1.pec")));
            Assert.Equal(Pec, File.ReadAllBytes(OnDevice(Vin, "Level_2.pec")));
            var names = File.ReadAllText(OnDevice(Vin, "LevelNames.xml"));
            // longname is the file name without its extension and shortname stays empty; Parse
            // fails the test if the file is not well-formed XML.
            Assert.Contains("<level id=\"1\" shortname=\"\" longname=\"Towing\"", names);
            Assert.Contains("<level id=\"2\" shortname=\"\" longname=\"Economy\"", names);
            System.Xml.Linq.XDocument.Parse(names);

            File.Delete(OnDevice(Vin, "LevelNames.xml"));
            // LevelNames.xml must be written even for an empty level list.
            await this.Claim().WriteLevels(Vin, new LevelFile[0]);
            Assert.True(File.Exists(OnDevice(Vin, "LevelNames.xml")));
        }

        [Fact]
        public async Task ClonesAFolderOntoTheDevice()
        {
            Directory.CreateDirectory(Path.Combine(this.pc, "sub"));
            File.WriteAllText(Path.Combine(this.pc, "a.txt"), "new a");
            File.WriteAllText(Path.Combine(this.pc, "sub", "b.txt"), "b");
            File.WriteAllText(Path.Combine(this.pc, "sub", "c.txt"), "c");
            File.WriteAllText(OnDevice("a.txt"), "old a");
            var lines = new List<string>();

            // The count 4 is the number of steps: a.txt, the sub folder and its two files, with
            // creating a folder counted like copying a file; the existing a.txt must be
            // overwritten.
            await this.Claim().CloneImage(this.pc, 4, lines.Add);
            Assert.Equal("new a", File.ReadAllText(OnDevice("a.txt")));
            Assert.Equal("b", File.ReadAllText(OnDevice("sub", "b.txt")));
            Assert.Equal("c", File.ReadAllText(OnDevice("sub", "c.txt")));
            // Copy lines end in ... and folder lines contain Creating folder; each starts with its
            // step as n/4 before the colon.
            var banners = lines.Where(l => l.EndsWith("...") || l.Contains("Creating folder")).ToList();
            Assert.Equal(new[] { "1/4", "2/4", "3/4", "4/4" }, banners.Select(l => l.Split(':')[0]));
            Assert.Contains(banners, l => l.EndsWith(": Creating folder 'sub'"));
            Assert.Contains(banners, l => l.EndsWith(": Copying file 'a.txt'..."));
            Assert.Equal("Done.", lines.Last());
        }
    }
}
