/*
 * Holds one client's session record: the machine, the Windows user, the application user, the
 * application name and the time it last checked in. A record is built from an incoming
 * ClientLicenseRequest and stamped with the local clock, then refreshed by UpdateLastPingOfLife on
 * each later ping. The copy constructor makes a separate object, so later setter calls on the
 * source do not change the copy.
 */
using System;
using System.Linq;

using AlnoVex.Helpers;

namespace AlnoVex.ClientRequestsManagement
{
    public class ClientConnection
    {
        private string _ComputerName;
        private string _WindowsUserName;
        private string _AppUserName;
        /// <summary>
        /// Local time from DateTime.Now, not UTC. It is set at construction from a request and
        /// again on each ping, so compare it only with other local-time values.
        /// </summary>
        private DateTime _LastPingOfLife;

        private string _SoftwareName;

   

        public string ComputerName
        {
            get { return _ComputerName; }
            set { _ComputerName = value; }
        }
        public string WindowsUserName
        {
            get { return _WindowsUserName; }
            set { _WindowsUserName = value; }
        }

        public string AppUserName
        {
            get { return _AppUserName; }
            set { _AppUserName = value; }
        }


        public DateTime LastPingOfLife
        {
            get { return _LastPingOfLife; }
            set { _LastPingOfLife = value; }
        }

        public string SoftwareName
        {
            get { return _SoftwareName; }
            set { _SoftwareName = value; }
        }

    	public ClientConnection()
    		{
    		}
        /// <summary>
        /// Creates a connection from the client request
        /// </summary>
        /// <param name="request"></param>
        public ClientConnection(ClientLicenseRequest request)
        {
            _ComputerName = request.ComputerName;
            _WindowsUserName = request.WindowsUserName;
            _AppUserName = request.AppUserName;
            // The start time comes from the server clock, not from the request's
            // CurrentClientDateTime, which is not stored here.
            _LastPingOfLife = DateTime.Now;
            // The request's AppName becomes SoftwareName.
            _SoftwareName = request.AppName;
        }

        /// <summary>
        /// Creates a copy of the selected connection
        /// </summary>
        /// <param name="conn"></param>
        public ClientConnection(ClientConnection conn)
        {
            _ComputerName = conn.ComputerName;
            _WindowsUserName = conn.WindowsUserName;
            _AppUserName = conn.AppUserName;
            // The ping time is copied as it is, not refreshed, so the copy keeps the source's age.
            _LastPingOfLife = conn.LastPingOfLife;
            _SoftwareName = conn.SoftwareName;
        }
        /// <summary>
        /// Updates last ping of life time according to the current time
        /// </summary>
        public void  UpdateLastPingOfLife()
        {
            _LastPingOfLife = DateTime.Now;
        }

    }
}
