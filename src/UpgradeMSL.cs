/*
 * Follows the main unit's bootloader through the text received on the port. Stars go out until the
 * banner appears, and the banner triggers one ERASE. The "program..." reply loads the firmware
 * named by spark and sends its first line, each "Next" sends the following one, and "End" drops
 * the lines. The lines and both counters are shared by these steps and are reset only on
 * "program...". Failures only set spark.UpgradeFailed.
 */
using System;
using System.IO;
using System.IO.Ports;
using SPARKUpgrade;

namespace SPARKUpgradeMSL
{
    /// <summary>
    /// Upgrades the main unit (MSL) through its text bootloader: stars until the bootloader
    /// answers, the erase request, then the firmware's S-records one a line, each acknowledged by
    /// "Next", up to "End" after the last one.
    /// </summary>
    public class UpgradeMSL
    {
        /// <summary>
        /// SetDataReceived returns SPARKDetected on the first banner, Start once the lines are
        /// loaded and the first is sent, End on "End", and None for everything else, errors
        /// included.
        /// </summary>
        public enum UpgradeState
        {
            None,
            SPARKDetected,
            Start,
            End
        }

        /// <summary>
        /// Set on the first banner so that the banner answering each later star does not send ERASE
        /// again; nothing in this class clears it.
        /// </summary>
        private bool enterInBootloader;
        public bool EnterInBootloader
        {
            get { return enterInBootloader; }
            set { enterInBootloader = value; }
        }

        /// <summary>
        /// Lines sent so far, which is also the index of the next line to send.
        /// </summary>
        private int lineCount;
        public int LineCount
        {
            get { return lineCount; }
            set { lineCount = value; }
        }

        private int totalLineCount;
        public int TotalLineCount
        {
            get { return totalLineCount; }
            set { totalLineCount = value; }
        }

        /// <summary>
        /// The MSL firmware's lines, read whole when programming starts.
        /// </summary>
        private string[] mslUpgradeFile;

        public void SendAStar(SerialPort port)
        {
            if (port.IsOpen)
                port.Write("*");
        }

        /// <summary>
        /// With the lines dropped, a later "Next" makes SendNextLine mark the upgrade failed.
        /// </summary>
        public void CloseMSLUpgradeFile()
        {
            mslUpgradeFile = null;
        }

        /// <summary>
        /// Follows one line of the bootloader, or the pairs "Erase complete" and "program...",
        /// "Next" and "End", handed on whole. "End" is looked for before "Next".
        /// </summary>
        public UpgradeState SetDataReceived(string text, SerialPort port, ref UpgradeSpark spark, TextWriter log)
        {
            // Checked first, so a chunk holding "End" ends programming whatever else it holds;
            // UpgradeFailed is left as it is.
            if (text.Contains("End"))
            {
                CloseMSLUpgradeFile();
                spark.UpgradeIsRunning = false;
                if (log != null)
                    log.WriteLine(DateTime.Now.ToLongTimeString() + ": End of MSL programming, " + lineCount + " lines sent");
                return UpgradeState.End;
            }
            if (text.Contains("Error"))
            {
                spark.UpgradeFailed = true;
                if (log != null)
                    log.WriteLine(DateTime.Now.ToLongTimeString() + ": Bootloader error at line " + lineCount + ": " + text.Trim());
                return UpgradeState.None;
            }
            if (text.Contains("program..."))
            {
                try
                {
                    // If the read fails, nothing is sent and the counters keep their old values.
                    mslUpgradeFile = File.ReadAllLines(Path.Combine(spark.UpgradeSPARKFilePath, spark.UpgradeSPARKFileName));
                }
                catch (Exception ex)
                {
                    spark.UpgradeFailed = true;
                    if (log != null)
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + ex.Message);
                    return UpgradeState.None;
                }
                totalLineCount = mslUpgradeFile.Length;
                lineCount = 0;
                spark.UpgradeIsRunning = true;
                if (log != null)
                    log.WriteLine(DateTime.Now.ToLongTimeString() + ": Erase complete, programming " + totalLineCount + " lines");
                // The bootloader sends no "Next" before the first record, so that record goes out
                // here.
                SendNextLine(port, spark, log);
                return UpgradeState.Start;
            }
            if (text.Contains("Next"))
            {
                SendNextLine(port, spark, log);
                return UpgradeState.None;
            }
            // Acts on the first banner only; later banners fall through to None.
            if (text.Contains("Bootloader") && !enterInBootloader)
            {
                enterInBootloader = true;
                if (log != null)
                    log.WriteLine(DateTime.Now.ToLongTimeString() + ": Bootloader detected, erase requested");
                if (port.IsOpen)
                    port.WriteLine("ERASE");
                return UpgradeState.SPARKDetected;
            }
            return UpgradeState.None;
        }

        private void SendNextLine(SerialPort port, UpgradeSpark spark, TextWriter log)
        {
            // Covers a "Next" before any lines were loaded or after End, and a bootloader asking
            // for more lines than the file has. With a 3-line file, the third "Next" finds
            // lineCount 3 equal to the length and fails the upgrade without writing.
            if (mslUpgradeFile == null || lineCount >= mslUpgradeFile.Length)
            {
                spark.UpgradeFailed = true;
                if (log != null)
                    log.WriteLine(DateTime.Now.ToLongTimeString() + ": MSL file ended before the bootloader's End");
                return;
            }
            if (port.IsOpen)
                port.WriteLine(mslUpgradeFile[lineCount]);
            lineCount++;
        }
    }
}
