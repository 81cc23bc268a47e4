/*
 * Carries what a client sends when it asks for a license: its identity, its own clock reading and
 * its application name, plus fields for a reading status code and a message.
 */
using System;

namespace AlnoVex.ClientRequestsManagement
{
    public class ClientLicenseRequest
    {
        public string ComputerName;
        public string WindowsUserName;
        public string AppUserName;
        public DateTime CurrentClientDateTime;

        public int RequestReadingStatus;
        public string RequestReadingMessage;

        public string AppName;
    }

}
