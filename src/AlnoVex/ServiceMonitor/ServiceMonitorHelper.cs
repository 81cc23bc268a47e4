/*
 * Asks the licensing service for its status in one of two ways. GetServiceStatus uses a file
 * handshake in the app's subfolder of the working folder. It writes a request under a temporary
 * name, renames it to status.lrq, then polls for a status.law reply, which ClientRequestsProcessor
 * parses before the file is deleted. GetServiceStatusWebApi instead calls the web API's
 * GetStatistics route and deserializes the JSON reply. Both report failure through status codes in
 * the result or in out parameters rather than by throwing.
 */
using AlnoVex;
using AlnoVex.ClientRequestsManagement;
using AlnoVex.Common;
using AlnoVex.Helpers;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace AlnoVex.ServiceMonitor
{
    public class ServiceMonitorHelper
    {
        public String WorkingFolder = "C:\\CYSATIXLicenseServer";
        
        /// <summary>
        /// Kept in its encrypted form: GetServiceStatus decrypts it to get the app subfolder name,
        /// while GetServiceStatusWebApi sends it unchanged as the path query value for the server
        /// to decrypt.
        /// </summary>
        public String GeneralLicenseFolder = "7B243E357F2723";

        /// <summary>
        /// constructor
        /// </summary>
        public ServiceMonitorHelper()
        {
        }

        public void GetServiceStatus(out StatusResponse statusResponse, out int Status, out string ErrMsg)
        {
            statusResponse = new StatusResponse();
            Status = 0;
            ErrMsg = "";
            string msg = "obtaining server status";

            JalteRo.WebApi.ClientFileMngr fdm = new JalteRo.WebApi.ClientFileMngr();
            // The decryption runs before the try block, so an exception here reaches the caller
            // instead of producing Status -10.
            String tmpAppName = fdm.GetDecryptedAppFolder(GeneralLicenseFolder);
            try
            {
                String f1 = WorkingFolder + "\\" +tmpAppName+ "\\status.lr1" ;
                String f2 = WorkingFolder + "\\" + tmpAppName + "\\status.lrq";
                String f3 = WorkingFolder + "\\" + tmpAppName + "\\status.law";
                String workingFolder = WorkingFolder + "\\" + tmpAppName;
                msg = "obtaining server status - writing request file "+ f1;
                // The request is written under the .lr1 name and renamed to status.lrq only once
                // complete, so the .lrq file appears in a single step.
                FileIOHelper.WriteStringToFile(f1, "What's up, dude?");
                msg = "obtaining server status - writing request file " + f2;
                // Old request and reply files are removed first, so a leftover status.law is not
                // read as the answer to this request; File.Move would also throw if status.lrq
                // still existed.
                if (File.Exists(f2))
                    File.Delete(f2);
                if (File.Exists(f3))
                    File.Delete(f3);
                File.Move(f1, f2);
                msg = "obtaining server status - waiting for response";
                DateTime timeInvoked = DateTime.Now;
                for (; ; )
                {
                    // Polls about every 10 ms until the reply file shows up or the timeout below
                    // is reached.
                    string[] files = Directory.GetFiles(workingFolder, "status.law");
                    if (files != null && files.Length > 0)
                    {
                        // Short pause before reading, giving the writer of status.law time to
                        // finish the file.
                        Thread.Sleep(100);
                        msg = "obtaining server status - reading response file";
                        ClientRequestsProcessor clreqproc = new ClientRequestsProcessor();
                        statusResponse = clreqproc.ReadStatusResponseFromFile(f3);
                        File.Delete(f3);
                        break;
                    }
                    else
                    {
                        TimeSpan ts = DateTime.Now - timeInvoked;
                        // After more than 6 seconds without a reply, Status becomes -1, and
                        // statusResponse stays the empty object created at the start.
                        if (ts.TotalSeconds > 6)
                        {
                            Status = -1;
                            ErrMsg = "Licensing Service does not respond\nThe service is not running or working folder settings are inconsistent/incorrect.";
                            break;
                        }
                    }
                    Thread.Sleep(10);
                }
            }
            catch (Exception exc)
            {
                // ErrMsg is overwritten on the next line, so callers only get the pointer to the
                // event log; the full message and exception go to the log.
                Status = -10;
                ErrMsg = "Unexpected exception in Monitor during " + msg;
                ErrMsg = "See Windows Event log for more information";

                string errorMessage = String.Format("Unexpected exception in Monitor during {0} : {1}", msg, exc.ToString());
                AlnoVex.Helpers.AppEventLogger.LogEvent("CYSATIXLicenseServer", errorMessage, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// url must already end with '/', because the route is appended without a separator.
        /// </summary>
        public async Task<StatusResponse> GetServiceStatusWebApi(String url)
        {
            StatusResponse statusResponse = new StatusResponse();
            HttpClient client = new HttpClient();
            try
            {
                HttpResponseMessage response = await client.GetAsync(url + "api/ClientLicenseFile/GetStatistics?path=" + GeneralLicenseFolder);
                if (response != null)
                {
                    string responseBody = await response.Content.ReadAsStringAsync();
                    statusResponse = JsonConvert.DeserializeObject<StatusResponse>(responseBody);
                }

                // A non-OK HTTP status sets GlobalLicenseStatus to -1 on the deserialized object.
                // If deserialization yielded null, that assignment throws and the catch below
                // returns a fresh response with Status -3.
                if (statusResponse != null && response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    response.EnsureSuccessStatusCode();
                }
                else
                {
                    statusResponse.GlobalLicenseStatus = -1;
                }
            }
            catch(Exception ex)
            {
                // Any exception, such as a network failure or invalid JSON, gives a new response
                // with Status -3 and the inner exception's message when there is one.
                statusResponse = new StatusResponse();
                statusResponse.GlobalLicenseErrorMessage = ex.InnerException == null ? ex.Message : ex.InnerException.Message;
                statusResponse.Status = -3;
            }
            return statusResponse;
        }
    }
}
