/*
 * Runs a file-based license server. Clients drop encrypted request files ending in .lrq into a
 * working folder or a per-software subfolder. One worker thread per configured software name polls
 * for them, checks each one, decides whether to grant a concurrent seat, and writes an encrypted
 * .law response next to the request. Granted seats are kept per software name in
 * ActiveClientConnectionByType and expire when a client stops refreshing them within
 * ConnectionLifeTimeoutSec. Statistics are shared by all workers through properties guarded by one
 * static lock object, and request and response file work is serialized on the static locker
 * object. MaxConcurrentConnectionsByType and settings must be filled in before Start is called.
 */
using JalteRo.ClientRequestsManagement;
using AlnoVex.Common;
using AlnoVex.Helpers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

namespace AlnoVex.ClientRequestsManagement
{
    public class ClientRequestsProcessor
    {
        public List<ClientConnection> ActiveClientConnections = null;
        /// <summary>
        /// Maps a software name to its granted seats. Each list is a plain List that is changed by
        /// that name's worker, pruned on every polling pass, and read by the status writer.
        /// </summary>
        public ConcurrentDictionary<string, List<ClientConnection>> ActiveClientConnectionByType = null;
        /// <summary>
        /// Each key becomes one worker thread in Start. Its value holds the seat limit for that
        /// name and that name's own counters, next to the global ones below.
        /// </summary>
        public ConcurrentDictionary<string, LicenseSettingsStatistics> MaxConcurrentConnectionsByType = null;

        public int MaxConcurrentConnections = 3;

        //statistics

        public DateTime _Statistics_ServiceStartedDateTime = DateTime.Now;
        /// <summary>
        /// сколько было соединений единовременно за все время
        /// </summary>
        private int _Statistics_MaxConcurrentConnections = 0;

        private int _Statistics_TotalNumberOfDifferentUsers = 0;

        private int _Statistics_TotalNumberOfRejectedLicRequests = 0;

        /// <summary>
        /// Keys have the form ComputerName__WindowsUserName__AppUserName__SoftwareName. Key and
        /// value are the same string, so only key presence counts toward the distinct-user total.
        /// </summary>
        private StringDictionary _Statistics_DifferentUsersList = new StringDictionary();

        private int _Statistics_LoggedExceptions = 0;

        //usage log

        private DateTime UsageLogHour = DateTime.MinValue;
        //key = user name
        public ConcurrentDictionary<string, UsageLogRecord> UsageLogRecords = null;

        //stale request prevention
        private ConcurrentDictionary<string, int> FailedRequests_NotDeleted = null;
        /// <summary>
        /// A seat whose LastPingOfLife is older than this many seconds is dropped by
        /// RemoveTimedOutConnections. The value is also reported in status responses.
        /// </summary>
        public int ConnectionLifeTimeoutSec = 65;

        /// <summary>
        /// Each software name polls its own subfolder under this root. Request files placed
        /// directly in the root are scanned by every worker.
        /// </summary>
        public string WorkingFolder = @"C:\CYSATIXLicenseServer";
        public ALDLMSettings settings = null;
        public LMStatus Status = LMStatus.lmsInactive;
        /// <summary>
        /// When this is nonzero, a request that passed all other checks is rejected with status 1,
        /// and GlobalLicenseErrorMessage is appended to the response message.
        /// </summary>
        public int GlobalLicenseStatus = 0;
        public string GlobalLicenseErrorMessage = "";

        /// <summary>
        /// Copied into every response that reaches the seat check. WriteClientResponseToFile also
        /// falls back to it when a response carries no options of its own.
        /// </summary>
        public string license_options = null;

        // for integrity of working with files
        static ReaderWriterLock locker = new ReaderWriterLock();

        /// <summary>
        /// Static, so every instance shares this object. It guards each read and each write of the
        /// statistics properties, but each one separately.
        /// </summary>
        private static object LockStaticObject = new object();

        private DateTime Statistics_ServiceStartedDateTime {
            get { lock (LockStaticObject) { return _Statistics_ServiceStartedDateTime; } }
            set { lock (LockStaticObject) { _Statistics_ServiceStartedDateTime = value; } }
        }

        /// <summary>
        /// сколько было соединений единовременно за все время
        /// </summary>
        public int Statistics_MaxConcurrentConnections
        {
            get { lock (LockStaticObject) { return _Statistics_MaxConcurrentConnections; } }
            set { lock (LockStaticObject) { _Statistics_MaxConcurrentConnections = value; } }
        }

        /// <summary>
        /// сколько разных пользователей за все время
        /// </summary>
        public int Statistics_TotalNumberOfDifferentUsers
        {
            get { lock (LockStaticObject) { return _Statistics_TotalNumberOfDifferentUsers; } }
            set { lock (LockStaticObject) { _Statistics_TotalNumberOfDifferentUsers = value; } }
        }

        /// <summary>
        /// сколько было запросов всего которые не получили лицензию
        /// </summary>
        public int Statistics_TotalNumberOfRejectedLicRequests
        {
            get { lock (LockStaticObject) { return _Statistics_TotalNumberOfRejectedLicRequests; } }
            set { lock (LockStaticObject) { _Statistics_TotalNumberOfRejectedLicRequests = value; } }
        }

        /// <summary>
        /// список разных пользователей
        /// </summary>
        public StringDictionary Statistics_DifferentUsersList
        {
            get { lock (LockStaticObject) { return _Statistics_DifferentUsersList; } }
            set { lock (LockStaticObject) { _Statistics_DifferentUsersList = value; } }
        }

