/*
 * Tests the GNSS board upgrade from archive to flashing tool. Each test builds an upgrade archive
 * holding only a BD entry and unpacks it with UpgradeSpark. It then hands the MainForm's serial
 * port and the spark, by reference, to UpgradeBD.RunBDUpgrade. Run holds this whole sequence, so
 * the three facts differ only in the firmware content and in whether the tool file is present.
 * Results are read from UpgradeBD's error code and tool process, and from the spark's failure
 * flag.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;
using SPARKUpgrade;
using Xunit;

namespace LoaderTests
{
    /// <summary>
    /// The GNSS board upgrade through the flashing tool's stand-in, built beside the tests.
    /// </summary>
    public class UpgradeBDTests
    {
        static UpgradeBD Run(string firmware, out UpgradeSpark spark)
        {
            spark = new UpgradeSpark();
            string file = TestLoader.UpgradeFile("BD=bd.bin,5.3", "bd.bin", firmware);
            string folder = TestLoader.NewFolder();
            // Unpacking must succeed here, so a later failure can only come from the board upgrade
            // itself.
            Assert.Equal(UpgradeSpark.SPARKFirmwareState.OK, spark.ProcessSPARKFirmware(file, folder));
            spark.UpgradeSPARKFilePath = folder;
            spark.initBDUpgradeSPARKFileName();
            UpgradeBD bd = new UpgradeBD();
            // The form is shown only to get a serial port built as the program builds it, and it
            // is disposed once RunBDUpgrade returns.
            using (Form form = TestLoader.ShowForm())
            {
                SerialPort port = TestLoader.Field<SerialPort>(form, "serialPort_com");
                bd.RunBDUpgrade(port, false, ref spark);
            }
            return bd;
        }

        [Fact]
        public void BoardFirmwareIsFlashedByTheTool()
        {
            UpgradeSpark spark;
            UpgradeBD bd = Run("board firmware", out spark);

            Assert.Equal(0, bd.BdUpgradeErrorCode);
            // The tool's process is expected to have ended by the time RunBDUpgrade returns.
            Assert.True(bd.BdProcess.HasExited);
            Assert.False(spark.UpgradeFailed);
        }

        [Fact]
        public void MissingToolFailsBeforeTheReceiver()
        {
            // The tool is moved aside, not deleted, and the finally block puts it back so later
            // tests still find it.
            string tool = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, UpgradeBD.FlashToolFileName);
            File.Move(tool, tool + ".away");
            try
            {
                UpgradeSpark spark;
                UpgradeBD bd = Run("board firmware", out spark);

                Assert.Equal(-1, bd.BdUpgradeErrorCode);
                Assert.True(spark.UpgradeFailed);
            }
            finally
            {
                File.Move(tool + ".away", tool);
            }
        }

        [Fact]
        public void EmptyFirmwareFailsInTheTool()
        {
            UpgradeSpark spark;
            UpgradeBD bd = Run("", out spark);

            // Expecting a code other than 0 and other than -1 separates a tool that ran and
            // rejected the empty file from the missing-tool case.
            Assert.NotEqual(0, bd.BdUpgradeErrorCode);
            Assert.NotEqual(-1, bd.BdUpgradeErrorCode);
            Assert.True(spark.UpgradeFailed);
        }
    }
}
