/*
 * Runs a firmware upgrade of a device on a serial port from a WinForms window. The user picks a
 * .bin upgrade file and a COM port, and both are remembered in the current user's registry. Start
 * unpacks the file into a temp folder, checks the link, shows the current and new versions, and
 * then runs an MSL phase, a BD phase, or MSL followed by BD. The MSL phase is driven by text lines
 * from the serial DataReceived handler, passed to the UI thread and into UpgradeMSL, while the BD
 * phase and the final reboot check run on BackgroundWorkers. A one-second timer_waitEnd polls the
 * UpgradeIsRunning and UpgradeFailed flags of the shared upgrade object to switch phases or time
 * out, and timer_upgradeProgress fills a 100-step bar split per upgrade type.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Win32;
using SPARKCommand;
using SPARKUpgrade;
using SPARKUpgradeMSL;

namespace SPARKPCSoftLoader
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Registry key under HKEY_CURRENT_USER holding the "path", "name" and "port" values, read
        /// at load and rewritten when the user picks a file or a port.
        /// </summary>
        const string SubKeyUpgradeFile = "Software\\GARVIRO\\PM700";
        /// <summary>
        /// Registry key holding the log folder ("path") and log file name ("name"); if it is
        /// missing at load, it is created with a default under the temp folder.
        /// </summary>
        const string SubKeyLog = "Software\\GARVIRO\\PM700Log";
        const string LogFileRegName = "PM700Loader.log";
        const string UpgradeUserFolder = "PM700";
        const string LogFileRegFolder = "PM700Log";
        /// <summary>
        /// Progress timer intervals in milliseconds. In the MSL phase the interval only sets how
        /// often the bar is recomputed from line counts; in the BD and reboot phases the bar gains
        /// one step per tick, so the interval sets its speed.
        /// </summary>
        const int timerIntervalMSL_MSLBD = 10000;
        const int timerIntervalMSL_MSL = 1000;
        /// <summary>
        /// 25 MSL reboot steps at 2400 ms take 60000 ms, the same span as
        /// TimeOutPM700RebootMSLUpgrade.
        /// </summary>
        int timerIntervalReboot_MSL = 2400;
        /// <summary>
        /// Progress-bar step budgets; each upgrade type's set adds up to the bar's 100 steps: MSL
        /// only 75 + 25, MSL and BD 12 + 68 + 20, BD only 76 + 24.
        /// </summary>
        const int progressBarElementsMSL_MSLBD = 12;
        /// <summary>
        /// Fixed reboot waits in milliseconds, slept on worker threads: 60 s after an MSL upgrade,
        /// both before the BD phase and before the final check, and 240 s after a BD upgrade.
        /// </summary>
        const int TimeOutPM700RebootMSLUpgrade = 60000;
        const int TimeOutPM700RebootBDUpgrade = 240000;
        const int progressBarElementsBD_MSLBD = 68;
        const int progressBarElementsBD_BD = 76;
        const int progressBarElementsReboot_BDMSL = 20;
        const int progressBarElementsReboot_BD = 24;
        const int progressBarElementsMSL_MSL = 75;
        const int progressBarElementsMSL_Reboot = 25;
        /// <summary>
        /// In the MSL-then-BD case, 68 BD steps at 15000 ms take 1020 s, and 20 reboot steps at
        /// 12000 ms take 240000 ms, matching TimeOutPM700RebootBDUpgrade.
        /// </summary>
        int timerIntervalBD_MSLBD = 15000;
        int timerIntervalReboot_MSLBD = 12000;
        /// <summary>
        /// BD only: 76 steps at 12631 ms take about 960 s, and 24 reboot steps at 12500 ms take 300
        /// s.
        /// </summary>
        int timerIntervalBD_BD = 12631;
        int timerIntervalReboot_BD = 12500;

        /// <summary>
        /// Phase shown by the progress bar. An MSL-only run goes MSL then MSLReboot, a combined run
        /// goes MSL, BD, BDReboot, and a BD-only run goes BD then BDReboot. It is reset to None at
        /// Start and when the end check completes.
        /// </summary>
        public enum UpgradeStatesEnum { None, MSL, MSLReboot, BD, BDReboot };

        /// <summary>
        /// Upgrade-file object passed by ref to myMSLUpgrade.SetDataReceived and
        /// myBDUpgrade.RunBDUpgrade. Its UpgradeIsRunning, UpgradeFailed and WaitReboot flags are
        /// what timer_waitEnd polls to follow the run, and its UpgradeType picks the path through
        /// every handler.
        /// </summary>
        SPARKUpgrade.UpgradeSpark mySparkUpgrade = new UpgradeSpark();
        UpgradeBD myBDUpgrade = new UpgradeBD();
        SPARKUpgradeMSL.UpgradeMSL myMSLUpgrade = new UpgradeMSL();
        /// <summary>
        /// While this object's CommandStatus is Sent, the DataReceived handler routes incoming
        /// bytes to it instead of the text buffer.
        /// </summary>
        SPARKCommand.SPARKCommand commands = new SPARKCommand.SPARKCommand();

        /// <summary>
        /// Parts of Application.ProductVersion split on '.', used in the window title and in the
        /// first log line of each run.
        /// </summary>
        string[] version;
        string upgradeSPARKFileName = "";
        /// <summary>
        /// Defaults that are written to the registry when the key does not exist yet.
        /// </summary>
        string upgradeSPARKFilePath = "C:\\";
        string portName = "COM1";
        string temporaryFolder = "";
        string LogFileName = "";
        string LogFilePath = "";
        /// <summary>
        /// Received text not yet cut into lines. It is only touched by the DataReceived handler on
        /// the serial thread.
        /// </summary>
        string messageSpark = "";
        string errorMessage = "";
        /// <summary>
        /// Set when the user accepts Rescue mode after a failed connection. The next Start then
        /// skips the connection check, version dialog, battery check and reset, and gives a 10 s
        /// power-button countdown. It is cleared when the MSL upgrader reports End.
        /// </summary>
        bool rescueMode = false;
        /// <summary>
        /// Countdown in seconds, decremented once per second by timer_powerButtonPressed while
        /// waiting for the bootloader.
        /// </summary>
        int counterBootloader = 0;
        /// <summary>
        /// One-second ticks left before timer_waitEnd reports a timeout: 300 for the MSL phase,
        /// 1500 for BD only, and 1800 for the BD phase after MSL.
        /// </summary>
        int counterEndUpgrade = 0;
        /// <summary>
        /// Cycles through 0, 1 and 2 to animate one, two or three dots on the status label.
        /// </summary>
        int counterEndUpgradeDisplay = 0;
        /// <summary>
        /// Opened on the first Start, kept for later runs in the same session, and closed when the
        /// form closes.
        /// </summary>
        TextWriter log = null;
        /// <summary>
        /// Results written by background workers and read on the UI thread after they end: the end
        /// check's failure flag, and the connection check's outcome and exception text.
        /// </summary>
        bool endUpgradeStatusError = false;
        string checkCOMPortExceptionString = "";
        bool checkCOMPortStatus = false;

        UpgradeStatesEnum progressUpgradeStates = UpgradeStatesEnum.None;
        /// <summary>
        /// Monitor flag copied from commands after the break request and handed to RunBDUpgrade.
        /// </summary>
        bool monitor;
        
        public MainForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Restores the remembered file, folder and port from the registry, or creates the key with
        /// the defaults. It sets the log location the same way, fills the port list and leaves the
        /// progress bar hidden.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            // Get software version
            version = Application.ProductVersion.Split('.');
            if (version.Length>=3)
                this.Text = this.Text + " V" + version[0] + "." + version[1] + "." + version[2];
            // Retrieving upgrade info in the registry
            RegistryKey rk = Registry.CurrentUser.OpenSubKey(SubKeyUpgradeFile);
            if (rk != null)
            {
                upgradeSPARKFilePath = (string)rk.GetValue("path", 0);
                upgradeSPARKFileName = (string)rk.GetValue("name", 0);
                portName = (string)rk.GetValue("port", 0);
            }
            else
            {
                // On first run the key is created and the defaults are stored, so the later
                // OpenSubKey calls for writing find it.
                rk = Registry.CurrentUser.CreateSubKey(SubKeyUpgradeFile);
                rk.SetValue("path", upgradeSPARKFilePath);
                rk.SetValue("name", upgradeSPARKFileName);
                rk.SetValue("port", portName);
            }
            rk.Close();
            // The file dialog opens in the remembered folder, and the label shows the remembered
            // file name.
            openFileDialog_UpgradeFile.InitialDirectory = upgradeSPARKFilePath;
            label_upgradeFile.Text = upgradeSPARKFileName;

            // Retrieving log info in the registry
            RegistryKey rl = Registry.CurrentUser.OpenSubKey(SubKeyLog);
            if (rl != null)
            {
                LogFilePath = (string)rl.GetValue("path", 0);
                LogFileName = (string)rl.GetValue("name", 0);
            }
            else
            {
                // The default log folder is a LogFileRegFolder subfolder of the user's temp path.
                LogFilePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), LogFileRegFolder);
                LogFileName = LogFileRegName;
                rl = Registry.CurrentUser.CreateSubKey(SubKeyLog);
                rl.SetValue("path", LogFilePath);
                rl.SetValue("name", LogFileRegName);
            }
            if (rl != null)
                rl.Close();

            // Get the COM port from registry
            UpdatePortList();

            // The bar and its timer stay off until a phase start turns them on.
            timer_upgradeProgress.Enabled = false;
            progressBar_upgrade.Visible = false;
            progressBar_upgrade.Style = ProgressBarStyle.Continuous;
            progressUpgradeStates = UpgradeStatesEnum.None;
        }

        /// <summary>
        /// Turns the Start, port and Browse inputs on or off together. They are off during a run,
        /// so the Application.DoEvents loop in Start cannot let the user start a second run or
        /// change the port.
        /// </summary>
        void EnableGUI(bool enable)
        {
            button_start.Enabled = enable;
            comboBox_Port.Enabled = enable;
            button_upgradeFile.Enabled = enable;
        }

        /// <summary>
        /// when start button is pressed
        /// </summary>
        private void buttonStart_Click(object sender, EventArgs e)
        {
            // reentrance check
            if (timer_sendStar.Enabled) return;

            // Clears what a previous run left behind: both labels, the end-check failure flag, the
            // connection status and the progress phase.
            label_upgradeState.Text = "";
            label_powerWarn.Text = "";
            label_powerWarn.ForeColor = Color.Red;
            endUpgradeStatusError = false;
            checkCOMPortStatus = false;

            progressUpgradeStates = UpgradeStatesEnum.None;

            // Select the port. With none selected, the port keeps its name, which UpdatePortList
            // has already taken as the remembered port.
            if (comboBox_Port.SelectedItem != null)
                serialPort_com.PortName = (string)comboBox_Port.SelectedItem;
            // Text lines from the device are split on CR LF.
            serialPort_com.NewLine = "\r\n";
            commands.Initialize();

            // Inputs stay disabled until one of the exit paths below, or a later handler, calls
            // EnableGUI(true).
            EnableGUI(false);


            // creation of the upgrade folder
            try
            {
                // The upgrade file is unpacked into the UpgradeUserFolder subfolder of the temp
                // path; if building that path throws, the temp path itself is used.
                temporaryFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), UpgradeUserFolder);
            }
            catch
            {
                // when tmp folder is filled or inacessable use temp
                temporaryFolder = System.IO.Path.GetTempPath();
            }
            // The folder is deleted with its content and then recreated, so files from an earlier
            // run do not mix with the new ones. If the delete fails, the run stops.
            if (System.IO.Directory.Exists(temporaryFolder))
            {
                try
                {
                    System.IO.Directory.Delete(temporaryFolder, true);
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(ex.Message, "ProMark 700 Loader error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    label_upgradeState.Text = "";
                    label_powerWarn.Text = "";
                    EnableGUI(true);
                    return;
                }
            }
            try
            {
                System.IO.Directory.CreateDirectory(temporaryFolder);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message, "ProMark 700 Loader error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                label_upgradeState.Text = "";
                label_powerWarn.Text = "";
                EnableGUI(true);
                return;
            }
            // Checked again after CreateDirectory. The message points the user to an open Explorer
            // window on the folder.
            if (!System.IO.Directory.Exists(temporaryFolder))
            {
                System.Windows.Forms.MessageBox.Show(
                    "Fail to create the temporary folder. If you have a Windows Explorer opened on " + temporaryFolder + ", please close it and retry.",
                    "ProMark 700 Loader error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                label_upgradeState.Text = "";
                label_powerWarn.Text = "";
                EnableGUI(true);
                return;
            }

            // creation of the log file
            if (log == null)
            {
                // Log setup runs only while log is null, so the folder checks and file creation
                // happen on the first Start of a session.
                if (!System.IO.Directory.Exists(LogFilePath))
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(LogFilePath);
                    }
                    catch (Exception ex)
                    {
                        System.Windows.Forms.MessageBox.Show(ex.Message, "ProMark 700 Loader error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        label_upgradeState.Text = "";
                        label_powerWarn.Text = "";
                        EnableGUI(true);
                        return;
                    }
                }
                if (!System.IO.Directory.Exists(LogFilePath))
                {
                    System.Windows.Forms.MessageBox.Show(
                        "Fail to create the log folder. If you have a Windows Explorer opened on " + LogFilePath + ", please close it and retry.",
                        "ProMark 700 Loader error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    label_upgradeState.Text = "";
                    label_powerWarn.Text = "";
                    EnableGUI(true);
                    return;
                }
                try
                {
                    // A StreamWriter on a path creates the file or overwrites an existing one, so
                    // each session starts a fresh log.
                    log = new StreamWriter(System.IO.Path.Combine(LogFilePath, LogFileName));
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show("Fail to create the log file: " + ex.Message, "ProMark 700 Loader error",
                        MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    label_upgradeState.Text = "";
                    label_powerWarn.Text = "";
                    EnableGUI(true);
                    return;
                }

                if (log == null)
                {
                    System.Windows.Forms.MessageBox.Show("Fail to create the log file", "ProMark 700 Loader error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    label_upgradeState.Text = "";
                    label_powerWarn.Text = "";
                    EnableGUI(true);
                    return;
                }
            }
            // Each run begins its log section with the date, time and program version.
            if (log != null)
                log.WriteLine(DateTime.Now.ToString() + " V" + version[0] + "." + version[1] + "." + version[2]);

            // Get upgrade SPARK and BD files from the SPARK Upgrade file
            SPARKUpgrade.UpgradeSpark.SPARKFirmwareState decompress_state =
                mySparkUpgrade.ProcessSPARKFirmware(System.IO.Path.Combine(upgradeSPARKFilePath, upgradeSPARKFileName), temporaryFolder);
            // ProcessSPARKFirmware unpacks the chosen file into temporaryFolder. Only a
            // decompression or parse failure stops the run here; any other state continues.
            switch (decompress_state)
            {
                case SPARKUpgrade.UpgradeSpark.SPARKFirmwareState.DecompressFailed:
                    errorMessage = "Fail to decompress ProMark 700 Firmware";
                    if (log != null)
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                    System.Windows.Forms.MessageBox.Show(errorMessage, "ProMark 700 Loader error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    label_upgradeState.Text = "";
                    label_powerWarn.Text = "";
                    EnableGUI(true);
                    return;
                case SPARKUpgrade.UpgradeSpark.SPARKFirmwareState.ParseFailed:
                    errorMessage = "Fail to parse ProMark 700 Firmware";
                    if (log != null)
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                    System.Windows.Forms.MessageBox.Show(errorMessage, "ProMark 700 Loader error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    label_upgradeState.Text = "";
                    label_powerWarn.Text = "";
                    EnableGUI(true);
                    return;
                default:
                    if (log != null)
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": Parsing OK.");
                    break;
            }

            // Normal mode checks the connection first. Rescue mode skips it, because the device is
            // expected to be started into its bootloader by hand.
            if (!rescueMode)
            {
                // Check if the SPARK has started
                label_upgradeState.Text = "Connecting to ProMark 700";
                // CheckOpenCOMPort can take several seconds (1.5 s plus up to three tries), so it
                // runs on a worker while this loop pumps window messages until the worker stops.
                backgroundWorker_CheckCOMPort.RunWorkerAsync();
                do
                    Application.DoEvents();
                while (backgroundWorker_CheckCOMPort.IsBusy);

                // On success, CheckOpenCOMPort leaves the port open for the commands below.
                if (!checkCOMPortStatus)
                {
                    // A non-empty exception text means opening or using the port threw, and its
                    // message is shown as is.
                    if (checkCOMPortExceptionString.Length != 0)
                    {
                        if (log != null)
                            log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + checkCOMPortExceptionString);
                        System.Windows.Forms.MessageBox.Show(checkCOMPortExceptionString, "ProMark 700 Loader error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        label_upgradeState.Text = "";
                        label_powerWarn.Text = "";
                        EnableGUI(true);
                        return;
                    }
                    // A BD-only file offers no Rescue mode. With an MSL part, the user may switch
                    // to Rescue mode and must press Start again.
                    if (mySparkUpgrade.UpgradeType == SPARKUpgrade.UpgradeSpark.SPARKUpgradeType.BD)
                    {
                        errorMessage = "Communication with ProMark700 has failed.\r\nPlease, check that:\r\n    - your ProMark700 is started.\r\n    - your communication link is working.\r\n    - your ProMark700 is not running the receiver start-up sequence (autotest phase).\r\nIf all the conditions are met, you may try again.";
                        if (log != null)
                            log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                        System.Windows.Forms.MessageBox.Show(errorMessage, "ProMark 700 Loader error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        label_upgradeState.Text = "";
                        label_powerWarn.Text = "";
                    }
                    else
                    {
                        errorMessage = "Communication with ProMark700 has failed.\r\nPlease, check that:\r\n    - your ProMark700 is started.\r\n    - communication link is working.\r\n    - your ProMark700 is not running the receiver start-up sequence (autotest phase).\r\nIf all the conditions are met, you may continue the upgrade in Rescue mode by clicking Yes (follow the instructions).\r\nIf there is a connection issue, click No.";
                        if (log != null)
                            log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                        DialogResult dr = System.Windows.Forms.MessageBox.Show(errorMessage, "ProMark 700 Loader error", MessageBoxButtons.YesNo);
                        if (dr == DialogResult.Yes)
                        {
                            if (log != null)
                                log.WriteLine(DateTime.Now.ToLongTimeString() + ": Enable the Rescue mode");
                            rescueMode = true;
                            // rescueMode stays set, so the next Start skips the connection check
                            // and opens the port directly.
                            label_upgradeState.Text = "To enter the Rescue mode, please press start while holding the power button depressed for 10s.";
                        }
                        else
                        {
                            label_upgradeState.Text = "";
                            label_powerWarn.Text = "";
                        }
                    }
                    EnableGUI(true);
                    //  Close the COM port
                    if (serialPort_com.IsOpen)
                    {
                        serialPort_com.Close();
                    }
                    return;
                }
            }

            // Rescue mode opens the port here because the check was skipped; in normal mode it is
            // already open.
            if (rescueMode)
            {// Open the COM port
                try
                {
                    serialPort_com.Open();
                }
                catch (Exception ex)
                {
                    if (log != null)
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + ex.Message);
                    System.Windows.Forms.MessageBox.Show(ex.Message, "ProMark 700 Loader error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    label_upgradeState.Text = "";
                    label_powerWarn.Text = "";
                    EnableGUI(true);
                    return;
                }
            }

            if (log != null)
                log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + serialPort_com.PortName + " opened.");

            if (!rescueMode)
            {
                //  Request BREAKRETS
                if (log != null)
                    log.WriteLine(DateTime.Now.ToLongTimeString() + ": Breakrets requested");
                SPARKCommand.SPARKCommand.CommandResultsEnum commandResult;
                // After the break request, commands supplies the current MSL and BD versions shown
                // below and the Monitor flag kept for the BD upgrade.
                commandResult = commands.RequestBreakRets(serialPort_com);
                monitor = commands.Monitor;
                if (monitor && log != null)
                    log.WriteLine(DateTime.Now.ToLongTimeString() + ": BD is in monitor mode");
                if (commandResult != SPARKCommand.SPARKCommand.CommandResultsEnum.OK)
                {
                    errorMessage = "Communication with ProMark 700 failed";
                    if (log != null)
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                    label_upgradeState.Text = errorMessage;
                    EnableGUI(true);
                    //  Close the COM port
                    if (serialPort_com.IsOpen)
                    {
                        serialPort_com.Close();
                    }
                    return;
                }

                // Continue ?
                if (mySparkUpgrade.VersionMSLFW.Length == 0)
                {
                    // The dialog lists only the parts the upgrade file contains. An empty MSL
                    // version means a BD-only file, and an empty BD version means an MSL-only
                    // file.
                    errorMessage = "Current versions:\r\n" +
                        " - MSLv" + commands.VersionMSLFW + ".\r\n" +
                        " - GNSSv" + commands.VersionBDFW + ".\r\n" +
                        "\r\n" +
                        "Upgrade file version:\r\n" +
                        " - GNSSv" + mySparkUpgrade.VersionBDFW + ".\r\n" +
                        "\r\nDo you want to continue?";
                }
                else if (mySparkUpgrade.VersionBDFW.Length == 0)
                {
                    errorMessage = "Current versions:\r\n" +
                        " - MSLv" + commands.VersionMSLFW + ".\r\n" +
                        " - GNSSv" + commands.VersionBDFW + ".\r\n" +
                        "\r\n" +
                        "Upgrade file version:\r\n" +
                        " - MSLv" + mySparkUpgrade.VersionMSLFW + ".\r\n" +
                        "\r\nDo you want to continue?";
                }
                else
                {
                    errorMessage = "Current versions:\r\n" +
                        " - MSLv" + commands.VersionMSLFW + ".\r\n" +
                        " - GNSSv" + commands.VersionBDFW + ".\r\n" +
                        "\r\n" +
                        "Upgrade file versions:\r\n" +
                        " - MSLv" + mySparkUpgrade.VersionMSLFW + ".\r\n" +
                        " - GNSSv" + mySparkUpgrade.VersionBDFW + ".\r\n" +
                        "\r\nDo you want to continue?";
                }
                if (log != null)
                    log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                // Answering No closes the port and ends the run before the battery request or any
                // reset is sent.
                DialogResult dr = System.Windows.Forms.MessageBox.Show(errorMessage, "ProMark 700 Loader", MessageBoxButtons.YesNo);
                if (dr == DialogResult.No)
                {
                    errorMessage = "Upgrade canceled by the user.";
                    if (log != null)
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                    label_upgradeState.Text = errorMessage;
                    EnableGUI(true);
                    //  Close the COM port
                    if (serialPort_com.IsOpen)
                    {
                        serialPort_com.Close();
                    }
                    return;
                }

                // Request information on battery
                if (log != null)
                    log.WriteLine(DateTime.Now.ToLongTimeString() + ": Battery voltage requested");
                // RequestPowerTemp fills commands.Answer. Byte 9 is shown to the user as the
                // remaining battery percentage.
                commandResult = commands.RequestPowerTemp(serialPort_com);
                if (commandResult != SPARKCommand.SPARKCommand.CommandResultsEnum.OK)
                {
                    errorMessage = "Communication with ProMark 700 failed";
                    if (log != null)
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                    label_upgradeState.Text = errorMessage;
                    EnableGUI(true);
                    //  Close the COM port
                    if (serialPort_com.IsOpen)
                    {
                        serialPort_com.Close();
                    }
                    return;
                }
                // Only when Answer[6] is below 50 is the battery level checked. Below 20 % the
                // user must confirm: for example, 15 % asks and 35 % does not.
                if (commands.Answer[6] < 50)
                {
                    // Warning, no powcable sur battery capacity not full
                    if (commands.Answer[9] < 20)
                    {
                        errorMessage = "Remaining battery capacity is equal to " + commands.Answer[9] + "%. Please, connect the power cable before upgrading.\r\n" +
                            "Do you want to continue?";
                        if (log != null)
                            log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                        DialogResult dr1 = System.Windows.Forms.MessageBox.Show(errorMessage, "ProMark 700 Loader", MessageBoxButtons.YesNo);
                        if (dr1 == DialogResult.No)
                        {
                            errorMessage = "Upgrade canceled by the user.";
                            if (log != null)
                                log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                            label_upgradeState.Text = errorMessage;
                            EnableGUI(true);
                            //  Close the COM port
                            if (serialPort_com.IsOpen)
                            {
                                serialPort_com.Close();
                            }
                            return;
                        }
                    }
                    // The bottom warning is set on every path that goes on. Its wording depends on
                    // the Answer[6] branch, and Rescue mode uses the shorter text.
                    label_powerWarn.Text = "Please, do not close the communication link while upgrading.";
                }
                else
                    label_powerWarn.Text = "Please, do not close the communication link and power cable while upgrading.";
            }
            else
                label_powerWarn.Text = "Please, do not close the communication link while upgrading.";

            //  Enter Bootloader to upgrade
            if ((mySparkUpgrade.UpgradeType == SPARKUpgrade.UpgradeSpark.SPARKUpgradeType.MSL)
                || (mySparkUpgrade.UpgradeType == SPARKUpgrade.UpgradeSpark.SPARKUpgradeType.MSLAndBD))
            {
                // MSL Upgrade
                if (log != null)
                    log.WriteLine(DateTime.Now.ToLongTimeString() + ": MSL upgrade or MSL + BD upgrade");
                // Both MSL-only and MSL-then-BD runs start with the MSL phase, using the MSL file
                // from the unpacked folder.
                mySparkUpgrade.UpgradeSPARKFilePath = temporaryFolder;
                mySparkUpgrade.initMSLUpgradeSPARKFileName();
                mySparkUpgrade.IsMSLUpgrade = true;
                if (!rescueMode)
                {
                    //  Reset
                    SPARKCommand.SPARKCommand.CommandResultsEnum commandResult;
                    // In normal mode a reset is requested. The star timer then sends "*" every 500
                    // ms while the device restarts, until the MSL upgrader reports SPARKDetected
                    // or the countdown ends.
                    commandResult = commands.RequestReset(serialPort_com);
                    if (commandResult != SPARKCommand.SPARKCommand.CommandResultsEnum.OK)
                    {
                        errorMessage = "Communication with ProMark 700 failed";
                        if (log != null)
                            log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                        label_upgradeState.Text = errorMessage;
                        EnableGUI(true);
                        //  Close the COM port
                        if (serialPort_com.IsOpen)
                        {
                            serialPort_com.Close();
                        }
                        return;
                    }
                    if (log != null)
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": Reset requested");
                }

                // send "*" continuously
                timer_sendStar.Enabled = true;
                // The countdown is 10 s in Rescue mode and 2 s otherwise. timer_powerButtonPressed
                // gives up once it drops below -2, on the 14th or the 6th one-second tick.
                if (rescueMode)
                {
                    if (log != null)
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": Press ProMark 700 Power Button during 10s.");
                    label_upgradeState.Text = "Press ProMark 700 Power Button during 10s.";
                    counterBootloader = 10;
                }
                else
                    counterBootloader = 2;

                // Flags from any earlier run are cleared, so the timer handlers see only this
                // run's results.
                myMSLUpgrade.EnterInBootloader = false;
                mySparkUpgrade.UpgradeIsRunning = false;
                mySparkUpgrade.UpgradeFailed = false;
                timer_waitEnd.Enabled = false;
                timer_powerButtonPressed.Enabled = true;
                if (log != null)
                    log.WriteLine(DateTime.Now.ToLongTimeString() + ": Send a first *.");
                // The first star goes out at once; the timer sends the later ones.
                myMSLUpgrade.SendAStar(serialPort_com);
            }
            else if (mySparkUpgrade.UpgradeType == SPARKUpgrade.UpgradeSpark.SPARKUpgradeType.BD)
            {
                // BD upgrade only
                if (log != null)
                    log.WriteLine(DateTime.Now.ToLongTimeString() + ": BD upgrade only");
                // BD-only files skip the MSL phase and the bootloader wait. The BD worker starts
                // right away, with the bar at 1 and a timeout of 1500 one-second ticks (25
                // minutes).
                mySparkUpgrade.UpgradeSPARKFilePath = temporaryFolder;
                mySparkUpgrade.initBDUpgradeSPARKFileName();
                mySparkUpgrade.IsMSLUpgrade = false;
                label_upgradeState.Text = "ProMark 700 GNSS board upgrade starts";
                mySparkUpgrade.UpgradeIsRunning = true;
                mySparkUpgrade.UpgradeFailed = false;
                timer_waitEnd.Enabled = true;
                counterEndUpgrade = 1500;
                counterEndUpgradeDisplay = 0;
                progressBar_upgrade.Visible = true;
                progressBar_upgrade.Value = 1;
                timer_upgradeProgress.Interval = timerIntervalBD_BD;
                timer_upgradeProgress.Enabled = true;
                progressUpgradeStates = UpgradeStatesEnum.BD;
                // RunWorkerAsync throws if the worker is still running, hence the IsBusy guard
                // here and at the other worker starts.
                if (!backgroundWorker_BDUpgrade.IsBusy)
                    backgroundWorker_BDUpgrade.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Fires every 500 ms while waiting for the bootloader. It is stopped when the device is
        /// detected or when entering the bootloader fails.
        /// </summary>
        private void timerSendStars_Tick(object sender, EventArgs e)
        {
            // send "*"
            myMSLUpgrade.SendAStar(serialPort_com);
        }

        /// <summary>
        /// Runs on a serial-port thread, not the UI thread. While a command answer is awaited, the
        /// bytes go to commands.ReadAnswer; otherwise the text is buffered in messageSpark and cut
        /// into messages for the MSL upgrader.
        /// </summary>
        private void serialPort_com_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            if (serialPort_com.IsOpen)
            {
                if (commands.CommandStatus == SPARKCommand.SPARKCommand.CommandStatusEnum.Sent)
                {
                    // Read byte buffer
                    commands.ReadAnswer(serialPort_com);
                }
                else
                {
                    try
                    {
                        messageSpark += serialPort_com.ReadExisting();
                        // One message is forwarded per event. The whole buffer goes when it ends
                        // right after its first CR LF, or when it holds "Erase complete" with
                        // "program...", or "Next" with "End". Otherwise only the first line goes,
                        // and the rest waits for the next event.
                        if (messageSpark.Contains("\r\n"))
                        {
                            int eol = messageSpark.IndexOf("\r\n") + 2;
                            string smessage = "";
                            if (eol == messageSpark.Length)
                            {
                                smessage = messageSpark;
                                messageSpark = "";
                            }
                            else if ((messageSpark.Contains("Erase complete")) && (messageSpark.Contains("program...")))
                            {
                                smessage = messageSpark;
                                messageSpark = "";
                            }
                            else if ((messageSpark.Contains("Next")) && (messageSpark.Contains("End")))
                            {
                                smessage = messageSpark;
                                messageSpark = "";
                            }
                            else
                            {
                                // For example, a buffer of "A\r\nB" gives eol 3, forwards "A\r\n"
                                // and keeps "B".
                                smessage = messageSpark.Substring(0, eol);
                                messageSpark = messageSpark.Substring(eol, messageSpark.Length - eol);
                            }
                            // SetDataReceived hops to the UI thread before touching controls or
                            // the upgrader.
                            SetDataReceived(smessage);
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// The choice is handled in the dialog's FileOk handler; cancelling changes nothing.
        /// </summary>
        private void upgradeFile_button_Click(object sender, EventArgs e)
        {
            openFileDialog_UpgradeFile.ShowDialog();
        }

        /// <summary>
        /// Called each second while waiting for the bootloader. In Rescue mode it shows the
        /// countdown and then "Released Power Button" when the count reaches 0.
        /// </summary>
        private void timer_powerButtonPressed_Tick(object sender, EventArgs e)
        {
            if (rescueMode)
            {
                if (counterBootloader > 0)
                    label_upgradeState.Text = "Press ProMark 700 Power Button during " + counterBootloader + "s.";
                else if (counterBootloader == 0)
                    label_upgradeState.Text = "Released Power Button";
            }
            // Below -2 the wait is over. If the MSL upgrader has not set EnterInBootloader, star
            // sending stops, the port closes and the inputs come back.
            if (counterBootloader < -2)
            {
                timer_powerButtonPressed.Enabled = false;
                if (!myMSLUpgrade.EnterInBootloader)
                {
                    errorMessage = "Entering Bootloader failed";
                    if (log != null)
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                    label_upgradeState.Text = errorMessage;
                    timer_sendStar.Enabled = false;
                    //  Close the COM port
                    if (serialPort_com.IsOpen)
                    {
                        serialPort_com.Close();
                    }
                    EnableGUI(true);
                }
            }
            // Decremented on every tick, including the one that stops the timer.
            counterBootloader--;
        }

        /// <summary>
        /// The port list is rebuilt each time the drop-down opens, so ports that appeared after
        /// start are listed.
        /// </summary>
        private void comboBox_Port_DropDown(object sender, EventArgs e)
        {
            // Get the COM port from registry
            UpdatePortList();
        }

        /// <summary>
        /// Stores the chosen port in the field and the registry. The port object itself takes the
        /// name only at the next Start.
        /// </summary>
        private void comboBox_Port_SelectionChangeCommitted(object sender, EventArgs e)
        {
            portName = (string)comboBox_Port.SelectedItem;
            // Update COM port in registry
            RegistryKey rk = Registry.CurrentUser.OpenSubKey(SubKeyUpgradeFile, RegistryKeyPermissionCheck.ReadWriteSubTree);
            if (rk != null)
            {
                rk.SetValue("port", portName);
                rk.Close();
            }
        }

        /// <summary>
        /// Ticks once per second during an upgrade phase. It reports failure, moves on to the BD
        /// phase or the end check when UpgradeIsRunning drops, animates the status line, and
        /// reports a timeout once counterEndUpgrade reaches 0.
        /// </summary>
        private void timer_waitEnd_Tick(object sender, EventArgs e)
        {
            if (counterEndUpgrade > 0)
            {
                // Failure is checked before completion. For MSL, the file, port and bar are closed
                // here. For BD, the bar is left to the BD worker's completion handler, which hides
                // it when the error code is not 0.
                if (mySparkUpgrade.UpgradeFailed)
                {
                    timer_waitEnd.Enabled = false;
                    if (mySparkUpgrade.IsMSLUpgrade)
                    {
                        errorMessage = "ProMark 700 MSL upgrade failed";
                        if (log != null)
                            log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                        label_upgradeState.Text = errorMessage;
                        myMSLUpgrade.CloseMSLUpgradeFile();
                        //  Close the COM port
                        if (serialPort_com.IsOpen)
                        {
                            serialPort_com.Close();
                        }
                        timer_upgradeProgress.Enabled = false;
                        progressBar_upgrade.Visible = false;
                    }
                    else
                    {
                        // An error code of -1 gets the message without the restart notice.
                        if (myBDUpgrade.BdUpgradeErrorCode != -1)
                        {
                            errorMessage = "ProMark 700 GNSS board upgrade failed. ProMark 700 is going to restart.";
                            if (log != null)
                                log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                            label_upgradeState.Text = errorMessage;
                        }
                        else
                        {
                            errorMessage = "ProMark 700 GNSS board upgrade failed.";
                            if (log != null)
                                log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                            label_upgradeState.Text = errorMessage;
                        }
                    }
                    EnableGUI(true);
                }
                else if (!mySparkUpgrade.UpgradeIsRunning)
                {
                    // The phase has ended. In a BD phase neither branch below matches, so this
                    // tick only stops the timer and closes the port; the BD worker's completion
                    // handler takes over from there.
                    timer_waitEnd.Enabled = false;
                    if (mySparkUpgrade.IsMSLUpgrade)
                        myMSLUpgrade.CloseMSLUpgradeFile();
                    //  Close the COM port
                    if (serialPort_com.IsOpen)
                    {
                        serialPort_com.Close();
                    }
                    // MSL has finished in a combined run. WaitReboot stays set while the BD worker
                    // waits 60 s for the reboot, the bar keeps running at the BD interval, and the
                    // timeout becomes 1800 ticks (30 minutes).
                    if ((mySparkUpgrade.IsMSLUpgrade) && (mySparkUpgrade.UpgradeType == SPARKUpgrade.UpgradeSpark.SPARKUpgradeType.MSLAndBD))
                    {
                        // Launch BD upgrade rigth after
                        mySparkUpgrade.UpgradeSPARKFilePath = temporaryFolder;
                        mySparkUpgrade.initBDUpgradeSPARKFileName();
                        mySparkUpgrade.IsMSLUpgrade = false;
                        errorMessage = "ProMark 700 GNSS board upgrade is going to start";
                        if (log != null)
                            log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                        label_upgradeState.Text = errorMessage;
                        mySparkUpgrade.UpgradeIsRunning = true;
                        mySparkUpgrade.UpgradeFailed = false;
                        mySparkUpgrade.WaitReboot = true;
                        timer_waitEnd.Enabled = true;
                        counterEndUpgrade = 1800;
                        counterEndUpgradeDisplay = 0;
                        timer_upgradeProgress.Interval = timerIntervalBD_MSLBD;
                        progressUpgradeStates = UpgradeStatesEnum.BD;
                        if (!backgroundWorker_BDUpgrade.IsBusy)
                            backgroundWorker_BDUpgrade.RunWorkerAsync();
                    }
                    else if (mySparkUpgrade.UpgradeType == SPARKUpgrade.UpgradeSpark.SPARKUpgradeType.MSL)
                    {
                        // In an MSL-only run the bar moves to its reboot steps, and the end worker
                        // checks the device after the reboot.
                        timer_upgradeProgress.Interval = timerIntervalReboot_MSL;
                        progressUpgradeStates = UpgradeStatesEnum.MSLReboot;
                        if (!backgroundWorker_EndUpgrade.IsBusy)
                            backgroundWorker_EndUpgrade.RunWorkerAsync();
                    }
                }
                else
                {
                    // While WaitReboot is set, the BD worker is still sleeping through the reboot.
                    if (mySparkUpgrade.WaitReboot)
                        label_upgradeState.Text = "Wait before starting upgrading the GNSS board";
                    else
                    {
                        string upgradeType = "GNSS board";
                        if (mySparkUpgrade.IsMSLUpgrade)
                            upgradeType = "MSL";
                        // Successive ticks show "ongoing.  ", "ongoing.. " and "ongoing...", then
                        // repeat; the padding keeps the text length equal.
                        if (counterEndUpgradeDisplay == 0)
                        {
                            label_upgradeState.Text = upgradeType + " upgrade is ongoing.  ";
                            counterEndUpgradeDisplay = 1;
                        }
                        else if (counterEndUpgradeDisplay == 1)
                        {
                            label_upgradeState.Text = upgradeType + " upgrade is ongoing.. ";
                            counterEndUpgradeDisplay = 2;
                        }
                        else if (counterEndUpgradeDisplay == 2)
                        {
                            label_upgradeState.Text = upgradeType + " upgrade is ongoing...";
                            counterEndUpgradeDisplay = 0;
                        }
                    }
                }
            }
            else
            {
                // Timeout: the counter ran out while the phase was still running and had not
                // failed.
                if (mySparkUpgrade.IsMSLUpgrade)
                {
                    errorMessage = "MSL ProMark 700 upgrade failed";
                    if (log != null)
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage + "Timeout as expired");
                    label_upgradeState.Text = errorMessage;
                }
                else
                {
                    errorMessage = "ProMark 700 GNSS board upgrade failed";
                    if (log != null)
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage + "Timeout as expired");
                    label_upgradeState.Text = errorMessage;
                }
                timer_waitEnd.Enabled = false;
                // For MSL the file, port and bar are closed; in both cases the inputs are
                // re-enabled.
                if (mySparkUpgrade.IsMSLUpgrade)
                {
                    myMSLUpgrade.CloseMSLUpgradeFile();
                    //  Close the COM port
                    if (serialPort_com.IsOpen)
                    {
                        serialPort_com.Close();
                    }
                    timer_upgradeProgress.Enabled = false;
                    progressBar_upgrade.Visible = false;
                }
                EnableGUI(true);
            }
            // Decremented on every tick, so the timeout branch runs on the tick after 300, 1500 or
            // 1800 ticks.
            counterEndUpgrade--;
        }

        /// <summary>
        /// Splits the chosen path into folder and name, updates the label and the dialog's start
        /// folder, and stores both in the registry.
        /// </summary>
        private void openFileDialog_UpgradeFile_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Update upgrade info in registry
            upgradeSPARKFileName = openFileDialog_UpgradeFile.SafeFileName;
            upgradeSPARKFilePath = openFileDialog_UpgradeFile.FileName.Remove(openFileDialog_UpgradeFile.FileName.LastIndexOf(upgradeSPARKFileName));
            openFileDialog_UpgradeFile.InitialDirectory = upgradeSPARKFilePath;
            label_upgradeFile.Text = upgradeSPARKFileName;
            // Values are written only if the key exists, which load makes sure of.
            RegistryKey rk = Registry.CurrentUser.OpenSubKey(SubKeyUpgradeFile, RegistryKeyPermissionCheck.ReadWriteSubTree);
            if (rk != null)
            {
                rk.SetValue("path", upgradeSPARKFilePath);
                rk.SetValue("name", upgradeSPARKFileName);
                rk.Close();
            }
        }

        /// <summary>
        /// Runs on a pool thread. After an MSL phase it first waits 60 s for the device to reboot
        /// and reconnects. Then it switches off the LEDs, closes the port and calls RunBDUpgrade
        /// with the port, the monitor flag and the shared upgrade object.
        /// </summary>
        private void OnBackgroundWorker_BDUpgrade_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            if (mySparkUpgrade.UpgradeType == SPARKUpgrade.UpgradeSpark.SPARKUpgradeType.MSLAndBD)
            {   // MSL + BD upgrade
                // Wait MSL reboot
                //  Close the COM port
                if (serialPort_com.IsOpen)
                {
                    // The port stays closed during the reboot wait; CheckOpenCOMPort opens it
                    // again.
                    serialPort_com.Close();
                }
                System.Threading.Thread.Sleep(TimeOutPM700RebootMSLUpgrade);
                try
                {
                    if (!CheckOpenCOMPort())
                    {
                        // -100 marks a failed reconnect. The completion handler treats any code
                        // other than 0 as failure and re-enables the inputs.
                        myBDUpgrade.BdUpgradeErrorCode = -100;
                        errorMessage = "Communication with ProMark 700 has failed";
                        if (log != null)
                            log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                        System.Windows.Forms.MessageBox.Show(errorMessage, "ProMark 700 Loader error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        //  Close the COM port
                        if (serialPort_com.IsOpen)
                        {
                            serialPort_com.Close();
                        }
                        myBDUpgrade.BdUpgradeErrorCode = -100;
                        // Clearing WaitReboot stops timer_waitEnd from showing the waiting
                        // message.
                        mySparkUpgrade.WaitReboot = false;
                        return;
                    }
                }
                catch (Exception ex)
                {
                    errorMessage = ex.Message;
                    if (log != null)
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                    System.Windows.Forms.MessageBox.Show(errorMessage, "ProMark 700 Loader error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    // EnableGUI touches controls, so this worker invokes it on the UI thread.
                    this.Invoke(new Action<bool>(EnableGUI), true);
                    myBDUpgrade.BdUpgradeErrorCode = -100;
                    mySparkUpgrade.WaitReboot = false;
                    return;
                }
                // The reboot wait is over, and timer_waitEnd switches to the "ongoing" messages.
                mySparkUpgrade.WaitReboot = false;
            }

            // Switch off the leds: remove green is receiver has attached monitor
            commands.SwitchOFFLeds(serialPort_com);
            if (log != null)
                log.WriteLine(DateTime.Now.ToLongTimeString() + ": Switch OFF the leds");
            // The port is closed before it is handed to RunBDUpgrade.
            serialPort_com.Close();

            // Upgrade
            if (log != null)
                log.WriteLine(DateTime.Now.ToLongTimeString() + ": Run BD upgrade");
            myBDUpgrade.RunBDUpgrade(serialPort_com, monitor, ref mySparkUpgrade);
        }

        /// <summary>
        /// Runs on the UI thread when the BD worker ends. Clearing UpgradeIsRunning lets
        /// timer_waitEnd see the phase as ended. Code 0 moves the bar to its reboot steps and
        /// starts the end check; any other code hides the bar and enables the inputs.
        /// </summary>
        private void OnBackgroundWorker_BDUpgrade_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            mySparkUpgrade.UpgradeIsRunning = false;
            if (myBDUpgrade.BdUpgradeErrorCode == 0)
            {
                errorMessage = "ProMark 700 GNSS board upgrade nearing completion. Please wait...";
                if (log != null)
                    log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                label_upgradeState.Text = errorMessage;
                if (mySparkUpgrade.UpgradeType == SPARKUpgrade.UpgradeSpark.SPARKUpgradeType.BD)
                {
                    // Reboot pace: 24 steps of 12500 ms for BD only, or 20 steps of 12000 ms after
                    // MSL.
                    timer_upgradeProgress.Interval = timerIntervalReboot_BD;
                    progressUpgradeStates = UpgradeStatesEnum.BDReboot;
                }
                else
                {
                    timer_upgradeProgress.Interval = timerIntervalReboot_MSLBD;
                    progressUpgradeStates = UpgradeStatesEnum.BDReboot;
                }
                if (!backgroundWorker_EndUpgrade.IsBusy)
                    backgroundWorker_EndUpgrade.RunWorkerAsync();
            }
            else
            {
                timer_upgradeProgress.Enabled = false;
                progressBar_upgrade.Visible = false;
                label_upgradeState.Text = "";
                label_powerWarn.Text = "";
                EnableGUI(true);
            }
        }

        /// <summary>
        /// Waits for the reboot, reconnects, requests the autotest and, if Answer[6] or Answer[7]
        /// is 255, requests a reset. Any failure sets endUpgradeStatusError for the completion
        /// handler.
        /// </summary>
        private void backgroundWorker_EndUpgrade_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // IsMSLUpgrade is still true only in an MSL-only run, because the BD phase clears it;
            // so MSL-only runs wait 60 s and runs with BD wait 240 s.
            if (mySparkUpgrade.IsMSLUpgrade)
                System.Threading.Thread.Sleep(TimeOutPM700RebootMSLUpgrade);
            else
                System.Threading.Thread.Sleep(TimeOutPM700RebootBDUpgrade);

            //Check communication
            try
            {
                if (!CheckOpenCOMPort())
                {
                    errorMessage = "Communication with ProMark 700 has failed";
                    if (log != null)
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                    //  Close the COM port
                    if (serialPort_com.IsOpen)
                    {
                        serialPort_com.Close();
                    }
                    endUpgradeStatusError = true;
                    return;
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                if (log != null)
                    log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                endUpgradeStatusError = true;
                return;
            }

            // Check BD status
            if (log != null)
                log.WriteLine(DateTime.Now.ToLongTimeString() + ": GETAUTOTEST");
            SPARKCommand.SPARKCommand.CommandResultsEnum commandResult = commands.RequestAutoTest(serialPort_com);
            if (commandResult != SPARKCommand.SPARKCommand.CommandResultsEnum.OK)
            {
                //  Close the COM port
                if (serialPort_com.IsOpen)
                {
                    serialPort_com.Close();
                }
                if (log != null)
                    log.WriteLine(DateTime.Now.ToLongTimeString() + ": GETAUTOTEST failed");
                endUpgradeStatusError = true;
                return;
            }
            // A value of 255 in either answer byte leads to a reset request; other values end the
            // check as success.
            if ((commands.Answer[6] == 255) || (commands.Answer[7] == 255))
            {
                commandResult = commands.RequestReset(serialPort_com);
                if (commandResult != SPARKCommand.SPARKCommand.CommandResultsEnum.OK)
                {
                    //  Close the COM port
                    if (serialPort_com.IsOpen)
                    {
                        serialPort_com.Close();
                    }
                    if (log != null)
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": Reset failed");
                    endUpgradeStatusError = true;
                    return;
                }
                else
                {
                    if (log != null)
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ":  Reset sent (" +
                            commands.Answer[6] + ", " + commands.Answer[7] + ")");
                }
            }
        }

        /// <summary>
        /// Last step of a run that got through its upgrade phases. It stops and resets the bar,
        /// reports success or the end failure, closes the port, logs and enables the inputs.
        /// </summary>
        private void backgroundWorker_EndUpgrade_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            timer_upgradeProgress.Enabled = false;
            progressBar_upgrade.Visible = false;
            progressBar_upgrade.Value = 1;
            progressUpgradeStates = UpgradeStatesEnum.None;

            if (endUpgradeStatusError)
            {
                errorMessage = "ProMark 700 upgrade end failed.";
                if (log != null)
                    log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                // On failure both labels are cleared, and the failure text goes only to the log.
                label_upgradeState.Text = "";
                label_powerWarn.Text = "";
            }
            else
            {
                label_upgradeState.Text = "ProMark 700 upgrade succeeded.";
                label_powerWarn.Text = "";
            }
            //  Close the COM port
            if (serialPort_com.IsOpen)
            {
                serialPort_com.Close();
            }

            if (log != null)
                log.WriteLine(DateTime.Now.ToLongTimeString() + ": upgrade complete.");

            EnableGUI(true);
        }

        /// <summary>
        /// Runs CheckOpenCOMPort for Start's waiting loop. An exception is caught, and its message
        /// is kept for Start to show.
        /// </summary>
        private void backgroundWorker_CheckCOMPort_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // Cleared first, because Start treats a non-empty string as an exception.
            checkCOMPortExceptionString = "";
            try
            {
                checkCOMPortStatus = CheckOpenCOMPort();
            }
            catch (Exception ex)
            {
                checkCOMPortStatus = false;
                checkCOMPortExceptionString = ex.Message;
            }
        }

        /// <summary>
        /// Left empty; Start polls IsBusy instead.
        /// </summary>
        private void backgroundWorker_CheckCOMPort_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
        }

        /// <summary>
        /// On close, it kills a running BD process, deletes the unpacked folder and closes the log.
        /// If the connection check is still busy, it closes the port and exits the process.
        /// </summary>
        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // kill BD upgrade process
            if (!mySparkUpgrade.IsMSLUpgrade)
            {
                // BdProcess is null when no BD upgrade has run in this session.
                if ((myBDUpgrade.BdProcess != null) && (!myBDUpgrade.BdProcess.HasExited))
                    myBDUpgrade.BdProcess.Kill();
            }

            // delete tmp dir
            if (System.IO.Directory.Exists(temporaryFolder))
                System.IO.Directory.Delete(temporaryFolder, true);

            if (log != null)
            {
                log.WriteLine(DateTime.Now.ToString() + ": Loader closed");
                log.Close();
            }

            if (backgroundWorker_CheckCOMPort.IsBusy)
            {
                // We need to close com port and exit 
                // even thought the background thread of checkCOMPort is busy
                if (serialPort_com.IsOpen)
                    serialPort_com.Close();

                System.Environment.Exit(0);
            }

        }

        /// <summary>
        /// Moves the bar at the interval set for the current phase. In the MSL phase the value is
        /// LineCount / TotalLineCount scaled to that phase's steps. In the other phases it grows
        /// one step per tick and holds at a phase's last step until the state moves on.
        /// </summary>
        private void timer_upgradeProgress_Tick(object sender, EventArgs e)
        {
            if (mySparkUpgrade.UpgradeType == SPARKUpgrade.UpgradeSpark.SPARKUpgradeType.MSL)
            {   // MSL upgrade
                if (progressBar_upgrade.Value != 100)
                {
                    if ((progressUpgradeStates == UpgradeStatesEnum.MSL) && (progressBar_upgrade.Value < progressBarElementsMSL_MSL))
                    {   // MSL upgrade
                        if (myMSLUpgrade.TotalLineCount != 0)
                        {
                            // Integer arithmetic: for example, 300 of 1200 lines gives 75 * 300 /
                            // 1200 = 18. A result of 0, or a total of 0, shows 1 instead.
                            int value = progressBarElementsMSL_MSL * myMSLUpgrade.LineCount / myMSLUpgrade.TotalLineCount;
                            if (value == 0)
                                progressBar_upgrade.Value = 1;
                            else
                                progressBar_upgrade.Value = value;
                        } else
                            progressBar_upgrade.Value = 1;
                    }
                    else if ((progressUpgradeStates == UpgradeStatesEnum.MSL) && (progressBar_upgrade.Value == progressBarElementsMSL_MSL))
                    {   // MSL upgrade
                        progressBar_upgrade.Value = progressBarElementsMSL_MSL;
                    }
                    else
                    {   // MSL reboot
                        // MSL reboot: one step per 2400 ms tick, from 75 toward 100.
                        progressBar_upgrade.Increment(1);
                    }
                } else {
                    progressBar_upgrade.Value = 100;
                }
            }
            else if (mySparkUpgrade.UpgradeType == SPARKUpgrade.UpgradeSpark.SPARKUpgradeType.MSLAndBD)
            {   // MSL + BD upgrade
                if (progressBar_upgrade.Value != 100)
                {
                    // Combined run: MSL lines fill the bar up to 12, BD ticks take it up to 12 +
                    // 68 = 80, and reboot ticks take it toward 100.
                    if ((progressUpgradeStates == UpgradeStatesEnum.MSL) && (progressBar_upgrade.Value < progressBarElementsMSL_MSLBD))
                    {   // MSL upgrade
                        if (myMSLUpgrade.TotalLineCount != 0)
                        {
                            int value = progressBarElementsMSL_MSLBD * myMSLUpgrade.LineCount / myMSLUpgrade.TotalLineCount;
                            if (value == 0)
                                progressBar_upgrade.Value = 1;
                            else
                                progressBar_upgrade.Value = value;
                        }
                        else
                            progressBar_upgrade.Value = 1;
                    }
                    else if ((progressUpgradeStates == UpgradeStatesEnum.MSL) && (progressBar_upgrade.Value == progressBarElementsMSL_MSLBD))
                    {   // MSL upgrade
                        progressBar_upgrade.Value = progressBarElementsMSL_MSLBD;
                    }
                    else if ((progressUpgradeStates == UpgradeStatesEnum.BD) && (progressBar_upgrade.Value < progressBarElementsMSL_MSLBD + progressBarElementsBD_MSLBD))
                    {   // BD upgrade
                        progressBar_upgrade.Increment(1);
                    }
                    else if ((progressUpgradeStates == UpgradeStatesEnum.BD) && (progressBar_upgrade.Value == progressBarElementsMSL_MSLBD + progressBarElementsBD_MSLBD))
                    {   // BD upgrade
                        progressBar_upgrade.Value = progressBarElementsMSL_MSLBD + progressBarElementsBD_MSLBD;
                    }
                    else
                    {   // BD reboot
                        progressBar_upgrade.Increment(1);
                    }
                } else {
                    progressBar_upgrade.Value = 100;
                }
            }
            else if (mySparkUpgrade.UpgradeType == SPARKUpgrade.UpgradeSpark.SPARKUpgradeType.BD)
            {   // BD upgrade only
                if (progressBar_upgrade.Value != 100)
                {
                    // BD only: BD ticks fill the bar up to 76, and reboot ticks take it toward
                    // 100.
                    if ((progressUpgradeStates == UpgradeStatesEnum.BD) && (progressBar_upgrade.Value < progressBarElementsBD_BD))
                    {   // BD upgrade
                        progressBar_upgrade.Increment(1);
                    }
                    else if ((progressUpgradeStates == UpgradeStatesEnum.BD) && (progressBar_upgrade.Value == progressBarElementsBD_BD))
                    {   // BD upgrade
                        progressBar_upgrade.Value = progressBarElementsBD_BD;
                    }
                    else
                    {
                        progressBar_upgrade.Increment(1);
                    }
                } else {
                    progressBar_upgrade.Value = 100;
                }
            }
        }

        /// <summary>
        /// Lists the system's serial ports, trimmed as below, then selects the remembered port or
        /// falls back to the port object's current name.
        /// </summary>
        private void UpdatePortList()
        {
            comboBox_Port.Items.Clear();
            String[] portNames = System.IO.Ports.SerialPort.GetPortNames();
            char[] res;
            foreach (String p in portNames)
            {
                // Four-character names such as "COM3" are kept. Longer names keep five characters
                // when the fifth is a digit ("COM12" stays) and four otherwise ("COM7x" becomes
                // "COM7").
                if (p.Length == 4)
                    comboBox_Port.Items.Add(p);
                else
                {
                    res = p.Substring(0, 5).ToCharArray();
                    if (res.Length == 5)
                    {
                        if ((res[4] <= '9') && (res[4] >= '0'))
                        {
                            string p1 = new string(res);
                            comboBox_Port.Items.Add(p1);
                        }
                        else
                        {
                            char[] res1 = new char[4];
                            for (int j = 0; j < 4; j++)
                            {
                                res1[j] = res[j];
                            }
                            string p1 = new string(res1);
                            comboBox_Port.Items.Add(p1);
                        }
                    }
                    else
                        comboBox_Port.Items.Add(p);
                }
            }
            // If the remembered port is missing, portName takes the port object's name; the combo
            // shows it only if that name is listed.
            if (comboBox_Port.Items.Contains(portName))
                comboBox_Port.SelectedItem = portName;
            else
            {
                portName = serialPort_com.PortName;
                comboBox_Port.SelectedItem = serialPort_com.PortName;
            }
        }

        private delegate void OnDataReceived(string text);

        /// <summary>
        /// Moves each message to the UI thread with BeginInvoke, so the serial thread is not held.
        /// It then hands the message, port, upgrade object and log to myMSLUpgrade.SetDataReceived
        /// and reacts to the returned state.
        /// </summary>
        private void SetDataReceived(string text)
        {
            if (label_upgradeState.InvokeRequired)
            {
                OnDataReceived sReceived = new OnDataReceived(SetDataReceived);
                this.BeginInvoke(sReceived, new object[] { text });
            }
            else
            {
                UpgradeMSL.UpgradeState state =
                    myMSLUpgrade.SetDataReceived(text, serialPort_com, ref mySparkUpgrade, log);
                // SPARKDetected: the bootloader has answered, so the stars and the power-button
                // countdown stop.
                if (state == UpgradeMSL.UpgradeState.SPARKDetected)
                {
                    timer_powerButtonPressed.Enabled = false;
                    errorMessage = "ProMark 700 is detected, upgrade is going to start in few seconds.";
                    if (log != null)
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                    label_upgradeState.Text = errorMessage;
                    timer_sendStar.Enabled = false;
                } else if (state == UpgradeMSL.UpgradeState.Start)
                {
                    // Start: timer_waitEnd gets 300 ticks (5 minutes) for the MSL phase. The bar
                    // appears at 1 and is recomputed every 10 s in a combined run, or every 1 s in
                    // an MSL-only run.
                    errorMessage = "ProMark 700 MSL upgrade starts.";
                    if (log != null)
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                    label_upgradeState.Text = errorMessage;
                    timer_waitEnd.Enabled = true;
                    counterEndUpgrade = 300;
                    counterEndUpgradeDisplay = 0;
                    progressBar_upgrade.Visible = true;
                    progressBar_upgrade.Value = 1;
                    if (mySparkUpgrade.UpgradeType == SPARKUpgrade.UpgradeSpark.SPARKUpgradeType.MSLAndBD)
                        timer_upgradeProgress.Interval = timerIntervalMSL_MSLBD;
                    else
                        timer_upgradeProgress.Interval = timerIntervalMSL_MSL;
                    timer_upgradeProgress.Enabled = true;
                    progressUpgradeStates = UpgradeStatesEnum.MSL;
                }
                else if (state == UpgradeMSL.UpgradeState.End)
                {
                    // End clears Rescue mode, so the next Start uses the normal connection check.
                    // The phase itself ends when timer_waitEnd sees UpgradeIsRunning false.
                    errorMessage = "ProMark 700 MSL upgrade nearing completion. Please wait...";
                    if (log != null)
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                    label_upgradeState.Text = errorMessage;
                    rescueMode = false;
                }
            }
        }

        /// <summary>
        /// Reopens the port, waits 1.5 s, then asks CheckIfSparkConnected up to three times,
        /// closing the port, waiting 1 s and reopening it between tries. It returns true with the
        /// port open on the first positive answer, or false after three misses. Open can throw, and
        /// every caller catches it.
        /// </summary>
        bool CheckOpenCOMPort()
        {
            // Close the COM port to be open again
            if (serialPort_com.IsOpen)
            {
                serialPort_com.Close();
            }

            serialPort_com.Open();
            // Worst case: 1.5 s plus 3 × 1 s of sleeps, plus the time of three checks.
            int tried = 3;
            System.Threading.Thread.Sleep(1500);
            if (serialPort_com.IsOpen)
            {
                do
                {
                    if (commands.CheckIfSparkConnected(serialPort_com))
                        return true;
                    else
                    {
                        serialPort_com.Close();
                        System.Threading.Thread.Sleep(1000);
                        serialPort_com.Open();
                        tried--;
                    }
                } while (tried > 0);
                if (tried == 0)
                    return false;
            }
            return false;
        }
    }
}