        /// <summary>
        /// сколько было исключений за все время
        /// </summary>
        public int Statistics_LoggedExceptions
        {
            get { lock (LockStaticObject) { return _Statistics_LoggedExceptions; } }
            set { lock (LockStaticObject) { _Statistics_LoggedExceptions = value; } }
        }

        private List<Thread> threads = null;

        /// <summary>
        /// Launches one Worker thread per key of MaxConcurrentConnectionsByType and passes the key
        /// as the thread argument. The workers set Status to active themselves. Start returns early
        /// when already active, and does nothing when the map is null or empty.
        /// </summary>
        public void Start()
        {
            if (Status == LMStatus.lmsActive) return;

            if (MaxConcurrentConnectionsByType != null && MaxConcurrentConnectionsByType.Count > 0)
            {
                threads = new List<Thread>();

                Thread t = null;
                foreach (string li in MaxConcurrentConnectionsByType.Keys)
                {
                    t = new Thread(new ParameterizedThreadStart(this.Worker));
                    if(MaxConcurrentConnectionsByType.Keys.Count > 0) t.Start(li);
                }

            }
        }

        /// <summary>
        /// Sets the shared Status to lmsStopRequested, which each worker checks after every file
        /// and after every polling pass, then waits 100 ms. If the workers have already finished,
        /// they have set Status to lmsInactive and nothing is aborted. Otherwise the threads held
        /// in the threads list are aborted.
        /// </summary>
        public void Stop()
        {
            if (Status == LMStatus.lmsInactive || Status == LMStatus.lmsStopRequested) return;

            Status = LMStatus.lmsStopRequested;
            Thread.Sleep(100);

            if (Status == LMStatus.lmsStopRequested)
            {
                threads.ForEach(x => { x.Abort(); });
                threads.Clear();
            }
            threads = null;
        }

        /// <summary>
        /// Worker sets lmFailed in its finally block and overwrites it with lmsInactive right
        /// after, so lmFailed is visible only for that short moment.
        /// </summary>
        public enum LMStatus
        {
            lmsInactive,
            lmsActive,
            lmsStopRequested,
            lmFailed
        }

