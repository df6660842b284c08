using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;

namespace SPARKUpgrade
{
    /// <summary>
    /// Upgrades the GNSS board (BD) through the outside flashing tool, which ships beside the
    /// loader's exe and opens the serial port itself.
    /// </summary>
    public class UpgradeBD
    {
        public const string FlashToolFileName = "BDFlashTool.exe";

        /// <summary>
        /// The flashing tool's exit code: 0 on success, -1 when the tool could not be started, so
        /// nothing reached the receiver.
        /// </summary>
        private int bdUpgradeErrorCode;
        public int BdUpgradeErrorCode
        {
            get { return bdUpgradeErrorCode; }
            set { bdUpgradeErrorCode = value; }
        }

        private Process bdProcess;
        public Process BdProcess
        {
            get { return bdProcess; }
            set { bdProcess = value; }
        }

        /// <summary>
        /// Runs the flashing tool on the current firmware of spark and waits for it. The port must
        /// already be closed: only its name is handed on.
        /// </summary>
        public void RunBDUpgrade(SerialPort port, bool monitor, ref UpgradeSpark spark)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FlashToolFileName);
            startInfo.Arguments = "--port " + port.PortName
                + " --file \"" + Path.Combine(spark.UpgradeSPARKFilePath, spark.UpgradeSPARKFileName) + "\""
                + (monitor ? " --monitor" : "");
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            try
            {
                bdProcess = Process.Start(startInfo);
                bdProcess.WaitForExit();
                bdUpgradeErrorCode = bdProcess.ExitCode;
            }
            catch (Exception)
            {
                bdUpgradeErrorCode = -1;
            }
            if (bdUpgradeErrorCode != 0)
                spark.UpgradeFailed = true;
        }
    }
}
