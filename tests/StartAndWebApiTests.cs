/*
 * End-to-end tests of startup and the Web API. HostedApi is a class fixture shared by every test
 * here: it runs an Engine with a limit of 2, self-hosts the Web API routes on a free loopback port
 * as Program does, and disposes both after the last test. Requests reuse the Engine.Request lines
 * plus an app folder name encrypted with Engine.AppFolderKey, which picks the engine subfolder; an
 * unknown folder gets 500. Other tests cover startup without a valid licence, concurrent logouts
 * into the shared cached list, statistics, and the service monitor through files and through the
 * Web API.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.Caching;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.SelfHost;
using AlnoVex.ClientRequestsManagement;
using AlnoVex.Common;
using AlnoVex.Helpers;
using AlnoVex.LicenseManagement;
using AlnoVex.ServiceMonitor;
using JalteRo.WebApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LicenseServer.Tests
{
    /// <summary>
    /// The Web API hosted as the program hosts it, on a free loopback port, over a running engine.
    /// </summary>
    public sealed class HostedApi : IDisposable
    {
        public readonly Engine Engine = new Engine(limit: 2);
        public readonly HttpClient Client = new HttpClient();
        public readonly string Url;
        private readonly HttpSelfHostServer server;

        public HostedApi()
        {
            // Port 0 lets the system choose a free port, which is read and released so the
            // self-host can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://localhost:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            var config = new HttpSelfHostConfiguration(Url);
            WebApiConfig.Register(config);
            server = new HttpSelfHostServer(config);
            server.OpenAsync().Wait();
        }

        /// <summary>
        /// Posts body as JSON to api/ClientLicenseFile/{action}. With acceptJson false there is no
        /// Accept header, which the ClientLicense test shows gives 415.
        /// </summary>
        public HttpResponseMessage Post(string action, object body, bool acceptJson = true)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, Url + "api/ClientLicenseFile/" + action);
            request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            if (acceptJson)
                request.Headers.Accept.ParseAdd("application/json");
            return Client.SendAsync(request).Result;
        }

        public void Dispose()
        {
            // The server closes before the engine is disposed, so no request reaches a disposed
            // engine.
            server.CloseAsync().Wait();
            Engine.Dispose();
        }
    }

    public class StartAndWebApiTests : IClassFixture<HostedApi>
    {
        /// <summary>
        /// The encrypted GENERAL folder name that the GetStatistics path query takes.
        /// </summary>
        public static readonly string GeneralFolder = PRIDETRAEncryptionHelper.Encrypt("GENERAL", Engine.AppFolderKey);
        private readonly HostedApi api;

        public StartAndWebApiTests(HostedApi api)
        {
            this.api = api;
        }

        /// <summary>
        /// Moves the five request lines into LicenseInfo in request order and adds the encrypted
        /// app folder name.
        /// </summary>
        private static LicenseInfo Request(string computer, string appFolder)
        {
            string[] lines = Engine.Request(computer, "user1", DateTime.Now);
            return new LicenseInfo
            {
                ComputerName = lines[0], WindowsUserName = lines[1], AppUserName = lines[2],
                CurrentClientDateTime = lines[3], DataHash = lines[4],
                AppName = PRIDETRAEncryptionHelper.Encrypt(appFolder, Engine.AppFolderKey),
            };
        }

        [Fact]
        public void WithoutValidLicense_StartSaysWhyAndRunsNoWorker()
        {
            string folder = Engine.NewFolder();
            int status; string errMsg;
            // Saves to the default SettingsManager location, so the new processor loads a working
            // folder that has no licence file.
            new SettingsManager().SaveSettings(new ALDLMSettings { WorkingFolder = folder }, out status, out errMsg);
            // Mono's file-backed event log, so the logged reason can be read back
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(folder, "EventLog"));
            try
            {
                var processor = new ClientRequestsProcessor();
                // Initialisation gives -1; the reason goes to GlobalLicenseErrorMessage and also
                // to the Application event log.
                Assert.Equal(-1, LicenseServerFacade.InitializeClientRequestsProcessor(processor));
                Assert.StartsWith("License file not found", processor.GlobalLicenseErrorMessage);
                Assert.Contains(new EventLog("Application").Entries.Cast<EventLogEntry>(), e => e.Message == processor.GlobalLicenseErrorMessage);
                // Start after failed initialisation leaves the processor inactive with no per-type
                // connection table. The 200 ms wait gives a worker time to appear if one were
                // started.
                processor.Start();
                Thread.Sleep(200);
                Assert.Equal(ClientRequestsProcessor.LMStatus.lmsInactive, processor.Status);
                Assert.Null(processor.ActiveClientConnectionByType);

                // The licence file is found but belongs to another computer, so initialisation
                // still fails and no limits are set.
                new ServerLicenseManager().WriteLicenseFile(ServerLicenseManagerTests.OtherComputerLicense(), Path.Combine(folder, "ServerLicense.cfg"));
                processor = new ClientRequestsProcessor();
                Assert.Equal(-1, LicenseServerFacade.InitializeClientRequestsProcessor(processor));
                Assert.Contains("generated for another PC", processor.GlobalLicenseErrorMessage);
                Assert.Null(processor.MaxConcurrentConnectionsByType);
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
                // Settings.xml back to the hosted engine's folder
                new SettingsManager().SaveSettings(api.Engine.Processor.settings, out status, out errMsg);
            }
        }

        [Fact]
        public void Ping_Answers200()
        {
            // Ping takes no body, so a GET is enough.
            Assert.Equal(HttpStatusCode.OK, api.Client.GetAsync(api.Url + "api/ClientLicenseFile/Ping").Result.StatusCode);
        }

        [Fact]
        public void ClientLicense_ReturnsTheEnginesAnswer()
        {
            HttpResponseMessage response = api.Post("ClientLicense", Request("WEBPC", "GENERAL"));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            LicenseInfo info = JsonConvert.DeserializeObject<LicenseInfo>(response.Content.ReadAsStringAsync().Result);
            // The status comes back inside the returned LicenseInfo, and ComputerName comes back
            // encrypted, as in the file-based tests.
            Assert.Equal(0, Engine.StatusOf(info.Status));
            Assert.Equal("WEBPC", PRIDETRAEncryptionHelper.Decrypt(info.ComputerName, "<ENCRYPTION_KEY_5>"));

            Assert.Equal(HttpStatusCode.UnsupportedMediaType, api.Post("ClientLicense", Request("WEBPC", "GENERAL"), acceptJson: false).StatusCode);

            // An app folder that does not exist under the working folder gives 500, with a message
            // naming no valid directory.
            response = api.Post("ClientLicense", Request("WEBPC", "NOSUCHAPP"));
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("no valid directory", response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void ClientLRQFile_WritesTheFiveLineRequest()
        {
            // a folder no worker watches, so the request stays to be read
            Directory.CreateDirectory(Path.Combine(api.Engine.WorkingFolder, "OTHER"));
            LicenseInfo request = Request("LRQPC", "OTHER");
            Assert.Equal(HttpStatusCode.OK, api.Post("ClientLRQFile", request).StatusCode);

            // The file name joins the four encrypted fields with double underscores; the file
            // holds all five fields in request order.
            string file = Path.Combine(api.Engine.WorkingFolder, "OTHER",
                request.ComputerName + "__" + request.WindowsUserName + "__" + request.AppUserName + "__" + request.CurrentClientDateTime + ".lrq");
            Assert.Equal(new[] { request.ComputerName, request.WindowsUserName, request.AppUserName, request.CurrentClientDateTime, request.DataHash },
                File.ReadAllLines(file));
        }

        [Fact]
        public void ConcurrentLogouts_AllReachTheSharedLogoutList()
        {
            // LogoutUser finds the list as logoutList inside a MemoryCache named
            // RunTimeLangCachedStorage, which is itself stored under that name in
            // MemoryCache.Default.
            var logoutList = new Dictionary<string, LicenseInfo>();
            var storage = new MemoryCache("RunTimeLangCachedStorage");
            storage.Set("logoutList", logoutList, DateTimeOffset.MaxValue);
            MemoryCache.Default.Set("RunTimeLangCachedStorage", storage, DateTimeOffset.MaxValue);
            // 5000 parallel logouts with distinct computer names go into a plain Dictionary, which
            // is not thread-safe; a count of 5000 means none was lost.
            Parallel.For(0, 5000, i => new ClientFileMngr().LogoutUser(JObject.FromObject(new LicenseInfo
            {
                ComputerName = PRIDETRAEncryptionHelper.Encrypt("PC" + i, "<computer-name-key>"), AppName = "GENERAL",
            })));
            Assert.Equal(5000, logoutList.Count);
        }

        [Fact]
        public void GetStatistics_ReturnsTheEnginesStatus()
        {
            // path carries the encrypted folder name. The answer reports the engine's limit of 2
            // and its working folder.
            HttpResponseMessage response = api.Client.GetAsync(api.Url + "api/ClientLicenseFile/GetStatistics?path=" + GeneralFolder).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            StatusResponse status = JsonConvert.DeserializeObject<StatusResponse>(response.Content.ReadAsStringAsync().Result);
            Assert.Equal(2, status.MaxConcurrentConnections);
            Assert.Equal(api.Engine.WorkingFolder, status.WorkingFolder);
        }

        [Fact]
        public void Monitor_GetsTheRunningEnginesStatus_FromFilesAndWebApi()
        {
            // One live connection from MONPC gives the monitor something to list.
            Assert.Equal(0, Engine.StatusOf(api.Engine.Ask("monpc", Engine.Request("MONPC", "user1", DateTime.Now))));
            var monitor = new ServiceMonitorHelper { WorkingFolder = api.Engine.WorkingFolder };
            StatusResponse status; int code; string errMsg;

            // The same engine is read twice, first through its working folder and then through the
            // Web API at the hosted URL.
            monitor.GetServiceStatus(out status, out code, out errMsg);
            Assert.Equal(0, code);
            Assert.Equal(2, status.MaxConcurrentConnections);
            Assert.Contains(status.ActiveClientConnections, c => c.ComputerName == "MONPC");

            status = monitor.GetServiceStatusWebApi(api.Url).Result;
            Assert.Equal(0, status.GlobalLicenseStatus);
            Assert.Equal(2, status.MaxConcurrentConnections);
            Assert.Contains(status.ActiveClientConnections, c => c.ComputerName == "MONPC");
        }

        [Fact]
        public void Monitor_WithoutEngine_GetsStatusMinus1()
        {
            // A working folder with a GENERAL subfolder but no engine to answer gives -1.
            var monitor = new ServiceMonitorHelper { WorkingFolder = Engine.NewFolder() };
            Directory.CreateDirectory(Path.Combine(monitor.WorkingFolder, "GENERAL"));
            StatusResponse status; int code; string errMsg;
            monitor.GetServiceStatus(out status, out code, out errMsg);
            Assert.Equal(-1, code);
        }
    }
}
