/*
 * Serializable record of one usage entry: when it happened, which user, computer and application
 * it concerns, and how many requests were accepted and rejected in the interval. It also derives a
 * usage-minutes figure from the accepted request count.
 */
using System;

namespace AlnoVex.ClientRequestsManagement
{
    [Serializable]
    public class UsageLogRecord
    {
        public UsageLogRecord()
        {

        }

        /// <summary>
        /// Defaults to DateTime.MinValue until assigned.
        /// </summary>
        private DateTime usageDateTime;
        public DateTime UsageDateTime
        {
            get
            {
                return usageDateTime;
            }
            set
            {
                usageDateTime = value;
            }
        }

        private string userName;
        public string UserName
        {
            get
            {
                return this.userName;
            }
            set
            {
                this.userName = value;
            }
        }

        private string computerName;
        public string ComputerName
        {
            get
            {
                return computerName;
            }
            set
            {
                computerName = value;
            }
        }

        /// <summary>
        /// Counts accepted requests in the interval, starting at zero; it is the only input to
        /// UsageMinutesPerInterval.
        /// </summary>
        long requestsPerInterval = 0;
        public long RequestsPerInterval
        {
            get
            {
                return this.requestsPerInterval;
            }
            set
            {
                this.requestsPerInterval = value;
            }
        }

        private string appName;
        public string AppName
        {
            get
            {
                return appName;
            }
            set
            {
                appName = value;
            }
        }

        /// <summary>
        /// Read-only with no backing field, so it is recomputed from requestsPerInterval on each
        /// read and capped at 60, e.g. 45 requests give 45, 90 requests give 60; values at or below
        /// 60, including negatives, pass through unchanged.
        /// </summary>
        public long UsageMinutesPerInterval {
            get
            {
                long rm = requestsPerInterval;
                if (rm > 60)
                    rm = 60;

                return rm;
            }
        }

        /// <summary>
        /// Rejected requests are kept apart and do not count toward UsageMinutesPerInterval.
        /// </summary>
        long requestsPerIntervalRejected = 0;
        public long RequestsPerIntervalRejected
        {
            get
            {
                return requestsPerIntervalRejected;
            }
            set
            {
                requestsPerIntervalRejected = value;
            }
        }

    }
}
