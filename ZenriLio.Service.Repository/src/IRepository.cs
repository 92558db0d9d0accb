/*
 * Contract for a license store. It covers adding, activating, deactivating, deleting and querying
 * licenses, recording page usage per license, server and period, and keeping node key/value
 * entries. Results come back as the License and NodeInformation data objects.
 */
using System;
using ZenriLio.Service.Repository.DataObjects;
using System.Collections.Generic;

namespace ZenriLio.Service.Repository
{
    public interface IRepository
    {
        /// <summary>
        /// Initialize the repository
        /// </summary>
        /// <param name="databaseFolder">The folder the repository database file is in</param>
        void Initialize(string databaseFolder);

        License AddLicense(string id, string licenseType, string licenseModel, DateTime? activationDate, 
            DateTime expirationDate, int lifetime, long pageCount, string licenseFile);
        bool DeleteLicense(string licenseId);

        License GetLicense(string id, UsageInformationType usageInformationType = UsageInformationType.No);
        IEnumerable<License> GetLicenses(UsageInformationType usageInformationType = UsageInformationType.No);
        IEnumerable<License> GetValidLicenses();
        LicenseStatus HasValidLicense();

        License ActivateLicense(string id, DateTime activationDate);

        /// <summary>
        /// Deactivate a license.
        /// </summary>
        /// <param name="id">License Identifier</param>
        License DeactivateLicense(string id);

        /// <summary>
        /// status is a long, matching License.NotificationStatus and its single-bit StatusWarning
        /// constants.
        /// </summary>
        void UpdateLicenseStatus(string licenseId, long status, DateTime? notificationUTC);

        #region Usage

        /// <summary>
        /// A parameterless overload of DeactivateLicense(string id), declared among the usage
        /// members.
        /// </summary>
        void DeactivateLicense();

        /// <summary>
        /// Add usage information
        /// </summary>
        void AddUsage(string license, string server, DateTime atomicPeriodStart, int periodId, long pageCount = 0);

        /// <summary>
        /// Unlike AddUsage, reports its outcome as a bool.
        /// </summary>
        bool AddPages(string license, string server, DateTime atomicPeriodStart, long pageCount);
        void UnlockUsageInfo(string Id, DateTime period);

        /// <summary>
        /// Selects usage by a start and end time rather than by period id.
        /// </summary>
        long GetUsedPageCount(string license, DateTime periodStart, DateTime periodEnd);

        #endregion Usage

        #region NodeInformation

        NodeInformation AddNodeInformation(string key, string value);

        NodeInformation UpdateNodeInformation(string key, string value);

        NodeInformation GetNodenformation(string key);

        #endregion NodeInformation
    }
}
