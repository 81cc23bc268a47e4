/*
 * Implements the web API side of a file exchange with the licensing service. Each request's JSON
 * is mapped to LicenseInfo and written as a one-field-per-line .lrq file, either in the working
 * folder taken from settings or in the app subfolder named by decrypting AppName. The service
 * answers with a .law file of the same base name, which CheckClientLicense polls for, parses and
 * deletes. GetStatictics does the same for status requests using fixed status.* names. Built paths
 * are checked with IsPathInFolder and rejected when they resolve outside the expected folder; a
 * static lock serializes settings loading and file work across all instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using System.Web.Http;
using AlnoVex.ClientRequestsManagement;
using AlnoVex.LicenseManagement;
using AlnoVex.Helpers;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.IO;
using Newtonsoft.Json.Linq;
using AlnoVex.ServiceMonitor;
using System.Runtime.Caching;

namespace JalteRo.WebApi
{
    /// <summary>
    /// using this object becouse WebApi cas not able to 
    /// connect to some existed classes. have to copy the 
    /// required functionality into this proj.
    /// </summary>
    public class ClientFileMngr
    {
        /// <summary>
        /// Static, so requests served by different ClientFileMngr instances still share one lock.
        /// </summary>
        private static object LockStaticObject = new object();

        /// <summary>
        /// Returns the working folder from the settings. On a load failure it returns an empty
        /// string with lStatus set to -1 and lErrMsg as set by the loader.
        /// </summary>
        protected internal String GetWorkingFolder(out int lStatus, out string lErrMsg)
        {
            String WorkingFolder = String.Empty;
            lStatus = 0;
            lErrMsg = String.Empty;
            AlnoVex.Common.SettingsManager settings = new AlnoVex.Common.SettingsManager();
            AlnoVex.Common.ALDLMSettings LicSettings = null;
            lock (LockStaticObject)
            {
                // Only the settings load itself runs under the lock.
                LicSettings = settings.LoadSettings(out lStatus, out lErrMsg);
            }
            if (lStatus == 0)
            {
                WorkingFolder = LicSettings.WorkingFolder;
            }
            else
                lStatus = -1;
            return WorkingFolder;
        }

        /// <summary>
        /// Both paths are made absolute and stripped of trailing separators, then compared
        /// case-insensitively; null or empty means the current directory. With base C:\Work,
        /// C:\Work\App\a.lrq passes. C:\WorkOther\a.lrq fails because a separator must follow the
        /// base. C:\Work\..\Other resolves to C:\Other and fails.
        /// </summary>
        private static bool IsPathInFolder(String baseFolder, String path)
        {
            String baseFull = Path.GetFullPath(String.IsNullOrEmpty(baseFolder) ? "." : baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            String full = Path.GetFullPath(String.IsNullOrEmpty(path) ? "." : path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return full.Equals(baseFull, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(baseFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Request (.lrq) and answer (.law) files share this base name, which is how an answer is
        /// matched to its request.
        /// </summary>
        private String CreateFileNameFromLicenseInfo(LicenseInfo info)
        {
            // Fields are joined as received, with no decryption, so the same JSON always yields
            // the same base name in CreateLRQFile, CreateLRQ and CheckClientLicense.
            String fileName = info.ComputerName + "__" + info.WindowsUserName + "__" + info.AppUserName + "__" + info.CurrentClientDateTime;
            return fileName;
        }

        /// <summary>
        /// add to the logout list in ram
        /// </summary>
        protected internal void LogoutUser(JObject data)
        {
            LicenseInfo info = FromJObject2BO(data);
            String cacheKeyID= "logoutList";

            // The fields are decrypted before the key is built. The key ends with AppName rather
            // than the client time, so repeated logouts of one user and app map to the same entry.
            info.ComputerName = AlnoVex.Helpers.PRIDETRAEncryptionHelper.Decrypt(info.ComputerName, "<computer-name-key>");
            info.WindowsUserName = AlnoVex.Helpers.PRIDETRAEncryptionHelper.Decrypt(info.WindowsUserName, "<windows-user-key>");
            info.AppUserName = AlnoVex.Helpers.PRIDETRAEncryptionHelper.Decrypt(info.AppUserName, "<app-user-key>");
            String key = info.ComputerName + "__" + info.WindowsUserName + "__" + info.AppUserName + "__" + info.AppName;

            // Records anything only if MemoryCache.Default holds a MemoryCache under this name; if
            // the entry is absent or of another type, the call silently does nothing.
            if (System.Runtime.Caching.MemoryCache.Default.Contains("RunTimeLangCachedStorage"))
            {
                System.Runtime.Caching.MemoryCache fdm = System.Runtime.Caching.MemoryCache.Default["RunTimeLangCachedStorage"] as System.Runtime.Caching.MemoryCache;

                if (fdm != null)
                {
                    // The "logoutList" entry is assumed to be present; if it is missing,
                    // logoutList is null and ContainsKey throws.
                    Dictionary<string, LicenseInfo> logoutList =fdm.Get(cacheKeyID) as Dictionary<string, LicenseInfo>;
                    // The cached list is shared by every request thread.
                    lock (logoutList)
                    {
                        // For a duplicate key, the first LicenseInfo stored is kept.
                        if (!logoutList.ContainsKey(key))
                        {
                            logoutList.Add(key, info);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null on any failure: settings, request file, path check, or no parsable answer.
        /// In the last case error stays empty. LawFileName is set as soon as the request file
        /// succeeds, even if no answer is read.
        /// </summary>
        protected internal LicenseInfo CheckClientLicense(JObject data, out String LawFileName, out String error)
        {
            LawFileName = string.Empty;
            error = String.Empty;
            LicenseInfo tmpInfo = FromJObject2BO(data);
            LicenseInfo info = null;
            int status;
            String workingFolder = GetWorkingFolder(out status, out error);
            if (status != 0)
                return info;
            bool success = false;
            lock (LockStaticObject)
            {
                // Errors from CreateLRQFile come back through error and stop the exchange before
                // any polling.
                success = CreateLRQFile(data, workingFolder, out error);
            }
            if (success)
            {
                // Built from the same undecrypted fields as the request file, so the expected
                // answer name matches the request name with .law in place of .lrq.
                LawFileName = CreateFileNameFromLicenseInfo(tmpInfo) + ".law";
                String tmpAppName = GetDecryptedAppFolder(tmpInfo.AppName);
                String lawAppFolder = Path.Combine(workingFolder, tmpAppName);
                String LawFullPath = Path.Combine(workingFolder, tmpAppName, LawFileName);
                if (!IsPathInFolder(workingFolder, lawAppFolder) || !IsPathInFolder(lawAppFolder, LawFullPath))
                {
                    error = "Invalid license file name";
                    return info;
                }
                // Polling runs under the static lock, so for up to about 10 seconds other requests
                // needing the lock wait.
                lock (LockStaticObject)
                {
                    info = GetLAWLicenseData(LawFullPath);
                    if (info != null && File.Exists(LawFullPath))
                    {
                        // AppName is copied back because FromStrings2BO does not read it from the
                        // answer file.
                        info.AppName = tmpInfo.AppName;
                        // The answer is deleted only when it parsed; a file with the wrong line
                        // count stays on disk.
                        File.Delete(LawFullPath);
                    }
                }
            }
            return info;
        }

        /// <summary>
        /// Checks up to 10 times, one second apart, so at most about 10 seconds. Once the file
        /// exists it is read at once, and null is returned if it never appeared or did not parse.
        /// </summary>
        protected internal LicenseInfo GetLAWLicenseData(String FileName)
        {
            // read license data from the file.
            LicenseInfo info = null;
            int numOfPolls = 10;
            int i = 0;
            while (i < numOfPolls)
            {
                if (!File.Exists(FileName))
                {
                    System.Threading.Thread.Sleep(1000);
                    i++;
                    continue;
                }
                String[] data = File.ReadAllLines(FileName);
                info = FromStrings2BO(data);
                break;
            }
            return info;
        }

        /// <summary>
        /// Decrypts with a fixed key. The result names the app subfolder for license requests and
        /// for status requests.
        /// </summary>
        public String GetDecryptedAppFolder(String App)
        {
            return AlnoVex.Helpers.PRIDETRAEncryptionHelper.Decrypt(App, "<app-folder-key>");
        }

        /// <summary>
        /// The app subfolder must already exist; it is not created here, and without it the call
        /// fails with an error message.
        /// </summary>
        protected internal bool CreateLRQFile(JObject data, String workingfolder, out String error)
        {
            LicenseInfo info = FromJObject2BO(data);
            error = string.Empty;
            String FileName = CreateFileNameFromLicenseInfo(info) + ".lrq";
            String strAppFolder = GetDecryptedAppFolder(info.AppName);
            String appFolderPath = System.IO.Path.Combine(workingfolder, strAppFolder);
            if (!IsPathInFolder(workingfolder, appFolderPath) || !System.IO.Directory.Exists(appFolderPath))
            {
                error = "There is no valid directory to create license file";
                return false;
            }
            String lrqFileName = System.IO.Path.Combine(workingfolder, strAppFolder, FileName);
            if (!IsPathInFolder(appFolderPath, lrqFileName))
            {
                error = "Invalid license request file name";
                return false;
            }

            // If a request with the same name is already pending, it is left untouched and the
            // call still returns true, so a retry with identical fields reuses it.
            if (!File.Exists(lrqFileName))
            {
                using (StreamWriter sw = File.CreateText(lrqFileName))
                {
                    // Six lines in this order: computer name, Windows user, app user, client time,
                    // data hash, app name.
                    sw.WriteLine(info.ComputerName);
                    sw.WriteLine(info.WindowsUserName);
                    sw.WriteLine(info.AppUserName);
                    sw.WriteLine(info.CurrentClientDateTime);
                    sw.WriteLine(info.DataHash);
                    sw.WriteLine(info.AppName);
                }
            }
            else
            {
                error = "";
            }

            return true;
        }

        /// <summary>
        /// Unlike CreateLRQFile, an empty AppName places the request directly in the working
        /// folder, the folder's existence is not checked, and only five lines are written, without
        /// AppName.
        /// </summary>
        protected internal bool CreateLRQ(JObject data, out String error)
        {
            LicenseInfo info = FromJObject2BO(data);
            error = string.Empty;
            int status;
            String workingFolder = GetWorkingFolder(out status, out error);
            if (status != 0)
                return false;
            String FileName = CreateFileNameFromLicenseInfo(info) + ".lrq";
            String FullFileNameLRQ = string.Empty;
            String requestFolder = workingFolder;
            if (string.IsNullOrEmpty(info.AppName))
            {
                FullFileNameLRQ = Path.Combine(workingFolder, FileName);
            }
            else
            {
                String strAppFolder = GetDecryptedAppFolder(info.AppName);

                requestFolder = Path.Combine(workingFolder, strAppFolder);
                FullFileNameLRQ = Path.Combine(workingFolder, strAppFolder, FileName);
            }
            if (!IsPathInFolder(workingFolder, requestFolder) || !IsPathInFolder(requestFolder, FullFileNameLRQ))
            {
                error = "Invalid license request file name";
                return false;
            }
            if (!File.Exists(FullFileNameLRQ))
            {
                // If the target folder does not exist, File.CreateText throws
                // DirectoryNotFoundException, which is not caught here.
                using (StreamWriter sw = File.CreateText(FullFileNameLRQ))
                {
                    sw.WriteLine(info.ComputerName);
                    sw.WriteLine(info.WindowsUserName);
                    sw.WriteLine(info.AppUserName);
                    sw.WriteLine(info.CurrentClientDateTime);
                    sw.WriteLine(info.DataHash);
                }
            }
            return true;
        }

        /// <summary>
        /// All six keys must be present: a missing key makes the indexer return null, and ToString
        /// then throws.
        /// </summary>
        protected internal LicenseInfo FromJObject2BO(JObject data)
        {
            LicenseInfo info = new LicenseInfo();
            info.ComputerName = data["ComputerName"].ToString();
            info.WindowsUserName = data["WindowsUserName"].ToString();
            info.AppUserName = data["AppUserName"].ToString();
            info.CurrentClientDateTime = data["CurrentClientDateTime"].ToString();
            info.DataHash = data["DataHash"].ToString();
            info.AppName = data["AppName"].ToString();
            return info;
        }

        /// <summary>
        /// Accepts only an answer of exactly 10 lines and maps the first nine; the tenth line is
        /// ignored and any other count gives null.
        /// </summary>
        protected internal LicenseInfo FromStrings2BO(String[] data)
        {
            LicenseInfo info = null;
            if (data.Length == 10)
            {
                info = new LicenseInfo();
                info.ComputerName = data[0];
                info.WindowsUserName = data[1];
                info.AppUserName = data[2];
                info.CurrentClientDateTime = data[3];
                info.CurrentServerDateTime = data[4];
                info.Status = data[5];
                info.Message = data[6];
                info.LicenseOptions = data[7];
                info.DataHash = data[8];
            }
            return info;
        }

        /// <summary>
        /// The WorkingFolder argument is the encrypted app folder name; it is decrypted and
        /// combined with the folder from settings. Settings failure, a path outside that folder, or
        /// a missing directory returns null with Status -10. A timeout returns the response with
        /// Status -1, and an exception returns the default response with Status -10.
        /// </summary>
        protected internal AlnoVex.ClientRequestsManagement.StatusResponse GetStatictics(String WorkingFolder, out int Status, out String ErrMsg)
        {
            AlnoVex.ClientRequestsManagement.StatusResponse statusResponse = new AlnoVex.ClientRequestsManagement.StatusResponse();
            Status = 0;
            ErrMsg = "";
            String msg = " WebAPI obtaining server status";
            WorkingFolder = GetDecryptedAppFolder(WorkingFolder);
            String WFSetting = GetWorkingFolder(out Status, out ErrMsg);
            if (Status != 0 || String.IsNullOrEmpty(WFSetting))
            {
                Status = -10;
                // This message is replaced on the next line, so the caller only sees the pointer
                // to the event log.
                ErrMsg = "WebAPI Unexpected exception in Monitor during " + msg;
                ErrMsg = "See Windows Event log for more information";
                string errorMessage = String.Format("Unexpected exception in Monitor during {0} : {1}", msg, ("Working folder is empty" + ErrMsg));
                AlnoVex.Helpers.AppEventLogger.LogEvent("CYSATIXLicenseServer", errorMessage, EventLogEntryType.Error);
                statusResponse = null;
                return statusResponse; 
            }
            WorkingFolder = System.IO.Path.Combine(WFSetting, WorkingFolder);
            if (!IsPathInFolder(WFSetting, WorkingFolder))
            {
                ErrMsg = "Invalid working directory";
                Status = -10;
                statusResponse = null;
                return statusResponse;
            }
            if (!System.IO.Directory.Exists(WorkingFolder))
            {
                ErrMsg = "Working directory doesn't exist: " + WorkingFolder;
                AlnoVex.Helpers.AppEventLogger.LogEvent("CYSATIXLicenseServer", ErrMsg, EventLogEntryType.Error);
                Status = -10;
                statusResponse = null;
                return statusResponse;
            }
            // The whole status exchange holds the shared lock, so it cannot overlap with another
            // status request or with license request file creation.
            lock (LockStaticObject)
            {
                try
                {
                    String f1 = WorkingFolder + "\\status.lr1";
                    String f2 = WorkingFolder + "\\status.lrq";
                    msg = "WebAPI obtaining server status - writing request file " + f1;
                    FileIOHelper.WriteStringToFile(f1, "What's up, dude?");
                    msg = "WebAPI obtaining server status - writing request file " + f2;
                    if (File.Exists(f2))
                        File.Delete(f2);
                    if (File.Exists(WorkingFolder + "\\status.law"))
                        File.Delete(WorkingFolder + "\\status.law");
                    File.Move(f1, f2);
                    msg = "WebAPI obtaining server status - waiting for response";
                    System.DateTime timeInvoked = System.DateTime.Now;
                    for (; ; )
                    {
                        string[] files = Directory.GetFiles(WorkingFolder, "status.law");
                        if (files != null && files.Length > 0)
                        {
                            Thread.Sleep(100);
                            msg = "obtaining server status - reading response file";
                            ClientRequestsProcessor clreqproc = new ClientRequestsProcessor();
                            // The reply is not deleted after reading here; the next status request
                            // removes it before writing its own request.
                            statusResponse = clreqproc.ReadStatusResponseFromFile(WorkingFolder + "\\status.law");
                            break;
                        }
                        else
                        {
                            TimeSpan ts = System.DateTime.Now - timeInvoked;
                            // Waits up to 15 seconds, longer than the 6 seconds allowed in
                            // ServiceMonitorHelper.GetServiceStatus.
                            if (ts.TotalSeconds > 15)
                            {
                                Status = -1;
                                ErrMsg = "WebAPI Licensing Service does not respond\nThe service is not running or working folder settings are inconsistent/incorrect.";
                                // The timeout is also written into the response itself, because
                                // the controller still returns a non-null response with Status -1
                                // as 200 OK.
                                statusResponse.Status = Status;
                                statusResponse.GlobalLicenseStatus = Status;
                                statusResponse.GlobalLicenseErrorMessage = ErrMsg;
                                break;
                            }
                        }
                        Thread.Sleep(10);
                    }
                }
                catch (Exception ex)
                {
                    Status = -10;
                    ErrMsg = "WebAPI Unexpected exception in Monitor during " + msg;
                    ErrMsg = "See Windows Event log for more information";

                    string errorMessage = String.Format("WebAPI Unexpected exception in Monitor during {0} : {1}", msg, ex.ToString());
                    AlnoVex.Helpers.AppEventLogger.LogEvent("CYSATIXLicenseServer", errorMessage, EventLogEntryType.Error);
                }
            }
            return statusResponse;
        }
    }

    /// <summary>
    /// Data carried between the JSON request, the .lrq and .law files, and the JSON reply the
    /// controller returns; FromStrings2BO defines which answer line fills which property.
    /// </summary>
    public class LicenseInfo
    {
        public String ComputerName { get; set; }
        public String WindowsUserName { get; set; }
        public String AppUserName { get; set; }
        public String CurrentClientDateTime { get; set; }
        public String CurrentServerDateTime { get; set; }
        public String Status { get; set; }
        public String Message { get; set; }
        public String LicenseOptions { get; set; }
        public String DataHash { get; set; }
        public String AppName { get; set; }
    }
}
