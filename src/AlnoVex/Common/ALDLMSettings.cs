/*
 * Serializable settings for the license server: the working folder, logging switches, the request
 * read delay and the web API address. SettingsManager writes this class to XML and reads it back.
 */
using System;

using System.Net;

namespace AlnoVex.Common
{
    [Serializable]
    public class ALDLMSettings
    {
        //Directories
        public string WorkingFolder = "C:\\CYSATIXLicenseServer";

        //Monitoring settings
        public bool StoreRequestsArchive = false;
        public bool GiveFullUsersList2RejectedUser = false;//use it cautiously, if many users are pirated they can see each other's computer names through this method!
        public bool StoreUsageLog = false;

        //LM Client-Server
        public int ClientRequestReadDelayMs = 100;
        public string WebAPI = "http://localhost:8085/";
        public bool UseWebAPI = false;

        /// <summary>
        /// Field initializers run first, and then this constructor replaces WebAPI with an address
        /// built from the machine's DNS host name on port 8085. XmlSerializer calls this
        /// constructor before it applies stored elements, so a saved WebAPI still wins, but the DNS
        /// lookup runs on every construction.
        /// </summary>
        public ALDLMSettings()
        {
            //your local computer name with port
            string Host = System.Environment.MachineName;
            string LocalIP = Dns.GetHostEntry(Host).HostName;
            WebAPI = @"http://" + LocalIP + ":8085/";

        }

    }
}
