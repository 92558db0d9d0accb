/*
 * Serializable record of one license period: its time window, page allowance, pages used and
 * derived state. License.GetPeriodIntervals fills only the window and id through the parameterless
 * constructor, while License.Periods uses the full constructor.
 */
using System;

namespace ZenriLio.Service.Repository.DataObjects
{
    [Serializable]
    public class Period
    {
        public string LicenseId;
        public long PeriodPageCount;
        public long UsedPeriodPageCount;
        public DateTime PeriodStart;
        public DateTime PeriodEnd;
        public int PeriodId;
        public PeriodState State;

        public Period()
        {
        }

        public Period(string licenseId, long periodPageCount, long usedPeriodPageCount, DateTime periodStart, DateTime periodEnd, int periodId, PeriodState state)
        {
            LicenseId = licenseId;
            PeriodPageCount = periodPageCount;
            UsedPeriodPageCount = usedPeriodPageCount;
            PeriodStart = periodStart;
            PeriodEnd = periodEnd;
            PeriodId = periodId;
            State = state;
        }
    }
}
