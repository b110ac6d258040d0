/*
 * Builds the on-disk paths the utility uses, as static getters over two base trees: an install
 * tree under the x86 Program Files folder on 64-bit systems (plain Program Files otherwise), and a
 * data tree under the machine-wide application data folder. Each folder getter combines a parent
 * getter with a fixed subfolder name and creates that folder on every call. Asking for a file in
 * those trees therefore makes its parent directory exist, but no file getter creates the file
 * itself. A few third-party folders, log folders and fixed drive paths are only composed, never
 * created. Per-item variants put a caller-supplied id into the file name.
 */
using System;
using System.IO;

namespace Utility
{
    public class LocalStorage
    {
        #region share folder name
        public static string ShareFolderName = "Garnerix_HOST_SHARE";
        #endregion

        #region installer file name
        /// <summary>
        /// Installer names are public, writable statics. The third-party getters below read them on
        /// each call and put a fixed prefix ahead of them, so assigning a new value at run time
        /// changes what GetAsrAgentInstallerFile, GetDmaInstallerFile and the related getters
        /// return.
        /// </summary>
        public static string SyveVelInstallerFileName = "syveVel.msi";
        public static string SyveVellessDcInstallerFileName = "syveVellessDC.msi";
        public static string AsrAgentInstallerFileName = "AsrAgentInstaller.exe";
        public static string AsrConfigServerInstallerFileName = "AsrConfigurationServerInstaller.exe";
        public static string DmaInstallerFileName = "DataMigrationAssistant.msi";
        public static string RmsAgentInstallerFileName = "RMS Agent x64.msi";
        #endregion

        #region folder path
        /// <summary>
        /// Picks the base of the install tree. When Util.Is64BitOperatingSystem reports true, it
        /// reads the ProgramFiles(x86) environment variable; otherwise it uses the single Program
        /// Files folder of a 32-bit system. If the variable is unset, GetEnvironmentVariable yields
        /// null, and Path.Combine in GetInstallFolder rejects it with ArgumentNullException.
        /// </summary>
        private static string GetProgramFilesx86Folder()
        {
            if (Util.Is64BitOperatingSystem())
            {
                return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            }
            else
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            }
        }

