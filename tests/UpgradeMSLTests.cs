using System.IO;
using System.IO.Ports;
using System.Windows.Forms;
using SPARKPCSoftLoader;
using SPARKUpgrade;
using SPARKUpgradeMSL;
using Xunit;
using Command = SPARKCommand.SPARKCommand;

namespace LoaderTests
{
    /// <summary>
    /// The MSL upgrade as the form runs it: reset, stars, then the bootloader's lines handed by the
    /// form's DataReceived handler to UpgradeMSL.SetDataReceived on the window's thread.
    /// </summary>
    public class UpgradeMSLTests
    {
        static void RunUpgrade(MainForm form, string[] records)
        {
            UpgradeSpark spark = TestLoader.Field<UpgradeSpark>(form, "mySparkUpgrade");
            UpgradeMSL msl = TestLoader.Field<UpgradeMSL>(form, "myMSLUpgrade");
            SerialPort port = TestLoader.Field<SerialPort>(form, "serialPort_com");
            string folder = TestLoader.NewFolder();
            // The records are joined with CRLF, including a trailing one, to match the NewLine set
            // on the port below.
            string file = TestLoader.UpgradeFile("MSL=msl.srec,2.11", "msl.srec", string.Join("\r\n", records) + "\r\n");
            Assert.Equal(UpgradeSpark.SPARKFirmwareState.OK, spark.ProcessSPARKFirmware(file, folder));
            spark.UpgradeSPARKFilePath = folder;
            spark.initMSLUpgradeSPARKFileName();
            spark.IsMSLUpgrade = true;

            TestLoader.SetReceiver();
            port.PortName = "COM1";
            port.NewLine = "\r\n";
            Assert.True((bool)TestLoader.Call(form, "CheckOpenCOMPort"));
            Assert.Equal(Command.CommandResultsEnum.OK, TestLoader.Field<Command>(form, "commands").RequestReset(port));
            // One star is sent directly, then timer_sendStar keeps sending them until the
            // bootloader is entered, which must happen within 5 seconds.
            msl.SendAStar(port);
            TestLoader.Field<Timer>(form, "timer_sendStar").Enabled = true;
            Assert.True(TestLoader.RunUntil(() => msl.EnterInBootloader, 5));
            // This wait's result is not asserted. The condition needs at least one counted line,
            // so it cannot pass before the bootloader has started taking records.
            TestLoader.RunUntil(() => msl.LineCount > 0 && (!spark.UpgradeIsRunning || spark.UpgradeFailed), 20);
            TestLoader.Field<Timer>(form, "timer_waitEnd").Enabled = false;
            msl.CloseMSLUpgradeFile();
            port.Close();
        }

        [Fact]
        public void EveryRecordIsProgrammedUpToTheEnd()
        {
            using (MainForm form = TestLoader.ShowForm())
            {
                RunUpgrade(form, TestLoader.MSLRecords(4));

                UpgradeMSL msl = TestLoader.Field<UpgradeMSL>(form, "myMSLUpgrade");
                UpgradeSpark spark = TestLoader.Field<UpgradeSpark>(form, "mySparkUpgrade");
                Assert.Equal("ProMark 700 MSL upgrade nearing completion. Please wait...", TestLoader.Field<Label>(form, "label_upgradeState").Text);
                // Four data records plus the S0 header and the S9 end record make 6 lines, and
                // equal totals mean every line was sent.
                Assert.Equal(6, msl.TotalLineCount);
                Assert.Equal(6, msl.LineCount);
                Assert.False(spark.UpgradeIsRunning);
                Assert.False(spark.UpgradeFailed);
            }
        }

        [Fact]
        public void BadRecordFailsTheUpgrade()
        {
            string[] records = TestLoader.MSLRecords(4);
            // Index 2 is the second data record, after the header and the first data record. Its
            // last character is the checksum's low hex digit, which is switched between 0 and 1 so
            // the checksum no longer matches.
            records[2] = records[2].Substring(0, records[2].Length - 1) + (records[2].EndsWith("0") ? "1" : "0");
            using (MainForm form = TestLoader.ShowForm())
            {
                RunUpgrade(form, records);

                Assert.True(TestLoader.Field<UpgradeSpark>(form, "mySparkUpgrade").UpgradeFailed);
                // The expected count of 3 puts the stop at the corrupted third line.
                Assert.Equal(3, TestLoader.Field<UpgradeMSL>(form, "myMSLUpgrade").LineCount);
            }
        }
    }
}
