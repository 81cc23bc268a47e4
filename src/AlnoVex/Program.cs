/*
 * Console host for the licence engine. It initialises the request processor through
 * LicenseServerFacade and starts it even on a nonzero code; the startup tests show it then stays
 * inactive. When enabled, it self-hosts the Web API routes over the same process. It then blocks
 * until Ctrl+C and shuts down in reverse order.
 */
using System;
using System.Threading;
using System.Web.Http.SelfHost;

using AlnoVex.ClientRequestsManagement;
using AlnoVex.Common;

namespace AlnoVex
{
    class Program
    {
        /// <summary>
        /// Starts the engine behind the server licence check and, when settings.UseWebAPI, hosts
        /// the Web API at settings.WebAPI; runs until Ctrl+C.
        /// </summary>
        static void Main(string[] args)
        {
            ClientRequestsProcessor LMProcess = new ClientRequestsProcessor();
            int ret = LicenseServerFacade.InitializeClientRequestsProcessor(LMProcess);
            Console.WriteLine("License server initialized: {0}", ret);
            if (ret != 0)
                Console.WriteLine(LMProcess.GlobalLicenseErrorMessage);
            LMProcess.Start();

            HttpSelfHostServer server = null;
            if (LMProcess.settings.UseWebAPI)
            {
                HttpSelfHostConfiguration config = new HttpSelfHostConfiguration(LMProcess.settings.WebAPI);
                JalteRo.WebApi.WebApiConfig.Register(config);
                server = new HttpSelfHostServer(config);
                server.OpenAsync().Wait();
                Console.WriteLine("Web API listening at {0}", LMProcess.settings.WebAPI);
            }

            ManualResetEvent stop = new ManualResetEvent(false);
            // Setting e.Cancel keeps the process from ending at once, so the shutdown steps after
            // WaitOne still run.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();

            // server stays null when UseWebAPI is off. The API is closed before Stop, so no
            // request reaches a stopping processor.
            if (server != null)
                server.CloseAsync().Wait();
            LMProcess.Stop();
        }
    }
}
