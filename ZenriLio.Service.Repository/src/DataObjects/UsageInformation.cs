/*
 * One page-usage record for a license, server and period. License.Periods groups these by PeriodId
 * and sums PageCount, matches Period against today's midnight, and reads bit value 2 of Flag to
 * mark a period as Overused or Unlocked.
 */
using System;

namespace ZenriLio.Service.Repository.DataObjects
{
    [Serializable]
    public class UsageInformation
    {
        public UsageInformation()
        {
        }

        public UsageInformation(string licenseId, string server, DateTime period, int periodId, long pageCount, int flag, string signature)
        {
            this.LicenseId = licenseId;
            this.Server = server;
            this.Period = period;
            this.PeriodId = periodId;
            this.PageCount = pageCount;
            this.Flag = flag;
            this.Signature = signature;
        }

        public string LicenseId { get; set; }
        public string Server { get; set; }
        public DateTime Period { get; set; }
        public int PeriodId { get; set; }
        public long PageCount { get; set; }
        public int Flag { get; set; }
        public string Signature { get; set; }
    }
}