        /// <summary>
        /// Worker loop for one software name, passed in as the thread argument. It marks the
        /// processor active, resets this name's seats and all counters, cleans the folder, and then
        /// repeats three steps until a stop is requested: process every pending request, prune
        /// expired seats, flush the usage log when the hour changes.
        /// </summary>
        private void Worker(object Name)
        {
            string st = (string) Name;

            try
            {
                Status = LMStatus.lmsActive;

                // The first worker creates the shared map. A later start clears only this name's
                // seat list and leaves the other names' lists alone.
                if (ActiveClientConnectionByType == null)
                {
                    ActiveClientConnectionByType = new ConcurrentDictionary<string, List<ClientConnection>>();
                }
                else
                {
                    if (ActiveClientConnectionByType.ContainsKey(st))
                    {
                        ActiveClientConnectionByType[st].Clear();
                    }
                }

                // Every worker start resets the global counters and the service start time. With
                // several software names they are reset once per thread.
                Statistics_MaxConcurrentConnections = 0;
                Statistics_TotalNumberOfDifferentUsers = 0;
                Statistics_TotalNumberOfRejectedLicRequests = 0;
                Statistics_ServiceStartedDateTime = DateTime.Now;
                Statistics_DifferentUsersList = new StringDictionary();
                Statistics_LoggedExceptions = 0;

                MaxConcurrentConnectionsByType[st].Statistics_MaxConcurrentConnections = 0;
                MaxConcurrentConnectionsByType[st].Statistics_TotalNumberOfDifferentUsers = 0;
                MaxConcurrentConnectionsByType[st].Statistics_TotalNumberOfRejectedLicRequests = 0;

                // For example, WorkingFolder C:\X and name Foo give C:\X\Foo. An empty name polls
                // the root itself.
                string searchPath = !String.IsNullOrEmpty(st) ? WorkingFolder + @"\" + st : WorkingFolder;

                // Removes leftover .lrq and .law files from this name's folder so that requests
                // from before the start are not answered. A failure only logs a warning and the
                // polling loop still runs.
                try
                {

                    // delete all old request and response files in server working folder

                    DeleteAllFilesInFolder(searchPath);
                }
                catch (Exception ex)
                {
                    string s = string.Format("Error cleaning working folder {0}: {1}", WorkingFolder, ex.ToString());
                    AppEventLogger.LogEvent("CYSATIXLicenseServer", s, EventLogEntryType.Warning);
                    Statistics_LoggedExceptions += 1;
                }

                // Keeps an hour already set by an earlier run, so the rollover check below keeps
                // comparing against it.
                if (UsageLogHour == DateTime.MinValue) UsageLogHour = DateTime.Now;
                // A single dictionary shared by all workers. Each worker start replaces it, which
                // drops any records collected so far.
                UsageLogRecords = new ConcurrentDictionary<string, UsageLogRecord>();

                while (true)
                {
                    // The root folder is scanned too. A root request is handled by whichever
                    // worker reaches it first and is counted against that worker's software name.
                    string[] fileEntries = Directory.GetFiles(searchPath, "*.lrq");
                    string[] controlEntries = Directory.GetFiles(WorkingFolder, "*.lrq");

                    // concat the two string arrays
                    string[] entries = new string[fileEntries.Length + controlEntries.Length];
                    // Builds one array with this name's files first and the root files after them.
                    System.Array.Copy(fileEntries, entries, fileEntries.Length);
                    System.Array.Copy(controlEntries, 0, entries, fileEntries.Length, controlEntries.Length);

                    if (entries != null)
                    {
                        foreach (string s in entries)
                        {
                            // Any exception from one file is logged and counted here, so one bad
                            // request cannot end the polling loop.
                            try
                            {
                                ProcessLicenseRequest(s, st);
                            }
                            catch (Exception ex)
                            {
                                string err = string.Format("Error processing license request {0}: {1}", s, ex.ToString());
                                AppEventLogger.LogEvent("CYSATIXLicenseServer", err, EventLogEntryType.Warning);
                                Statistics_LoggedExceptions += 1;
                            }
                            // Checking after every file lets a stop request cut a long batch
                            // short.
                            if (Status == LMStatus.lmsStopRequested)
                            {
                                break;
                            }
                        }
                    }

                    // Takes the monitor of the shared locker, which is also held around request
                    // reading, response writing and usage log updates. This keeps pruning from
                    // interleaving with them across workers.
                    lock (locker)
                    {
                        RemoveTimedOutConnections(st);
                    }

                    if (settings.StoreUsageLog)
                    {
                        // Compares only the hour part. For example, a log hour of 14 and a current
                        // time of 15:00 trigger a flush into this name's folder, a new hour, and
                        // clearing of the shared records.
                        if (UsageLogHour.Hour != DateTime.Now.Hour)
                        {
                            SaveUsageLogHourData(searchPath);
                            UsageLogHour = DateTime.Now;
                            UsageLogRecords.Clear();

                        }
                    }

                    if (Status == LMStatus.lmsStopRequested)
                    {
                        break;
                    }

                    // A 10 ms pause between passes, so an empty folder is not polled in a tight
                    // loop.
                    System.Threading.Thread.Sleep(10);
                }

                // On a normal exit this name's seats are dropped, so a restart begins with none.
                if (ActiveClientConnectionByType.ContainsKey(st))
                {
                    ActiveClientConnectionByType[st].Clear();
                }

            }
            catch (Exception ex)
            {
                // Any error that escapes the loop, such as a missing folder or a software name
                // without settings, ends this worker after logging.
                AlnoVex.Helpers.AppEventLogger.LogEvent("CYSATIXLicenseServer", ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
                Statistics_LoggedExceptions += 1;
            }
            finally
            {
                Status = LMStatus.lmFailed;
            }

            // Status is one field shared by all workers, so the first worker to end sets it for
            // the whole processor.
            Status = LMStatus.lmsInactive;

        }



        /// <summary>
        /// Handles one request file. A retry list of files that could not be deleted comes first,
        /// then test and status requests, then reading and checking the request, then the seat
        /// decision, and finally the response write. The step text records the current stage so the
        /// wrapped exception says where it failed.
        /// </summary>
        private void ProcessLicenseRequest(string RequestFileName, string SoftwareName)
        {
            string step = "";
            try
            {
                step = "Checking failed undeleted requests black list for " + RequestFileName;

                //check failed requests
                if (FailedRequests_NotDeleted != null)
                {
                    // A file on this list is never answered again. Each polling pass makes one
                    // delete attempt, and a warning is logged once, when the 100th attempt fails.
                    // From then on the file is skipped on every pass without another delete.
                    if (FailedRequests_NotDeleted.ContainsKey(RequestFileName))
                    {
                        int maxretryattempts = 100;
                        int attempts = FailedRequests_NotDeleted[RequestFileName];
                        if (attempts < maxretryattempts)
                        {
                            try
                            {
                                File.Delete(RequestFileName);
                                int removed = 0;
                                FailedRequests_NotDeleted.TryRemove(RequestFileName, out removed);
                            }
                            catch (Exception ex)
                            {
                                attempts++;
                                FailedRequests_NotDeleted[RequestFileName] = attempts;
                                if (attempts == maxretryattempts)
                                {
                                    string err = string.Format("Error deleting request file {0} - {1} attempts failed: {2}",
                                        RequestFileName, maxretryattempts.ToString(), ex.ToString());
                                    AppEventLogger.LogEvent("CYSATIXLicenseServer", err, EventLogEntryType.Warning);
                                    Statistics_LoggedExceptions += 1;
                                }
                            }
                        }
                        return;
                    }
                }

                step = "Checking for test request " + RequestFileName;

                // Matches any name ending in test.lrq. For example, x\test.lrq loses its last
                // three characters and becomes x\test.law.
                if (RequestFileName.EndsWith("test.lrq"))
                {
                    step = "Test request processing";
                    File.Delete(RequestFileName);
                    string respfile = RequestFileName.Substring(0, RequestFileName.Length - 3) + "law";
                    WriteTestResponseToFile(respfile);
                    return;
                }

                step = "Checking for status request " + RequestFileName;

                // The status response is written while the locker monitor is held, so the seat
                // lists it copies are not pruned or changed by other workers meanwhile.
                if (RequestFileName.EndsWith("status.lrq"))
                {
                    step = "Status request processing";
                    File.Delete(RequestFileName);
                    string respfile = RequestFileName.Substring(0, RequestFileName.Length - 3) + "law";
                    lock (locker)
                    {
                        WriteStatusResponseToFile(respfile);
                    }
                    return;
                }




                step = "Reading client request " + RequestFileName;
                ClientLicenseRequest request = null;

                lock (locker)
                {
                    request = ReadClientRequestFromFile(RequestFileName);
                }
                // Status -1 means reading threw, for example because the file was still locked.
                // The file goes on the retry list with count 1 and gets no response. TryAdd does
                // nothing if the file is already listed.
                if (request.RequestReadingStatus == -1)
                {
                    if (FailedRequests_NotDeleted == null) FailedRequests_NotDeleted = new ConcurrentDictionary<string, int>();
                    FailedRequests_NotDeleted.TryAdd(RequestFileName, 1);
                    return;
                }
                //delete request file
                try
                {
                    step = "Deleting client request file " + RequestFileName;
                    File.Delete(RequestFileName);
                }
                catch
                {
                    // A failed delete does not stop the response from being written. On the next
                    // pass the file is found on the retry list and only its deletion is retried,
                    // not its processing.
                    if (FailedRequests_NotDeleted == null) FailedRequests_NotDeleted = new ConcurrentDictionary<string, int>();
                    FailedRequests_NotDeleted.TryAdd(RequestFileName, 1);
                }

                step = "Working on response object";
                //init response
                var response = new ClientLicenseResponse(request);
                // Status codes used below: 0 granted, 1 rejected, 2 existing seat over the limit,
                // 3 invalid request. When several checks fail, each one overwrites Message, so
                // only the last message remains.
                response.Status = 0;


                // Reading status -2 (too few lines) and -3 (hash mismatch) both become response
                // status 3.
                if (request.RequestReadingStatus != 0)
                {
                    response.Status = 3;
                    response.Message = "CYSATIX License Server: " + request.RequestReadingMessage;
                }

                //check for the date differences
                TimeSpan dtdif = response.CurrentClientDateTime - response.CurrentServerDateTime;
                // More than two days either way is rejected. For example, a client clock 3 days
                // ahead gives 3 > 2 and status 3.
                if (dtdif.TotalDays > 2 || dtdif.TotalDays < -2)
                {
                    response.Status = 3;
                    response.Message = "CYSATIX License Server: Invalid request - the difference between server time and client time is too large. Possible license violation attempt.";
                }

                // Empty identity fields are replaced with UNDEFINED so that the response writer
                // encrypts a non-empty value.
                if (String.IsNullOrEmpty(response.ComputerName))
                {
                    response.Status = 3;
                    response.Message = "CYSATIX License Server: Invalid Computer name";
                    response.ComputerName = "UNDEFINED";
                }
                if (String.IsNullOrEmpty(response.AppUserName))
                {
                    response.Status = 3;
                    response.Message = "CYSATIX License Server: Invalid AppUserName";
                    response.AppUserName = "UNDEFINED";
                }
                if (String.IsNullOrEmpty(response.WindowsUserName))
                {
                    response.Status = 3;
                    response.Message = "CYSATIX License Server: Invalid WindowsUserName";
                    response.WindowsUserName = "UNDEFINED";
                }

                // Applied only while the request is still valid, so invalid requests keep their
                // status 3.
                if (response.Status == 0 && GlobalLicenseStatus != 0)
                {
                    response.Status = 1;
                    response.Message = "CYSATIX License Server: License request rejected: " + GlobalLicenseErrorMessage;
                }


                // The indexer throws for a software name with no settings. The wrapper below adds
                // the current step to that exception.
                int maxconn = MaxConcurrentConnectionsByType[SoftwareName].MaxConcurrentConnections;

                //get connections list of reqeusted type
                List<ClientConnection> connections = null;
                if (!ActiveClientConnectionByType.ContainsKey(SoftwareName))
                {
                    connections = new List<ClientConnection>();
                    ActiveClientConnectionByType.TryAdd(SoftwareName, connections);
                }
                else
                {
                    connections = ActiveClientConnectionByType[SoftwareName];
                }

                // Only still-valid requests reach seat counting and the usage log. Invalid or
                // globally rejected requests get a response but change no seat.
                if (response.Status == 0)
                {
                    response.license_options = license_options;
                    // IsExistingConnection matches four fields, while GetExistingConnection
                    // matches only computer and both user names. The seat it refreshes is
                    // therefore the first one with those three values.
                    bool foundexisting = IsExistingConnection(request, SoftwareName);

                    if (foundexisting)
                    {
                        response.Status = 0;
                        ClientConnection existingcon = GetExistingConnection(request, SoftwareName);
                        existingcon.UpdateLastPingOfLife();
                        // An existing seat is refreshed even when over the limit. The limit is
                        // exceeded only when the count is strictly greater: with a maximum of 3,
                        // four seats give status 2 and three seats give status 0.
                        if (connections.Count > maxconn)
                        {
                            response.Status = 2;
                            response.Message = "CYSATIX License Server: Possible license violation, number of maximal concurrent licenses exceeded!";
                        }
                    }
                    else
                    {
                        // A new client needs a free seat. With a maximum of 3, three seats mean
                        // rejection with status 1, and two seats mean a new seat is added, making
                        // three.
                        if (connections.Count >= maxconn)
                        {
                            response.Status = 1;
                            response.Message = string.Format("CYSATIX License Server: License request rejected, maximal allowed number of concurrent connections ({0}) is reached.", maxconn);
                            Statistics_TotalNumberOfRejectedLicRequests += 1;
                            MaxConcurrentConnectionsByType[SoftwareName].Statistics_TotalNumberOfRejectedLicRequests += 1;
                        }
                        else
                        {
                            response.Status = 0;
                            var cc = new ClientConnection(request);
                            connections.Add(cc);
                            // The per-type figure is the one compared here. When it is exceeded,
                            // the global figure is set to this type's count as well.
                            if (MaxConcurrentConnectionsByType[SoftwareName].Statistics_MaxConcurrentConnections < connections.Count)
                            {
                                Statistics_MaxConcurrentConnections = connections.Count;
                                MaxConcurrentConnectionsByType[SoftwareName].Statistics_MaxConcurrentConnections = connections.Count;
                            }

                            // Key used only for counting distinct users. The first grant for a new
                            // combination raises both the global and the per-type user counters.
                            string diffusernamesrecord = cc.ComputerName + "__" + cc.WindowsUserName + "__" + cc.AppUserName + "__" + cc.SoftwareName;

                            if (!Statistics_DifferentUsersList.ContainsKey(diffusernamesrecord))
                            {
                                Statistics_DifferentUsersList.Add(diffusernamesrecord, diffusernamesrecord);
                                Statistics_TotalNumberOfDifferentUsers += 1;
                                MaxConcurrentConnectionsByType[SoftwareName].Statistics_TotalNumberOfDifferentUsers += 1;
                            }
                        }
                    }

                    // The usage log counts statuses 0 and 1. Status 2 increments neither counter
                    // in UpdateUsageLog.
                    if (settings.StoreUsageLog)
                    {
                        lock (locker)
                        {
                            UpdateUsageLog(request.WindowsUserName, request.ComputerName, response.Status, SoftwareName);
                        }
                    }
                }


                step = "Writing response file";

                //write response to file
                string respFileName = RequestFileName.Substring(0, RequestFileName.Length - 3) + "law";

                step = "Writing response file " + respFileName;

                lock (locker)
                {
                    WriteClientResponseToFile(respFileName, response);
                }


            }
            catch (Exception ex)
            {
                // The error is rethrown with the failing step for Worker to log and count. Any
                // partial response is not written.
                string err = string.Format("Error {0}: {1}", step, ex.ToString());
                throw new Exception(err, ex);
            }
        }

        /// <summary>
        /// Keeps one record per Windows user name for the current hour. Computer and app name come
        /// from that user's first request in the hour, and later requests from other computers add
        /// to the same record.
        /// </summary>
        private void UpdateUsageLog(string userName, string computerName, int status, string AppName)
        {
            UsageLogRecord ulr = null;

            if (!UsageLogRecords.TryGetValue(userName, out ulr))
            {
                ulr = new UsageLogRecord();

                ulr.UsageDateTime = UsageLogHour;
                ulr.UserName = userName;
                ulr.ComputerName = computerName;
                ulr.AppName = AppName;

                UsageLogRecords.TryAdd(userName, ulr);
            }

            if (status == 0)
                ulr.RequestsPerInterval++;
            else if (status == 1)
                ulr.RequestsPerIntervalRejected++;
        }

        /// <summary>
        /// Appends one comma-separated line per user, with the fields log date as yyyyMMdd, hour as
        /// HH, user, computer, granted count, UsageMinutesPerInterval and rejected count.
        /// UsageMinutesPerInterval is not set anywhere in this class.
        /// </summary>
        private void SaveUsageLogHourData(string searchPath)
        {
            string fileName = !String.IsNullOrEmpty(searchPath) ? Path.Combine(searchPath, "UsageLog.log") : Path.Combine(WorkingFolder, "UsageLog.log");
            StringBuilder sb = new StringBuilder();
            foreach (UsageLogRecord r in UsageLogRecords.Values)
            {
                sb.AppendFormat("{0:yyyyMMdd},{0:HH},{1},{2},{3},{4},{5}",
                    UsageLogHour,
                    r.UserName,
                    r.ComputerName,
                    r.RequestsPerInterval,
                    r.UsageMinutesPerInterval,
                    r.RequestsPerIntervalRejected);
                sb.AppendLine();
            }
            // When no requests arrived in the hour, no file is written.
            if (sb.Length == 0) return;
            try
            {
                FileIOHelper.AppendStringToFile(fileName, sb.ToString(), false);
            }
            catch (Exception ex)
            {
                AppEventLogger.LogEvent("CYSATIXLicenseServer", "Exception during usage log save operation: " + ex.ToString(), EventLogEntryType.Error);
                Statistics_LoggedExceptions += 1;
            }

        }

        /// <summary>
        /// Request layout, one line each: [0] computer, [1] Windows user, [2] app
        /// user, [3] client time, [4] hash, [5] app name, each encrypted with its own key. Status 0
        /// means valid, -2 too few lines, -3 hash mismatch, -1 any exception.
        /// </summary>
        private ClientLicenseRequest ReadClientRequestFromFile(string RequestFileName)
        {
            var cr = new ClientLicenseRequest();
            string step = "";

            //parse file
            try
            {
                step = "Reading license request file " + RequestFileName;
                string fileContent = FileIOHelper.ReadStringFromFile(RequestFileName, 4, 10, settings.ClientRequestReadDelayMs);

                string[] lines = fileContent.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);

                // Fewer than five lines returns -2 before any decryption is tried.
                if (lines.Length < 5)
                {
                    cr.RequestReadingStatus = -2;
                    cr.RequestReadingMessage = "Wrong license request file - invalid number of parameters";
                    return cr;
                }

                string str;

                // The hash covers the raw encrypted text of the first four lines, each followed by
                // a newline, not their decrypted values.
                StringBuilder sbhash = new StringBuilder();

                step = "Reading first request line";
                //reading computer name
                str = lines[0];
                sbhash.AppendLine(str);
                //decrypt computer name
                str = AlnoVex.Helpers.PRIDETRAEncryptionHelper.Decrypt(str, "<ENCRYPTION_KEY_1>");

                cr.ComputerName = str;

                step = "Reading second request line";

                //reading windows user name
                str = lines[1];
                sbhash.AppendLine(str);
                //decrypt windows user name
                str = AlnoVex.Helpers.PRIDETRAEncryptionHelper.Decrypt(str, "<ENCRYPTION_KEY_2>");

                cr.WindowsUserName = str;

                step = "Reading third request line";
                //reading application user name
                str = lines[2];
                sbhash.AppendLine(str);
                //decrypt application user name
                str = AlnoVex.Helpers.PRIDETRAEncryptionHelper.Decrypt(str, "<ENCRYPTION_KEY_3>");

                cr.AppUserName = str;

                step = "Reading fourth request line";
                //reading date/time
                str = lines[3];
                sbhash.AppendLine(str);
                //decrypt date/time
                str = AlnoVex.Helpers.PRIDETRAEncryptionHelper.Decrypt(str, "<ENCRYPTION_KEY_4>");
                step = "Retrieving and converting request date/time";
                //convert to datetime
                int year = int.Parse(str.Substring(0, 4));
                int month = int.Parse(str.Substring(4, 2));
                int day = int.Parse(str.Substring(6, 2));
                int hour = int.Parse(str.Substring(9, 2));
                int min = int.Parse(str.Substring(12, 2));
                int sec = int.Parse(str.Substring(15, 2));
                cr.CurrentClientDateTime = new DateTime(year, month, day, hour, min, sec);

                string hash = AlnoVex.Helpers.PRIDETRAEncryptionHelper.Hash(sbhash.ToString());

                // The app name is read before the hash check, so a file without a sixth line
                // throws here and ends with -1 rather than -3.
                str = lines[5];
                str = AlnoVex.Helpers.PRIDETRAEncryptionHelper.Decrypt(str, "<ENCRYPTION_KEY_5>");
                cr.AppName = str;

                step = "Reading fifth request line";
                //reading hash
                str = lines[4];
                str = AlnoVex.Helpers.PRIDETRAEncryptionHelper.Decrypt(str, "<ENCRYPTION_KEY_6>");


                //invalid hash
                if (hash != str)
                {
                    cr.RequestReadingStatus = -3;
                    cr.RequestReadingMessage = "Wrong license request file - invalid hash!!! Possible license violation attempt.";
                    return cr;
                }

                //all ok - request is valid
                cr.RequestReadingStatus = 0;
            }
            catch (Exception ex)
            {
                string err = string.Format("Error {0}: {1}", step, ex.ToString());
                cr.RequestReadingStatus = -1;
                cr.RequestReadingMessage = err;
                AlnoVex.Helpers.AppEventLogger.LogEvent("CYSATIXLicenseServer", err, System.Diagnostics.EventLogEntryType.Warning);
                Statistics_LoggedExceptions += 1;
            }


            //ARCHIVE
            if (settings != null && settings.StoreRequestsArchive)
            {
                string archFileName = RequestFileName.Replace(WorkingFolder, WorkingFolder + @"\Archive");
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(archFileName));
                    if (File.Exists(archFileName)) File.Delete(archFileName);
                    File.Copy(RequestFileName, archFileName);
                }
                catch (Exception ex)
                {
                    string s = string.Format("Error archiving request file {0}: {1}", archFileName, ex.ToString());
                    AlnoVex.Helpers.AppEventLogger.LogEvent("CYSATIXLicenseServer", s, System.Diagnostics.EventLogEntryType.Warning);
                    Statistics_LoggedExceptions += 1;
                }
            }