        /// <summary>
        /// CommonApplicationData is machine-wide rather than per-user, so all accounts on the host
        /// resolve the same data tree.
        /// </summary>
        public static string GetAppDataFolder()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        }

        /// <summary>
        /// GetPathRoot of the system directory keeps its trailing separator: C:\Windows\system32
        /// gives C:\. GetAsrSetupTmpFolder relies on that to append a relative path by plain string
        /// concatenation.
        /// </summary>
        public static string GetSystemDrive()
        {
            return Path.GetPathRoot(Environment.SystemDirectory);
        }

        /// <summary>
        /// Root of the install tree. Each call re-checks the folder and creates it if needed, so
        /// every getter built on it touches the disk and can throw if the account may not create
        /// directories there.
        /// </summary>
        public static string GetInstallFolder()
        {
            string folder = Path.Combine(GetProgramFilesx86Folder(), "Garnerix");
            EnsureFolderExists(folder);
            return folder;
        }

        /// <summary>
        /// Root of the data tree. Like GetInstallFolder, it creates the folder on demand; TEMP,
        /// SCRATCH, DATA, VERSION and the HOST_ folders all hang from it.
        /// </summary>
        public static string GetRootFolder()
        {
            string folder = Path.Combine(GetAppDataFolder(), "Garnerix");
            EnsureFolderExists(folder);
            return folder;
        }

        /// <summary>
        /// Directory.CreateDirectory also creates any missing parents and does nothing for a folder
        /// that already exists. Exceptions such as access denied are not caught here, so they reach
        /// the caller of whichever getter started the chain.
        /// </summary>
        private static void EnsureFolderExists(string folder)
        {
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
        }

        /// <summary>
        /// The nested call creates the install folder first, then this subfolder. Info holds most
        /// of the status, command and log files returned further down.
        /// </summary>
        public static string GetInfoFolder()
        {
            string folder = Path.Combine(GetInstallFolder(), "Info");
            EnsureFolderExists(folder);
            return folder;
        }

        public static string GetThirdPartyFolder()
        {
            string folder = Path.Combine(GetInstallFolder(), "ThirdParty");
            EnsureFolderExists(folder);
            return folder;
        }

        public static string GetLinuxFolder()
        {
            string folder = Path.Combine(GetInstallFolder(), "Linux");
            EnsureFolderExists(folder);
            return folder;
        }

        /// <summary>
        /// The getters from here to the end of the region repeat one pattern over the data tree:
        /// combine the root with a fixed upper-case name, then create that folder.
        /// </summary>
        public static string GetTempFolder()
        {
            string folder = Path.Combine(GetRootFolder(), "TEMP");
            EnsureFolderExists(folder);
            return folder;
        }

        public static string GetScratchFolder()
        {
            string folder = Path.Combine(GetRootFolder(), "SCRATCH");
            EnsureFolderExists(folder);
            return folder;
        }

        public static string GetDataFolder()
        {
            string folder = Path.Combine(GetRootFolder(), "DATA");
            EnsureFolderExists(folder);
            return folder;
        }

        public static string GetVersionFolder()
        {
            string folder = Path.Combine(GetRootFolder(), "VERSION");
            EnsureFolderExists(folder);
            return folder;
        }

        public static string GetHostDataFolder()
        {
            string folder = Path.Combine(GetRootFolder(), "HOST_DATA");
            EnsureFolderExists(folder);
            return folder;
        }

        public static string GetHostScratchFolder()
        {
            string folder = Path.Combine(GetRootFolder(), "HOST_SCRATCH");
            EnsureFolderExists(folder);
            return folder;
        }

        public static string GetHostShareFolder()
        {
            string folder = Path.Combine(GetRootFolder(), "HOST_SHARE");
            EnsureFolderExists(folder);
            return folder;
        }
        #endregion

        #region windows installed folder file
        /// <summary>
        /// File getters in this region only compose a path. After the call the containing folder
        /// exists, but the file is neither created nor checked.
        /// </summary>
        public static string GetCurlEXE()
        {
            return Path.Combine(GetInstallFolder(), "curl.exe");
        }

        public static string GetLatestUpgradeFile()
        {
            return Path.Combine(GetInstallFolder(), "GarnerixUpgrade.msi");
        }

        public static string GetLogFile()
        {
            return Path.Combine(GetInstallFolder(), "log.txt");
        }

        public static string GetBackupLogFile()
        {
            return Path.Combine(GetInstallFolder(), "log_backup.txt");
        }

        public static string GetCaBundleFile()
        {
            return Path.Combine(GetInstallFolder(), "curl-ca-bundle.crt");
        }

        public static string GetAgentlessDcUiFile()
        {
            return Path.Combine(GetInstallFolder(), "SyveVellessDcUi.exe");
        }

        public static string GetHostInfoFile()
        {
            return Path.Combine(GetInstallFolder(), "HostInfo.xml");
        }

        public static string GetHostInfoBackupFile()
        {
            return Path.Combine(GetInstallFolder(), "HostInfoBackup.xml");
        }

        public static string GetSyveVel35File()
        {
            return Path.Combine(GetInstallFolder(), "SyveVel35.exe");
        }

        public static string GetLicenseFile()
        {
            return Path.Combine(GetInstallFolder(), "license.txt");
        }

        public static string GetRestartServiceFile()
        {
            return Path.Combine(GetInstallFolder(), "RestartService.exe");
        }

        /// <summary>
        /// Info-folder files resolve through GetInfoFolder, which ensures the install folder on the
        /// way.
        /// </summary>
        public static string GetCustomerAddressFile()
        {
            return Path.Combine(GetInfoFolder(), "customer_address.txt");
        }

        public static string GetSubnetInfoFile()
        {
            return Path.Combine(GetInfoFolder(), "subnetinfo.txt");
        }

        public static string GetPreviousSystemKeyFile()
        {
            return Path.Combine(GetInfoFolder(), "PreviousSystemKey.xml");
        }

        public static string GetMsiLogFile()
        {
            return Path.Combine(GetInfoFolder(), "log_msi.txt");
        }

        public static string GetLogOnUserNameFile()
        {
            return Path.Combine(GetInfoFolder(), "LogOnUserName.xml");
        }

        public static string GetCloudEndureInstallationStatusFile()
        {
            return Path.Combine(GetInfoFolder(), "CloudEndureInstallationStatus.txt");
        }

        public static string GetAsrConfigServerUninstallLogFile()
        {
            return Path.Combine(GetInfoFolder(), "AsrConfigServerUninstallLog.txt");
        }

        public static string GetAsrAgentUninstallLogFile()
        {
            return Path.Combine(GetInfoFolder(), "AsrAgentUninstallLog.txt");
        }

        public static string GetDmaInstallLogFile()
        {
            return Path.Combine(GetInfoFolder(), "DmaInstallLog.txt");
        }

        public static string GetDmaUninstallLogFile()
        {
            return Path.Combine(GetInfoFolder(), "DmaUninstallLog.txt");
        }

        public static string GetRiverMeadowInstallLogFile()
        {
            return Path.Combine(GetInfoFolder(), "RiverMeadowInstallLog.txt");
        }

        public static string GetRiverMeadowUninstallLogFile()
        {
            return Path.Combine(GetInfoFolder(), "RiverMeadowUninstallLog.txt");
        }

        public static string GetDmaAssessmentReportFile()
        {
            return Path.Combine(GetInfoFolder(), "DmaAssessmentReport.json");
        }

        /// <summary>
        /// An empty id selects the shared ThirdPartyStatus.json; any other id gives a per-id file,
        /// so id abc becomes Info\ThirdPartyStatus_abc.json. A null id does not equal the empty
        /// string, so it takes the second branch and concatenates as nothing, giving
        /// ThirdPartyStatus_.json.
        /// </summary>
        public static string GetThirdPartyStatusFile(string uuid = "")
        {
            if (uuid == "")
                return Path.Combine(GetInfoFolder(), "ThirdPartyStatus.json");
            else
                return Path.Combine(GetInfoFolder(), "ThirdPartyStatus_" + uuid + ".json");
        }

        /// <summary>
        /// cmd goes into the file name unchanged, so cmd restart gives Info\Cmd_restart.txt, and
        /// cmd must hold only characters valid in a file name. GetCmdStatusFile uses the same key
        /// with a CmdStatus_ prefix, pairing each command file with its status file.
        /// </summary>
        public static string GetCmdFile(string cmd)
        {
            return Path.Combine(GetInfoFolder(), "Cmd_" + cmd + ".txt");
        }

        public static string GetCmdStatusFile(string cmd)
        {
            return Path.Combine(GetInfoFolder(), "CmdStatus_" + cmd + ".txt");
        }

        public static string GetSyveVel35StatusFile()
        {
            return Path.Combine(GetInfoFolder(), "SyveVel35Status.txt");
        }
        
        public static string GetSoftwareUuidFile()
        {
            return Path.Combine(GetInfoFolder(), "SoftwareUuid.txt");
        }
        
        public static string GetSelectiveDataCollectionFile()
        {
            return Path.Combine(GetInfoFolder(), "SelectiveDataCollection.json");
        }

        public static string GetUserCredFile()
        {
            return Path.Combine(GetInfoFolder(), "UserCred.json");
        }
        
        public static string GetStatsPackScript()
        {
            return Path.Combine(GetInfoFolder(), "StatsPackScript.sql");
        }

        public static string GetAwrScript()
        {
            return Path.Combine(GetInfoFolder(), "AwrScript.sql");
        }

        /// <summary>
        /// Linux-side logs reuse the log and backup-log names of the install folder but sit in the
        /// Linux subfolder, so they never collide with GetLogFile or GetBackupLogFile.
        /// </summary>
        public static string GetLinuxLogFile()
        {
            return Path.Combine(GetLinuxFolder(), "log.txt");
        }

        public static string GetLinuxBackupLogFile()
        {
            return Path.Combine(GetLinuxFolder(), "log_backup.txt");
        }

        public static string GetPlinkFile()
        {
            return Path.Combine(GetLinuxFolder(), "GarnerixPlink.exe");
        }
        #endregion

        #region common folder file
        /// <summary>
        /// Files in this region live in the data tree's VERSION folder, not in the install tree.
        /// </summary>
        public static string GetPropertyFile()
        {
            return Path.Combine(GetVersionFolder(), "Property.xml");
        }

        public static string GetRegisterFile()
        {
            return Path.Combine(GetVersionFolder(), "Register.xml");
        }

        /// <summary>
        /// Overload with an id. The no-argument form returns the shared Register.xml; this one
        /// returns a per-id file, so uuid x1 gives Register_x1.xml. GetStatusFile follows the same
        /// pair scheme.
        /// </summary>
        public static string GetRegisterFile(string uuid)
        {
            return Path.Combine(GetVersionFolder(), "Register_" + uuid + ".xml");
        }

        public static string GetStatusFile()
        {
            return Path.Combine(GetVersionFolder(), "Status.xml");
        }

        public static string GetStatusFile(string uuid)
        {
            return Path.Combine(GetVersionFolder(), "Status_" + uuid + ".xml");
        }

        public static string GetSystemKeyFile()
        {
            return Path.Combine(GetVersionFolder(), "SystemKey.xml");
        }

        public static string GetAccountIdFile()
        {
            return Path.Combine(GetVersionFolder(), "AccountId.json");
        }
        #endregion

        #region host share folder file
        /// <summary>
        /// Host-share files put the id first, so uuid abc gives HOST_SHARE\abc_netstat.txt and all
        /// files for one id sort together in the folder.
        /// </summary>
        public static string GetNetstatFile(string uuid)
        {
            return Path.Combine(GetHostShareFolder(), uuid + "_netstat.txt");
        }

        public static string GetFileVersionFile(string uuid)
        {
            return Path.Combine(GetHostShareFolder(), uuid + "_fileVersion.txt");
        }

        public static string GetConnectionTestFile(string uuid)
        {
            return Path.Combine(GetHostShareFolder(), uuid + "_connectionTest.txt");
        }

        /// <summary>
        /// Id-free variant of the connection-test file; it sits beside the per-id ones in the same
        /// folder.
        /// </summary>
        public static string GetConnectionTestFile()
        {
            return Path.Combine(GetHostShareFolder(), "connectionTest.txt");
        }

        public static string GetMsSqlInfoFile(string uuid)
        {
            return Path.Combine(GetHostShareFolder(), uuid + "_msSqlInfo.txt");
        }

        public static string GetMsSqlInfoMoreFile(string uuid)
        {
            return Path.Combine(GetHostShareFolder(), uuid + "_msSqlInfo_more.txt");
        }

        public static string GetInstallPsModuleFile(string uuid)
        {
            return Path.Combine(GetHostShareFolder(), uuid + "_installPsModule.txt");
        }

        public static string GetSqlInfoFromPsModuleFile(string uuid)
        {
            return Path.Combine(GetHostShareFolder(), uuid + "_sqlInfoFromPsModule.txt");
        }

        public static string GetCloudInfoFile(string uuid)
        {
            return Path.Combine(GetHostShareFolder(), uuid + "_cloudInfo.txt");
        }

        public static string GetDnsFile(string uuid)
        {
            return Path.Combine(GetHostShareFolder(), uuid + "_dns.txt");
        }

        public static string GetUrlGroupFile(string uuid)
        {
            return Path.Combine(GetHostShareFolder(), uuid + "_urlGroup.txt");
        }

        public static string GetInstalledProgramsFile(string uuid)
        {
            return Path.Combine(GetHostShareFolder(), uuid + "_installedPrograms.txt");
        }

        public static string GetMsSqlDbIoFile(string uuid)
        {
            return Path.Combine(GetHostShareFolder(), uuid + "_msSqlDbIo.txt");
        }
        
        public static string GetMsSqlFeaturesFile(string uuid)
        {
            return Path.Combine(GetHostShareFolder(), uuid + "_msSqlFeatures.txt");
        }
        #endregion

        #region third party installer
        /// <summary>
        /// Third-party files live in the install tree's ThirdParty folder. Names built from the
        /// installer fields place a fixed prefix ahead of the field's value rather than using the
        /// bare installer name.
        /// </summary>
        public static string GetCloudEndureAgentFile()
        {
            return Path.Combine(GetThirdPartyFolder(), "Garnerix_CloudEndureAgent.exe");
        }

        public static string GetCloudEndureBinFile()
        {
            return Path.Combine(GetThirdPartyFolder(), "cloudendure.bin");
        }

        public static string GetAsrAccountManageFile()
        {
            return Path.Combine(GetThirdPartyFolder(), "AsrAccountManage.exe");
        }

        public static string GetAsrConfigServerInstallerFile()
        {
            return Path.Combine(GetThirdPartyFolder(), "Garnerix_" + AsrConfigServerInstallerFileName);
        }

        /// <summary>
        /// The extracted folders are composed here but not created; only their ThirdParty parent is
        /// ensured, so they exist only once something else has made them.
        /// </summary>
        public static string GetAsrConfigServerExtractedFolder()
        {
            return Path.Combine(GetThirdPartyFolder(), "AsrConfigServerExtracted");
        }

        /// <summary>
        /// Files inside the extracted folders, such as this setup program and the credential and
        /// settings files below, are present only after extraction has filled the folder.
        /// </summary>
        public static string GetAsrUnifiedSetupFile()
        {
            return Path.Combine(GetAsrConfigServerExtractedFolder(), "UNIFIEDSETUP.EXE");
        }

        public static string GetAsrAgentInstallerFile()
        {
            return Path.Combine(GetThirdPartyFolder(), "Garnerix_" + AsrAgentInstallerFileName);
        }

        public static string GetAsrAgentExtractedFolder()
        {
            return Path.Combine(GetThirdPartyFolder(), "AsrAgentExtracted");
        }

        public static string GetAsrUnifiedAgentFile()
        {
            return Path.Combine(GetAsrAgentExtractedFolder(), "UNIFIEDAGENT.EXE");
        }        

        public static string GetDmaInstallerFile()
        {
            return Path.Combine(GetThirdPartyFolder(), "Garnerix_" + DmaInstallerFileName);
        }

        public static string GetRiverMeadowInstallerFile()
        {
            return Path.Combine(GetThirdPartyFolder(), "Garnerix_" + RmsAgentInstallerFileName);
        }

        public static string GetAsrMySqlCredsFile()
        {
            return Path.Combine(GetAsrConfigServerExtractedFolder(), "MySQLCreds.txt");
        }

        public static string GetAsrVaultCredsFile()
        {
            return Path.Combine(GetAsrConfigServerExtractedFolder(), "Vault.VaultCredentials");
        }

        public static string GetAsrProxySettingsFile()
        {
            return Path.Combine(GetAsrConfigServerExtractedFolder(), "ProxySettings.txt");
        }

        public static string GetAsrAgentPassphrase()
        {
            return Path.Combine(GetAsrAgentExtractedFolder(), "passphrase.txt");
        }

        public static string GetCloudEndureCopiedDistFolder()
        {
            return Path.Combine(GetThirdPartyFolder(), "CloudEndureDist");
        }

        public static string GetCloudEndureUninstallFile()
        {
            return Path.Combine(GetCloudEndureCopiedDistFolder(), "install_agent_windows.exe");
        }

        /// <summary>
        /// Sits directly under the machine-wide application data folder, outside the data tree, and
        /// is not created here.
        /// </summary>
        public static string GetAsrSetupLogsFolder()
        {
            return Path.Combine(GetAppDataFolder(), "ASRSetupLogs");
        }

        public static string GetAsrConfigServerInstallLogFile()
        {
            return Path.Combine(GetAsrSetupLogsFolder(), "ASRUnifiedSetup.log");
        }

        public static string GetAsrAgentInstallLogFile()
        {
            return Path.Combine(GetAsrSetupLogsFolder(), "ASRUnifiedAgentInstaller.log");
        }

        public static string GetAsrAgentRegistrationLogFile()
        {
            return Path.Combine(GetAsrSetupLogsFolder(), "ASRUnifiedAgentConfigurator.log");
        }

        /// <summary>
        /// Both folder getters return fixed literal paths on drive C, ignoring the system drive and
        /// the environment. The 64-bit variant points into Program Files (x86).
        /// </summary>
        public static string GetCloudEndureDistFolder_64Bit()
        {
            return "C:\\Program Files (x86)\\AWS Replication Agent\\dist";
        }

        public static string GetCloudEndureDistFolder_32Bit()
        {
            return "C:\\Program Files\\AWS Replication Agent\\dist";
        }

        /// <summary>
        /// Concatenates instead of combining, because the system drive root already ends in a
        /// separator: a root of C:\ gives C:\Temp\ followed by the subfolder. The folder is not
        /// created here.
        /// </summary>
        public static string GetAsrSetupTmpFolder() //for MySql installation
        {
            return GetSystemDrive() + "Temp\\ASRSetup";
        }

        /// <summary>
        /// Only the path inside the temp folder is built; nothing checks that the installer is
        /// there.
        /// </summary>
        public static string GetMySqlInstallerFile()
        {
            return Path.Combine(GetAsrSetupTmpFolder(), "mysql-installer-community-5.7.20.0.msi");
        }
        #endregion
    }
}
