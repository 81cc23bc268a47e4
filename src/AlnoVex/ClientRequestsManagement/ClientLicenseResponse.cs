/*
 * Reply to a ClientLicenseRequest. It echoes the client's identity and clock, and adds the server
 * time, license options, a status code, a message and a hash string. The request constructor fills
 * only the identity fields and the client time, so AppName, license_options and Hash keep their
 * defaults until set.
 */
using System;
using System.Linq;

namespace AlnoVex.ClientRequestsManagement
{
    class ClientLicenseResponse
    {
        public string ComputerName;
        public string WindowsUserName;
        public string AppUserName;
        public DateTime CurrentClientDateTime;
        /// <summary>
        /// This initializer runs under both constructors, so the value is the moment the response
        /// object was created.
        /// </summary>
        public DateTime CurrentServerDateTime = DateTime.Now;
        public string license_options;
        public string AppName;

        /// <summary>
        /// Status starts at 0 and Message at an empty string, so a response nobody touches reads as
        /// status 0 with no message.
        /// </summary>
        public int Status = 0;
        public string Message = "";

        public string Hash = "";//to return back request hash string

    	public ClientLicenseResponse()
    		{
    		}


        /// <summary>
        /// Constructor from the request
        /// </summary>
        /// <param name="request"></param>
        public ClientLicenseResponse(ClientLicenseRequest request)
        {
            ComputerName = request.ComputerName;
            WindowsUserName = request.WindowsUserName;
            AppUserName = request.AppUserName;
            CurrentClientDateTime = request.CurrentClientDateTime;
        }
    }
}
