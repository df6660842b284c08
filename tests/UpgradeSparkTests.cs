/*
 * Tests how UpgradeSpark.ProcessSPARKFirmware unpacks an upgrade archive into a fresh folder and
 * reads its descriptor. Each descriptor line has the form name=file,version. The tests check the
 * detected upgrade type, both versions and the unpacked contents. They check that a later one-part
 * archive clears the other part's version. They also check that non-archives give DecompressFailed
 * and unusable descriptors give ParseFailed.
 */
using System.IO;
using SPARKUpgrade;
using Xunit;
using State = SPARKUpgrade.UpgradeSpark.SPARKFirmwareState;
using Type = SPARKUpgrade.UpgradeSpark.SPARKUpgradeType;

namespace LoaderTests
{
    public class UpgradeSparkTests
    {
        /// <summary>
        /// Built once and shared by the tests; none of them writes to it, and each unpacks it into
        /// its own new folder.
        /// </summary>
        static readonly string BothParts = TestLoader.UpgradeFile("MSL=msl.srec,2.11\nBD=bd.bin,5.3\n",
            "msl.srec", "S9030000FC\n", "bd.bin", "board");

        [Fact]
        public void FileWithBothPartsIsUnpackedAndParsed()
        {
            UpgradeSpark spark = new UpgradeSpark();
            string folder = TestLoader.NewFolder();

            Assert.Equal(State.OK, spark.ProcessSPARKFirmware(BothParts, folder));

            Assert.Equal(Type.MSLAndBD, spark.UpgradeType);
            Assert.Equal("2.11", spark.VersionMSLFW);
            Assert.Equal("5.3", spark.VersionBDFW);
            spark.initMSLUpgradeSPARKFileName();
            // UpgradeSPARKFileName holds whichever part the last init call selected, so the same
            // property reads back first the MSL file and then the BD file.
            Assert.Equal("S9030000FC\n", File.ReadAllText(Path.Combine(folder, spark.UpgradeSPARKFileName)));
            spark.initBDUpgradeSPARKFileName();
            Assert.Equal("board", File.ReadAllText(Path.Combine(folder, spark.UpgradeSPARKFileName)));
        }

        [Theory]
        [InlineData("MSL=msl.srec,2.11", "msl.srec", Type.MSL, "2.11", "")]
        [InlineData("BD=bd.bin,5.3", "bd.bin", Type.BD, "", "5.3")]
        public void FileWithOnePartReplacesTheLastOne(string descriptor, string firmware, Type type, string versionMSL, string versionBD)
        {
            UpgradeSpark spark = new UpgradeSpark();
            // The result is ignored: this call only leaves a both-parts state for the next archive
            // to replace.
            spark.ProcessSPARKFirmware(BothParts, TestLoader.NewFolder());

            Assert.Equal(State.OK, spark.ProcessSPARKFirmware(TestLoader.UpgradeFile(descriptor, firmware, "x"), TestLoader.NewFolder()));

            Assert.Equal(type, spark.UpgradeType);
            Assert.Equal(versionMSL, spark.VersionMSLFW);
            // The absent part's version is expected to be empty, not the one kept from BothParts.
            Assert.Equal(versionBD, spark.VersionBDFW);
        }

        [Fact]
        public void FileThatIsNoArchiveOrNoFileFailsToDecompress()
        {
            string notArchive = Path.Combine(TestLoader.NewFolder(), "upgrade.bin");
            File.WriteAllText(notArchive, "not an archive");

            Assert.Equal(State.DecompressFailed, new UpgradeSpark().ProcessSPARKFirmware(notArchive, TestLoader.NewFolder()));
            // A folder path passed as the upgrade file also counts as a failed decompression.
            Assert.Equal(State.DecompressFailed, new UpgradeSpark().ProcessSPARKFirmware(TestLoader.NewFolder(), TestLoader.NewFolder()));
        }

        /// <summary>
        /// The four cases are: no descriptor entry at all, a descriptor naming a file the archive
        /// lacks, a line with no version, and an empty descriptor. Each must give ParseFailed even
        /// though msl.srec is in the archive.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("MSL=missing.srec,2.11")]
        [InlineData("MSL=msl.srec")]
        [InlineData("")]
        public void FileWithNoUsableDescriptorFailsToParse(string descriptor)
        {
            string file = TestLoader.UpgradeFile(descriptor, "msl.srec", "S9030000FC");

            Assert.Equal(State.ParseFailed, new UpgradeSpark().ProcessSPARKFirmware(file, TestLoader.NewFolder()));
        }
    }
}
