/*
 * Serializable record that pairs a configured per-type connection limit with usage counters,
 * stored by name in LicenseData.MaxConcurrentConnectionsByType.
 */
using System;

namespace JalteRo.ClientRequestsManagement
{
	[Serializable]
	public class LicenseSettingsStatistics
	   {
		   public string Name;
		   public int MaxConcurrentConnections = 0; // customer limit by type
		   public int Statistics_MaxConcurrentConnections = 0;
		   public int Statistics_TotalNumberOfDifferentUsers = 0;
		   public int Statistics_TotalNumberOfRejectedLicRequests = 0;
		}
}
