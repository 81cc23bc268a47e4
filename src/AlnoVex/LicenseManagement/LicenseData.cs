/*
 * Plain mutable containers for license and machine-identification data, with no validation or
 * logic of their own. ComputerData groups one computer's identifying strings. LicenseData carries
 * the license number, description and options text, overall connection limits, and a per-type
 * dictionary of LicenseSettingsStatistics keyed by string. Each property only forwards to its
 * backing field, and several of those fields are public, so callers can read or write them
 * directly.
 */
using System;

using JalteRo.ClientRequestsManagement;

namespace AlnoVex.LicenseManagement
{
    public class ComputerData
    {
        public String MACAddress;
        public String HDSerial;
        public String HDSize;
        public String CPUId;
        public String ComputerName;
        public String CurrentUser;
        public String GenerationDateString;

    }

    public class LicenseData
    {
        /// <summary>
        /// Starts as an empty ComputerData so callers can fill its fields without creating one
        /// first; the setter can still replace it, null included.
        /// </summary>
        private ComputerData _computerData = new ComputerData();

        public ComputerData computerData
        {
            get { return _computerData; }
            set { _computerData = value; }
        }

        private String _LicenseNumber;
        public String LicenseNumber
        {
            get { return this._LicenseNumber; }
            set { this._LicenseNumber = value; }
        }

        private String _LicenseDescription;
        public String LicenseDescription
        {
            get { return this._LicenseDescription; }
            set { this._LicenseDescription = value; }
        }

        private String _LicenseOptions;
        public String LicenseOptions
        {
            get { return this._LicenseOptions; }
            set { this._LicenseOptions = value; }
        }

        /// <summary>
        /// Defaults to 0 until a value is assigned.
        /// </summary>
        public int _MaxConcurrentConnections = 0;
        public int MaxConcurrentConnections
        {
            get { return _MaxConcurrentConnections; }
            set { _MaxConcurrentConnections = value; }
        }

        public int _MaxSafComConcurrentConnections = 0; // max Safcom connections
        public int MaxSafComConcurrentConnections
        {
            get { return this._MaxSafComConcurrentConnections; }
            set { this._MaxSafComConcurrentConnections = value; }
        }

        /// <summary>
        /// Null until assigned, so readers must check for null before use; the concurrent
        /// dictionary lets several threads add or update per-type entries without an external lock.
        /// </summary>
        public System.Collections.Concurrent.ConcurrentDictionary<String, JalteRo.ClientRequestsManagement.LicenseSettingsStatistics> _MaxConcurrentConnectionsByType = null;
        public System.Collections.Concurrent.ConcurrentDictionary<String, JalteRo.ClientRequestsManagement.LicenseSettingsStatistics> MaxConcurrentConnectionsByType
        {
            get { return this._MaxConcurrentConnectionsByType; }
            set { this._MaxConcurrentConnectionsByType = value; }
        }
    }
}
