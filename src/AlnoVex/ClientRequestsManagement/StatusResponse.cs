/*
 * Serializable data carrier for a service status report: configuration values, license state, the
 * active client connections and running statistics counters. A caller creates it and fills the
 * fields; the counters start at zero. License statistics start as an empty list.
 */
using System;
using System.Collections.Generic;

namespace AlnoVex.ClientRequestsManagement
{
    [Serializable]
    public class StatusResponse
    {
        public StatusResponse()
        {
            ActiveClientConnections = null;
        }

        public string WorkingFolder;
        public int MaxConcurrentConnections;
        public int Status;
        public int GlobalLicenseStatus;
        public string GlobalLicenseErrorMessage;
        /// <summary>
        /// Defaults to 100 seconds unless the caller sets another value.
        /// </summary>
        public int ConnectionLifeTimeoutSec = 100;

        /// <summary>
        /// Stays null until a caller assigns a list, so readers need a null check before
        /// enumerating it.
        /// </summary>
        public List<ClientConnection> ActiveClientConnections = null;

        /// <summary>
        /// The initializer runs on each construction, so this holds the local time the object was
        /// created unless a caller overwrites it.
        /// </summary>
        public DateTime Statistics_ServiceStartedDateTime = System.DateTime.Now;
        public int Statistics_MaxConcurrentConnections = 0;
        public int Statistics_TotalNumberOfDifferentUsers = 0;
        public int Statistics_TotalNumberOfRejectedLicRequests = 0;
        public int Statistics_LoggedExceptions = 0;

        /// <summary>
        /// Starts as an empty list rather than null, unlike ActiveClientConnections.
        /// </summary>
        public List<JalteRo.ClientRequestsManagement.LicenseSettingsStatistics> LicenseStatistics
            = new List<JalteRo.ClientRequestsManagement.LicenseSettingsStatistics>();
    }
}
