/*
 * Holds one license's terms, derives page usage per period from its usage records, and converts
 * licenses to and from Base64 text with BinaryFormatter. The constructor stores the per-period
 * allowance and, for the monthly model, derives PeriodCount from Lifetime and multiplies it into
 * PageCount. Periods joins the intervals from GetPeriodIntervals with UsageInformations grouped by
 * PeriodId and gives each one a PeriodState. CurrentPeriod, UsedPageCount and UsedPeriodPageCount
 * all read from Periods, which is built on first read and not rebuilt, so usage records, dates and
 * model must be set before then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.Caching;
using System.Runtime.Serialization.Formatters.Binary;

namespace ZenriLio.Service.Repository.DataObjects
{
    [Serializable]
    public class License
    {
        /// <summary>
        /// Each constant is a distinct single bit, so several can be combined with bitwise OR into
        /// one value.
        /// </summary>
        public const int StatusWarningLevel5 = 1;
        public const int StatusWarningLevel4 = 2;
        public const int StatusWarningLevel3 = 4;
        public const int StatusWarningLevel2 = 8;
        public const int StatusWarningLevel1 = 16;
        public const int StatusMonthlyWarning = 32;

        public string Id { get; set; }
        public LicenseType Type { get; set; }
        public LicenseModel Model { get; set; }
        public DateTime? ActivationDate { get; set; }
        public DateTime ExpirationDate { get; set; }
        public int Lifetime { get; set; }
        public long PageCount { get; set; }
        public long PeriodPageCount { get; set; }
        /// <summary>
        /// Sums over Periods only, so usage records whose PeriodId has no matching interval are not
        /// counted.
        /// </summary>
        public long UsedPageCount
        {
            get 
            {
                return Periods.Sum(p => p.UsedPeriodPageCount);
            }
        }
        /// <summary>
        /// Requires CurrentPeriod to be non-null, and it is null when no period that has usage
        /// records contains the current time.
        /// </summary>
        public long UsedPeriodPageCount
        {
            get
            {
                return CurrentPeriod.UsedPeriodPageCount;
            }
        }
        public int PeriodCount { get; set; }
        public long NotificationStatus { get; set; }
        public DateTime? NotificationUTC { get; set; }
        public string LicenseFile { get; set; }
        public string Signature { get; set; }

        public ICollection<UsageInformation> UsageInformations { get; set; }

        /// <summary>
        /// BinaryFormatter also writes this private cache, so a deserialized License keeps any
        /// periods computed before it was serialized.
        /// </summary>
        private List<Period> _periods;
        public List<Period> Periods
        {
            get
            {
                if (_periods == null)
                {
                    _periods = new List<Period>();

                    var intervals = GetPeriodIntervals();

                    // UsageInformations must be non-null, or LINQ throws ArgumentNullException.
                    // Each group sums PageCount across all servers and keeps only the largest
                    // Flag.
                    var aggregatedUsages = UsageInformations.GroupBy(x => new { PeriodId = x.PeriodId })
                        .Select(x => new { PeriodId = x.Key.PeriodId, UsedPeriodPageCount = x.Sum(p => p.PageCount), Flag = x.Max(p => p.Flag) }).ToList();

                    DateTime now = DateTime.Now;
                    // Matches a record dated exactly at today's local midnight, so a Period that
                    // carries a time of day never matches. The first match is taken, whatever its
                    // server.
                    var todayUsage = UsageInformations.Where(ui => ui.Period == new DateTime(now.Year, now.Month, now.Day)).FirstOrDefault();

                    // An interval with no usage records produces no Period.
                    foreach (var aggregatedUsage in aggregatedUsages)
                    {
                        var period = intervals.Where(p => p.PeriodId == aggregatedUsage.PeriodId).FirstOrDefault();

                        if (period != null)
                        {
                            var state = PeriodState.OK;

                            // The allowance counts as used at equality: with PeriodPageCount 1000,
                            // a total of 1000 gives Used and 999 gives OK.
                            if (PeriodPageCount <= aggregatedUsage.UsedPeriodPageCount)
                            {
                                // True exactly when bit value 2 is set: Flag 3 gives 3 & 2 = 2, so
                                // Overused; Flag 1 gives 0, so Used.
                                if ((aggregatedUsage.Flag & 2) > 1)
                                {
                                    state = PeriodState.Overused;
                                }
                                else
                                {
                                    state = PeriodState.Used;
                                }
                            }
                            // Today's record overrides any state with Unlocked when it has this
                            // PeriodId and bit value 2 set, even below the allowance.
                            if (todayUsage != null && todayUsage.PeriodId == period.PeriodId && (todayUsage.Flag & 2) > 1)
                            {
                                state = PeriodState.Unlocked;
                            }

                            _periods.Add(new Period(this.Id, PeriodPageCount, aggregatedUsage.UsedPeriodPageCount, period.PeriodStart, period.PeriodEnd, period.PeriodId, state));
                        }
                    }
                }
                return _periods;
            }
        }

        private Period _currentPeriod;
        public Period CurrentPeriod
        { 
            get
            {
                if (_currentPeriod == null)
                {
                    DateTime now = DateTime.Now;
                    // The comparisons are strict, so a time equal to PeriodStart or PeriodEnd
                    // falls in no period. A null result is not cached, so the search repeats on
                    // the next read.
                    _currentPeriod = Periods.Where(p => p.PeriodStart < now && now < p.PeriodEnd).FirstOrDefault();
                }

                return _currentPeriod;
            }
        }

        public License()
        {
        }

        public License(string id, string type, string model, DateTime? activationDate, DateTime expirationDate, int lifetime, long pageCount, long notificationStatus, DateTime? notificationUTC, string licenseFile, string signature, ICollection<UsageInformation> usageInformations)
        {
            this.Id = id;
            this.Type = GetLicenseType(type);
            this.Model = GetLicenseModel(model);
            this.ActivationDate = activationDate;
            this.ExpirationDate = expirationDate;
            this.Lifetime = lifetime;
            this.NotificationStatus = notificationStatus;
            this.NotificationUTC = notificationUTC;
            this.LicenseFile = licenseFile;
            this.Signature = signature;
            this.UsageInformations = usageInformations;
            this.PeriodPageCount = pageCount;

            this.PeriodCount = 1;
            if (this.Model == LicenseModel.MonthlyPagePack)
            {
                // Converts Lifetime days to months, with Math.Round's default to-even midpoint
                // rule: 365 days gives 12, 90 days gives 2.96 and so 3, and fewer than 16 days
                // gives 0.
                this.PeriodCount = Convert.ToInt32(Math.Round(12.0 * this.Lifetime / 365.0));
            }
            else if (this.Model == LicenseModel.PagePack)
            {
                this.PeriodCount = 1;
            }

            // pageCount is the allowance per period. A monthly license with Lifetime 365 and
            // pageCount 1000 gets PageCount 12000, and other models keep pageCount.
            this.PageCount = PeriodCount * pageCount;
        }

        public string Serialize()
        {
            return this.ToString();
        }

        public static License Deserialize(string serializedObject)
        {
            License license = null;

            Byte[] bytes = Convert.FromBase64String(serializedObject);
            using (MemoryStream memoryStream = new MemoryStream(bytes, 0, bytes.Length))
            {
                // The stream already holds these bytes, so this Write leaves the content
                // unchanged. Resetting Position to 0 makes the read start at the beginning.
                memoryStream.Write(bytes, 0, bytes.Length);
                memoryStream.Position = 0;

                // The cast throws InvalidCastException if the data holds another type.
                // DeserializeLicense does the same work.
                license = (License)new BinaryFormatter().Deserialize(memoryStream);
            }

            return license;
        }

        public static LicenseType GetLicenseType(string value)
        {
            LicenseType result;

            // Enum.TryParse here is case-sensitive and also accepts numeric text: "Eval" gives
            // Eval, "eval" and null give Unknown, "3" gives Permanent, and "99" passes through as
            // an undefined value.
            if (Enum.TryParse(value, out result))
            {
                return result;
            }
            else 
            {
                return LicenseType.Unknown;
            }
        }

        public static LicenseModel GetLicenseModel(string value)
        {
            LicenseModel result;

            if (Enum.TryParse(value, out result))
            {
                return result;
            }
            else
            {
                return LicenseModel.Unknown;
            }
        }

        public IEnumerable<Period> GetPeriodIntervals()
        {
            DateTime end = ExpirationDate;
            LicenseModel licenseModel = Model;

            List<Period> periods = new List<Period>();

            // Returns an empty list when there is no activation date or when expiration precedes
            // activation, so Periods is then empty as well.
            if (ActivationDate == null)
            {
                return periods;
            }
            if (ExpirationDate < (DateTime)ActivationDate)
            {
                return periods;
            }

            // Months are counted back from ExpirationDate, and ActivationDate plays no part beyond
            // the checks above. With PeriodCount 3, ids 0, 1 and 2 span expiration minus 3 to
            // minus 2 months, minus 2 to minus 1, and minus 1 to expiration. PeriodCount 0 yields
            // no intervals.
            if (licenseModel == LicenseModel.MonthlyPagePack)
            {
                for (int i = 0; i < PeriodCount; i++)
                {
                    // These intervals carry only start, end and id, and every other field keeps
                    // its default.
                    periods.Add(new Period()
                    {
                        PeriodStart = ExpirationDate.AddMonths(-(PeriodCount - i)),
                        PeriodEnd = ExpirationDate.AddMonths(-(PeriodCount - i) + 1),
                        PeriodId = i
                    });

                    end = end.AddMonths(-1);
                }
            }
            else
            {
                // Every other model gets one interval, id 0, from activation to expiration.
                periods.Add(new Period()
                {
                    PeriodStart = ((DateTime)ActivationDate),
                    PeriodEnd = end,
                    PeriodId = 0
                });
            }

            return periods;
        }

        /// <summary>
        /// Returns the whole license serialized as Base64, so logging or a debugger display shows
        /// that text.
        /// </summary>
        public override string ToString()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(ms, this);
                byte[] bytes = ms.ToArray();
                return Convert.ToBase64String(bytes);
            }
        }

        public static string SerializeLicense(License license)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(ms, license);
                byte[] bytes = ms.ToArray();
                return Convert.ToBase64String(bytes);
            }
        }

        public static License DeserializeLicense(string str)
        {
            byte[] bytes = Convert.FromBase64String(str);

            using (MemoryStream memStream = new MemoryStream(bytes))
            {
                BinaryFormatter binForm = new BinaryFormatter();
                return (License)binForm.Deserialize(memStream);
            }
        }

        /// <summary>
        /// Serializes the list as one object graph, which DeserializeLicenses reads back as
        /// List&lt;License&gt;.
        /// </summary>
        public static string SerializeLicenses(List<License> licenses)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(ms, licenses);
                byte[] bytes = ms.ToArray();
                return Convert.ToBase64String(bytes);
            }
        }

        public static List<License> DeserializeLicenses(string str)
        {
            byte[] bytes = Convert.FromBase64String(str);

            using (MemoryStream memStream = new MemoryStream(bytes))
            {
                BinaryFormatter binForm = new BinaryFormatter();
                return (List<License>)binForm.Deserialize(memStream);
            }
        }
    }
}
