/*
 * Prepares a ClientRequestsProcessor before it serves clients. It loads settings, reads and
 * verifies the server license file in the working folder, and copies the licensed limits onto the
 * processor. A failure is reported in three ways: through GlobalLicenseStatus and
 * GlobalLicenseErrorMessage, through the Windows event log, and as the returned status, where 0
 * means ready. The stage string records the current step, so an unexpected exception is logged
 * together with the step it happened in.
 */
using System;

using AlnoVex.Helpers;
using AlnoVex.LicenseManagement;
using AlnoVex.ClientRequestsManagement;

using System.Diagnostics;
using System.IO;

namespace AlnoVex.Common
{
 public class LicenseServerFacade
    {

        public static int InitializeClientRequestsProcessor(ClientRequestsProcessor LMProcess)
        {
            // Reset first, so a repeated call does not keep an earlier failure.
            LMProcess.GlobalLicenseStatus = 0;//Current license status
            LMProcess.GlobalLicenseErrorMessage ="";
            int ret = 0;
            string stage = "";
            try
            {
                stage = "Reading LM Settings";
                int Status;string ErrMsg;
                SettingsManager settingsManager = new SettingsManager();
                // LoadSettings falls back to defaults on failure and reports it only in Status,
                // which is not checked here. A missing Settings.xml therefore continues with the
                // default working folder.
                ALDLMSettings settings = settingsManager.LoadSettings(out Status, out ErrMsg);
                LMProcess.WorkingFolder = settings.WorkingFolder;
                LMProcess.settings = settings;


                stage = "Reading License file";
                ServerLicenseManager licManager = new ServerLicenseManager();
                licManager.WorkingFolder = settings.WorkingFolder;
                licManager.UseWebAPI = settings.UseWebAPI;
                // The license file name is fixed: ServerLicense.cfg inside the working folder.
                LicenseData LDAT = licManager.ReadLicenseFile((licManager.WorkingFolder + "\\ServerLicense.cfg"), out ret, out ErrMsg);
                if (ret != 0)
                {
                    LMProcess.GlobalLicenseStatus = ret;
                    LMProcess.GlobalLicenseErrorMessage = ErrMsg;
                    AppEventLogger.LogEvent("CYSATIXLicenseServer", ErrMsg, EventLogEntryType.Error);
                    // A read failure returns before verification, so the processor's connection
                    // limits are left as they were.
                    return ret;
                }

                stage = "Verifying License file";
                ret = licManager.VerifyLicense(LDAT, out ErrMsg);
                if (ret != 0)
                {
                    // Codes -1 through -9 get the longer message about the license being tied to
                    // one computer, and every other nonzero code gets the short form. For example,
                    // ret = -3 takes the first branch, while ret = -10 or ret = 2 takes the
                    // second.
                    if (ret < 0 && ret > -10)
                    {
                        LMProcess.GlobalLicenseStatus = ret;
                        LMProcess.GlobalLicenseErrorMessage = "Invalid license: " + ErrMsg + "\nPossibly license was generated for another PC, or PC configuration was changed.\nThe license file is valid only for one computer which it was generated for - do not copy it to other computers.\nIf it is correct computer and it's configuration was changed - please contact your software vendor.";
                    }
                    else
                    {
                        LMProcess.GlobalLicenseStatus = ret;
                        LMProcess.GlobalLicenseErrorMessage = "Invalid license: " + ErrMsg;
                    }
                    // A verification failure does not return here. Control reaches the end of the
                    // method, which returns the nonzero ret.
                    AppEventLogger.LogEvent("CYSATIXLicenseServer", LMProcess.GlobalLicenseErrorMessage, EventLogEntryType.Error);
                }
                else
                {
                    LMProcess.license_options = LDAT.LicenseOptions;
                    LMProcess.MaxConcurrentConnections = LDAT.MaxConcurrentConnections;
                    LMProcess.MaxConcurrentConnectionsByType = LDAT.MaxConcurrentConnectionsByType;
                    
                    // Each key of MaxConcurrentConnectionsByType names a subfolder of the working
                    // folder, and the subfolder is created if it is missing. For example, key
                    // "AppA" under folder D:\Work gives D:\Work\AppA.
                    if (LMProcess.MaxConcurrentConnectionsByType.Keys.Count > 0)
                    {
                        foreach (string AppFolder in LMProcess.MaxConcurrentConnectionsByType.Keys)
                        {
                            string SubFolder = licManager.WorkingFolder +"\\"+ AppFolder;
                            if (!Directory.Exists(SubFolder))
                            {
                                Directory.CreateDirectory(SubFolder);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                string msg = string.Format("Error while {0}: {1}", stage, e.ToString());
                AppEventLogger.LogEvent("CYSATIXLicenseServer",msg,EventLogEntryType.Error);
                // Any exception, including one from directory creation, returns -1.
                // GlobalLicenseStatus is not set on this path, so it keeps whatever value an
                // earlier branch left, 0 if none.
                return -1;
            }
            return ret;
        }

    }
}
