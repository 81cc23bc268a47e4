/*
 * Exposes ClientFileMngr through Web API actions. Ping checks liveness, ClientLicense submits a
 * request and waits for the answer, ClientLRQFile only drops a request file, and GetStatistics
 * returns the service status. Both POST actions require an Accept header listing application/json
 * and answer 415 otherwise. Each action does its file work and polling synchronously on the
 * request thread, then wraps the finished response in Task.Factory.StartNew.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Xml.Serialization;
using JalteRo.WebApi;
using System.Runtime.Caching;
using JalteRo.Common;
using JalteRo.ClientRequestsManagement;
using AlnoVex.ClientRequestsManagement;

namespace JalteRo.WebApi.Controllers
{
    public class ClientLicenseFileController : ApiController
    {
        private ClientFileMngr Mngr = null;

        /// <summary>
        /// Created on first use and reused for the rest of this controller instance.
        /// </summary>
        private ClientFileMngr ClientMngr
        {
            get
            {
                if (Mngr == null)
                    Mngr = new ClientFileMngr();
                return Mngr;
            }
        }
        [HttpGet]
        public HttpResponseMessage Ping()
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            return response;
        }

        [HttpPost]
        public Task<HttpResponseMessage> ClientLicense(JObject jsonResult)
        {
            // Checks the Accept header, not the Content-Type of the body.
            if (!GetIsJsonRequest(Request))
            {
                throw new HttpResponseException(HttpStatusCode.UnsupportedMediaType);
            }

            String error = String.Empty;
            String ablankFileName = String.Empty;
            // Can block for about ten seconds while the answer file is polled. Null means failure,
            // and error holds the reason, which may be empty when no answer was read.
            LicenseInfo info = ClientMngr.CheckClientLicense(jsonResult, out ablankFileName,out error);
            if (info != null)
            {
                return Task.Factory.StartNew(() =>
                this.Request.CreateResponse(HttpStatusCode.OK, info, this.Configuration.Formatters.JsonFormatter));
            }
            else
            {
                return Task.Factory.StartNew(() =>
                this.Request.CreateResponse(HttpStatusCode.InternalServerError,error));
            }
        }

        [HttpPost]
        public Task<HttpResponseMessage> ClientLRQFile(JObject jsonResult)
        {
            if (!GetIsJsonRequest(Request))
            {
                throw new HttpResponseException(HttpStatusCode.UnsupportedMediaType);
            }
            DateTime dt = DateTime.Now;
            // The current time is formatted as yyyyMMdd HH:mm:ss, passed through Encrypt and then
            // Decrypt with the same key, and split at fixed offsets. Year is at 0–3, month 4–5,
            // day 6–7, hour 9–10, minutes 12–13, seconds 15–16.
            String strKeyFileID = dt.ToString("yyyyMMdd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            strKeyFileID = AlnoVex.Helpers.PRIDETRAEncryptionHelper.Encrypt(strKeyFileID, "create request file %s failed\nWrong license server working folder settings in ServerLicense.ini or no sufficient access permissions to server working folder.");
            strKeyFileID = AlnoVex.Helpers.PRIDETRAEncryptionHelper.Decrypt(strKeyFileID, "create request file %s failed\nWrong license server working folder settings in ServerLicense.ini or no sufficient access permissions to server working folder.");
            // int.Parse throws if the round trip does not give back digits at these offsets,
            // ending the request before any file is written.
            int year = int.Parse(strKeyFileID.Substring(0, 4));
            int month = int.Parse(strKeyFileID.Substring(4, 2));
            int dayOfMonth = int.Parse(strKeyFileID.Substring(6, 2));
            int hour = int.Parse(strKeyFileID.Substring(9, 2));
            int minutes = int.Parse(strKeyFileID.Substring(12, 2));
            int seconds = int.Parse(strKeyFileID.Substring(15, 2));
            DateTime dtOrigVariant = new DateTime(year, month, dayOfMonth, hour, minutes, seconds);

            String error = String.Empty;
            // False from CreateLRQ becomes a 500 carrying the error text; exceptions from file
            // creation propagate out of the action.
            if (ClientMngr.CreateLRQ(jsonResult, out error))
            {
                return Task.Factory.StartNew(() =>
               this.Request.CreateResponse(HttpStatusCode.OK));
            }
            else
            {
                return Task.Factory.StartNew(() =>
                this.Request.CreateResponse(HttpStatusCode.InternalServerError, error));
            }
        }

        public static bool GetIsJsonRequest(HttpRequestMessage request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }
            bool bIsJson = false;
            if (request.Headers.Accept != null)
            {
                bIsJson = request.Headers.Accept.Any(
                    t => t.MediaType.ToString().Equals("application/json", StringComparison.OrdinalIgnoreCase));
            }
            return bIsJson;
        }

        [HttpGet]
        public Task<HttpResponseMessage> GetStatistics(string path)
        {
            String error = String.Empty;
            int Status = 0;
            StatusResponse info = ClientMngr.GetStatictics(path, out Status, out error);
            // Only a null result or Status -10 leads to a 500. A timeout, with Status -1 and the
            // message inside the response, still returns 200 OK.
            if (info != null && Status != -10)
                return Task.Factory.StartNew(() =>
                this.Request.CreateResponse(HttpStatusCode.OK, info, this.Configuration.Formatters.JsonFormatter));
            // A fresh response carries Status -1 and the error text, so the caller still gets a
            // JSON StatusResponse with the 500.
            info = new StatusResponse();
            info.Status = -1;
            info.GlobalLicenseErrorMessage = error;
            return Task.Factory.StartNew(() =>
                this.Request.CreateResponse(HttpStatusCode.InternalServerError, info, this.Configuration.Formatters.JsonFormatter));
        }
    }
}