            return cr;

        }

        /// <summary>
        /// Writes eight encrypted lines followed by an encrypted hash line. These are computer,
        /// Windows user, app user, client time, server time, client time with the status, message,
        /// and license options. The content goes to a temporary file first and is then moved into
        /// place, so the .law name appears only once complete. Any failure is rethrown with its
        /// step.
        /// </summary>
        private void WriteClientResponseToFile(string ResponseFileName, ClientLicenseResponse response)
        {
            string step = "";

            StringBuilder sb = new StringBuilder();

            try
            {

                step = "response composing file name";
                // Replaces the last character with 1, so a.law is written first as a.la1.
                string ResponseFileNameTemp = ResponseFileName.Substring(0, ResponseFileName.Length - 1) + "1";

                step = "writing response parameter #1";

                string liner = response.ComputerName;
                step = "writing response parameter #1 (encryption)";
                // Only adds a note to the step text for diagnostics. The empty value is still
                // passed to Encrypt.
                if (String.IsNullOrEmpty(liner)) step += " String is NULL!!!";
                liner = AlnoVex.Helpers.PRIDETRAEncryptionHelper.Encrypt(liner, "<ENCRYPTION_KEY_5>");

                step = "writing response parameter #1 (sb.AppendLine)";
                sb.AppendLine(liner);

                step = "writing response parameter #2";

                liner = response.WindowsUserName;
                if (String.IsNullOrEmpty(liner)) step += " String is NULL!!!";
                liner = AlnoVex.Helpers.PRIDETRAEncryptionHelper.Encrypt(liner, "<ENCRYPTION_KEY_7>");

                sb.AppendLine(liner);

                step = "writing response parameter #3";
                liner = response.AppUserName;
                if (String.IsNullOrEmpty(liner)) step += " String is NULL!!!";
                liner = AlnoVex.Helpers.PRIDETRAEncryptionHelper.Encrypt(liner, "<ENCRYPTION_KEY_8>");
                sb.AppendLine(liner);

                step = "writing response parameter #4";
                liner = response.CurrentClientDateTime.ToString("yyyyMMdd HH:mm:ss");
                liner = AlnoVex.Helpers.PRIDETRAEncryptionHelper.Encrypt(liner, "<ENCRYPTION_KEY_8>");
                sb.AppendLine(liner);

                //server time
                step = "writing response parameter #5";
                liner = response.CurrentServerDateTime.ToString("yyyyMMdd HH:mm:ss");
                liner = AlnoVex.Helpers.PRIDETRAEncryptionHelper.Encrypt(liner, "<ENCRYPTION_KEY_7>");
                sb.AppendLine(liner);

                //status: current time + response.Status
                step = "writing response parameter #6";
                // The client time text is followed directly by the status digit, for example
                // yyyyMMdd HH:mm:ss text and then 0 for a granted request.
                liner = response.CurrentClientDateTime.ToString("yyyyMMdd HH:mm:ss") + response.Status.ToString();
                liner = AlnoVex.Helpers.PRIDETRAEncryptionHelper.Encrypt(liner, "<ENCRYPTION_KEY_5>");
                sb.AppendLine(liner);

                //license response message
                step = "writing response parameter #7";
                liner = response.Message;
                liner = AlnoVex.Helpers.PRIDETRAEncryptionHelper.Encrypt(liner, "<ENCRYPTION_KEY_7>");
                sb.AppendLine(liner);

                step = "Writing license options (HEX) to response file";
                if (response.license_options != null)
                    liner = response.license_options;
                else
                    liner = license_options;
                liner = AlnoVex.Helpers.PRIDETRAEncryptionHelper.Encrypt(liner, "<ENCRYPTION_KEY_5>");
                sb.AppendLine(liner);

                step = "writing response parameter #8";
                // The hash covers all eight encrypted lines written so far, including their
                // newlines.
                liner = AlnoVex.Helpers.PRIDETRAEncryptionHelper.Hash(sb.ToString());
                liner = AlnoVex.Helpers.PRIDETRAEncryptionHelper.Encrypt(liner, "<ENCRYPTION_KEY_8>");
                sb.AppendLine(liner);


                step = "Deleting temporary response file " + ResponseFileNameTemp;
                // File.Delete does not throw for a missing file. This clears a temporary file left
                // over from an earlier failed write.
                File.Delete(ResponseFileNameTemp);

                step = "Writing temporary response file " + ResponseFileNameTemp;
                FileIOHelper.WriteStringToFile(ResponseFileNameTemp, sb.ToString());

                step = "Deleting response file " + ResponseFileName;
                // The old response is deleted first because File.Move throws when the destination
                // already exists.
                File.Delete(ResponseFileName);

                step = "Renaming temp.response file " + ResponseFileNameTemp + " to " + ResponseFileName;
                File.Move(ResponseFileNameTemp, ResponseFileName);

            }
            catch (Exception ex)
            {
                string err = string.Format("Error {0}: {1}", step, ex.ToString());
                throw new Exception(err, ex);
            }
        }

        /// <summary>
        /// Writes OK to the .la1 name and moves it onto the .law name. Unlike the other writers, it
        /// does not delete an existing .law first.
        /// </summary>
        private void WriteTestResponseToFile(string ResponseFileName)
        {
            string respfile = ResponseFileName.Substring(0, ResponseFileName.Length - 1) + "1";
            TextWriter tw = new StreamWriter(respfile);
            tw.WriteLine("OK");
            tw.Close();

            File.Move(respfile, ResponseFileName);
        }

        /// <summary>
        /// Builds and serializes an XML snapshot of every software name's seats, the summed limits
        /// and all counters. It writes a temporary file and renames it while holding the
        /// ReaderWriterLock's writer lock, which is released in the finally block even on failure.
        /// </summary>
        private void WriteStatusResponseToFile(string ResponseFileName)
        {
            string step = "Gathering status information";

            List<ClientConnection> connclientlist = new List<ClientConnection>();
            foreach (var li in ActiveClientConnectionByType.Values)
            {
                if(li.Count>0) connclientlist.AddRange(li);
            }
            
            int maxconnections = 0;
            StatusResponse sr = new StatusResponse();

            foreach (string li in MaxConcurrentConnectionsByType.Keys)
            {
                // Sums the per-name limits. For example, limits of 3 and 5 are reported as 8.
                maxconnections += MaxConcurrentConnectionsByType[li].MaxConcurrentConnections;
            }

            try
            {
                // int.MaxValue is used as the timeout, so the call waits until the writer lock is
                // free.
                locker.AcquireWriterLock(int.MaxValue); //Infinite

                sr.ActiveClientConnections = connclientlist;
                sr.ConnectionLifeTimeoutSec = ConnectionLifeTimeoutSec;
                sr.GlobalLicenseErrorMessage = GlobalLicenseErrorMessage;
                sr.GlobalLicenseStatus = GlobalLicenseStatus;
                sr.MaxConcurrentConnections = maxconnections;
                sr.Status = (int)Status;
                sr.WorkingFolder = WorkingFolder;
                sr.Statistics_ServiceStartedDateTime = Statistics_ServiceStartedDateTime;
                sr.Statistics_MaxConcurrentConnections = Statistics_MaxConcurrentConnections;
                sr.Statistics_TotalNumberOfDifferentUsers = Statistics_TotalNumberOfDifferentUsers;
                sr.Statistics_TotalNumberOfRejectedLicRequests = Statistics_TotalNumberOfRejectedLicRequests;
                sr.Statistics_LoggedExceptions = Statistics_LoggedExceptions;
                sr.LicenseStatistics = new List<LicenseSettingsStatistics>(MaxConcurrentConnectionsByType.Values);


                string ResponseFileNameTemp = ResponseFileName.Substring(0, ResponseFileName.Length - 1) + "1";

                step = "Writing temporary response file " + ResponseFileNameTemp;
                XmlSerializer formatter = new XmlSerializer(typeof(StatusResponse));

                StreamWriter fs = null;
                // A serialization error is logged and not rethrown. The delete and move below
                // still run on whatever the temporary file holds.
                try
                {
                    fs = new StreamWriter(ResponseFileNameTemp);
                    formatter.Serialize(fs, sr);
                    fs.Close();
                }
                catch (Exception ex)
                {
                    string err = string.Format("Exception saving License Manager status response to file {0} : {1}", ResponseFileNameTemp, ex.ToString());
                    AlnoVex.Helpers.AppEventLogger.LogEvent("CYSATIXLicenseServer", err, System.Diagnostics.EventLogEntryType.Error);
                    Statistics_LoggedExceptions += 1;
                }
                finally
                {
                    if (fs != null) fs.Close();
                }

                step = "Deleting response file " + ResponseFileName;
                File.Delete(ResponseFileName);

                step = "Renaming temp.response file " + ResponseFileNameTemp + " to " + ResponseFileName;
                File.Move(ResponseFileNameTemp, ResponseFileName);

            }
            finally
            {
                locker.ReleaseWriterLock();
            }

        }

        /// <summary>
        /// Reads a status file written by WriteStatusResponseToFile, with DTD processing prohibited
        /// and no resolver. On any read error it logs and returns an empty StatusResponse. The file
        /// is deleted afterwards in either case.
        /// </summary>
        public StatusResponse ReadStatusResponseFromFile(string ResponseFileName)
        {
            StatusResponse sr = new StatusResponse();

            XmlSerializer formatter = new XmlSerializer(typeof(StatusResponse));
            FileStream fs = null;

            try
            {
                fs = new FileStream(ResponseFileName, FileMode.Open);
                XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (XmlReader reader = XmlReader.Create(fs, readerSettings))
                {
                    sr = (StatusResponse)formatter.Deserialize(reader);
                }
                fs.Close();
            }
            catch (Exception ex)
            {
                string err = string.Format("Exception reading License Manager status response from file {0} : {1}", ResponseFileName, ex.ToString());
                AlnoVex.Helpers.AppEventLogger.LogEvent("CYSATIXLicenseServer", err, System.Diagnostics.EventLogEntryType.Error);

            }
            finally
            {
                if (fs != null) fs.Close();
            }

            File.Delete(ResponseFileName);

            return sr;

        }

        /// <summary>
        /// Looks for a seat of this software name with the same computer, Windows user, app user
        /// and app name. It returns false when the name has no list yet.
        /// </summary>
        private bool IsExistingConnection(ClientLicenseRequest request, string SoftwareName)
        {
            bool result = false;

            if (!ActiveClientConnectionByType.ContainsKey(SoftwareName)) return result;


            List<ClientConnection> connections = ActiveClientConnectionByType[SoftwareName];

            foreach (ClientConnection cc in connections)
            {
                if (request.ComputerName == cc.ComputerName
                    && request.WindowsUserName == cc.WindowsUserName
                    && request.AppUserName == cc.AppUserName &&
                    request.AppName == cc.SoftwareName
                    )
                {
                    result = true;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the first seat that matches computer, Windows user and app user. App name is not
        /// compared, and the result is null when the name has no list.
        /// </summary>
        private ClientConnection GetExistingConnection(ClientLicenseRequest request, string SoftwareName)
        {
            ClientConnection result = null;

            if (!ActiveClientConnectionByType.ContainsKey(SoftwareName)) return result;


            List<ClientConnection> connections = ActiveClientConnectionByType[SoftwareName];

            foreach (ClientConnection cc in connections)
            {
                if (request.ComputerName == cc.ComputerName
                    && request.WindowsUserName == cc.WindowsUserName
                    && request.AppUserName == cc.AppUserName)
                {
                    result = cc;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Drops the seats of one software name that have not pinged within the timeout. For
        /// example, with a timeout of 65 s, a seat last pinged 70 s ago is removed. Expired seats
        /// are collected first and removed afterwards, so the list is not changed while it is being
        /// scanned.
        /// </summary>
        private void RemoveTimedOutConnections(string SoftwareName)
        {
            if (!ActiveClientConnectionByType.ContainsKey(SoftwareName)) return;

            try
            {

                var connections = new List<ClientConnection>();

                var con = ActiveClientConnectionByType[SoftwareName];

                if (con.Count > 0)
                {
                    ClientConnection cc;



                    //check if connections are valid and remove timed out connections
                    for (int i = con.Count - 1; i >= 0; i--)
                    {
                        cc = con[i];
                        TimeSpan ts = DateTime.Now - cc.LastPingOfLife;
                        if (ts.TotalSeconds > ConnectionLifeTimeoutSec) connections.Add(cc);
                    }


                    if (connections.Count > 0)
                    {
                        foreach (ClientConnection c in connections)
                        {
                            con.Remove(c);
                        }
                    }

                }




                if (MaxConcurrentConnectionsByType.ContainsKey(SoftwareName))
                {
                    // After every pass the per-type figure is set to the current seat count. The
                    // peak check in ProcessLicenseRequest then compares against this value.
                    MaxConcurrentConnectionsByType[SoftwareName].Statistics_MaxConcurrentConnections = ActiveClientConnectionByType[SoftwareName].Count;
                }

            }
            catch (Exception ex)
            {
                // Only the message is logged here, and the exception counter is not raised.
                AlnoVex.Helpers.AppEventLogger.LogEvent("CYSATIXLicenseServer", "RemoveTimedOutConnections: " + ex.Message, System.Diagnostics.EventLogEntryType.Error);
            }

        }


        /// <summary>
        /// Deletes only top-level files whose names end in the letters lrq or law. Subfolders such
        /// as Archive are left untouched.
        /// </summary>
        private void DeleteAllFilesInFolder(string path)
        {
            string[] fileEntries = Directory.GetFiles(path);
            foreach (string s in fileEntries)
            {
                if (s.EndsWith("lrq") || s.EndsWith("law")) File.Delete(s);
            }
        }


    }
}
