using System;
using System.IO;
using System.IO.Compression;

namespace SPARKUpgrade
{
    /// <summary>
    /// The upgrade file: a ZIP archive holding the MSL firmware, the GNSS board (BD) firmware or
    /// both, and the descriptor that names each with its version, one line a firmware:
    /// "MSL=file,version" and "BD=file,version". It also keeps the state flags of the running
    /// upgrade that the form and the upgrade classes share.
    /// </summary>
    public class UpgradeSpark
    {
        public enum SPARKFirmwareState
        {
            OK,
            DecompressFailed,
            ParseFailed
        }

        public enum SPARKUpgradeType
        {
            MSL,
            BD,
            MSLAndBD
        }

        const string DescriptorFileName = "descriptor.txt";

        private SPARKUpgradeType upgradeType;
        public SPARKUpgradeType UpgradeType
        {
            get { return upgradeType; }
            set { upgradeType = value; }
        }

        private string versionMSLFW = "";
        public string VersionMSLFW
        {
            get { return versionMSLFW; }
            set { versionMSLFW = value; }
        }

        private string versionBDFW = "";
        public string VersionBDFW
        {
            get { return versionBDFW; }
            set { versionBDFW = value; }
        }

        private string mslFileName = "";
        private string bdFileName = "";

        /// <summary>
        /// Folder of the unpacked firmware, set by the form before each part is upgraded.
        /// </summary>
        private string upgradeSPARKFilePath = "";
        public string UpgradeSPARKFilePath
        {
            get { return upgradeSPARKFilePath; }
            set { upgradeSPARKFilePath = value; }
        }

        /// <summary>
        /// Name of the firmware being upgraded, in UpgradeSPARKFilePath: set by
        /// initMSLUpgradeSPARKFileName or initBDUpgradeSPARKFileName.
        /// </summary>
        private string upgradeSPARKFileName = "";
        public string UpgradeSPARKFileName
        {
            get { return upgradeSPARKFileName; }
            set { upgradeSPARKFileName = value; }
        }

        private bool isMSLUpgrade;
        public bool IsMSLUpgrade
        {
            get { return isMSLUpgrade; }
            set { isMSLUpgrade = value; }
        }

        private bool upgradeIsRunning;
        public bool UpgradeIsRunning
        {
            get { return upgradeIsRunning; }
            set { upgradeIsRunning = value; }
        }

        private bool upgradeFailed;
        public bool UpgradeFailed
        {
            get { return upgradeFailed; }
            set { upgradeFailed = value; }
        }

        private bool waitReboot;
        public bool WaitReboot
        {
            get { return waitReboot; }
            set { waitReboot = value; }
        }

        /// <summary>
        /// Unpacks the upgrade file into folder and reads its descriptor. Nothing of an earlier
        /// file is kept.
        /// </summary>
        public SPARKFirmwareState ProcessSPARKFirmware(string upgradeFile, string folder)
        {
            versionMSLFW = "";
            versionBDFW = "";
            mslFileName = "";
            bdFileName = "";
            try
            {
                ZipFile.ExtractToDirectory(upgradeFile, folder);
            }
            catch (Exception)
            {
                return SPARKFirmwareState.DecompressFailed;
            }

            string[] lines;
            try
            {
                lines = File.ReadAllLines(Path.Combine(folder, DescriptorFileName));
            }
            catch (Exception)
            {
                return SPARKFirmwareState.ParseFailed;
            }
            foreach (string line in lines)
            {
                if (line.Trim().Length == 0)
                    continue;
                string[] fields = line.Split('=', ',');
                if (fields.Length != 3)
                    return SPARKFirmwareState.ParseFailed;
                string file = fields[1].Trim();
                string version = fields[2].Trim();
                if (file.Length == 0 || version.Length == 0 || !File.Exists(Path.Combine(folder, file)))
                    return SPARKFirmwareState.ParseFailed;
                if (fields[0].Trim() == "MSL")
                {
                    mslFileName = file;
                    versionMSLFW = version;
                }
                else
                    if (fields[0].Trim() == "BD")
                    {
                        bdFileName = file;
                        versionBDFW = version;
                    }
                    else
                        return SPARKFirmwareState.ParseFailed;
            }

            if (mslFileName.Length != 0 && bdFileName.Length != 0)
                upgradeType = SPARKUpgradeType.MSLAndBD;
            else
                if (mslFileName.Length != 0)
                    upgradeType = SPARKUpgradeType.MSL;
                else
                    if (bdFileName.Length != 0)
                        upgradeType = SPARKUpgradeType.BD;
                    else
                        return SPARKFirmwareState.ParseFailed;
            return SPARKFirmwareState.OK;
        }

        public void initMSLUpgradeSPARKFileName()
        {
            upgradeSPARKFileName = mslFileName;
        }

        public void initBDUpgradeSPARKFileName()
        {
            upgradeSPARKFileName = bdFileName;
        }
    }
}
