/*
 * Stored row shape of a license, holding Type and Model as text that License's constructor parses.
 * The constructor starts UsageInformations as an empty HashSet, so the navigation collection is
 * non-null on a new instance.
 */
using System;
using System.Collections.Generic;

namespace ZenriLio.Service.Repository.Repositories.SqlServerCe
{
    public class SqlCeLicense
    {
        public SqlCeLicense()
        {
            this.UsageInformations = new HashSet<SqlCeUsageInformation>();
        }

        public String Id { get; set; }
        public String Type { get; set; }
        public String Model { get; set; }
        public Nullable<DateTime> ActivationDate { get; set; }
        public DateTime ExpirationDate { get; set; }
        public long PageCount { get; set; }
        public long NotificationStatus { get; set; }
        public Nullable<DateTime> NotificationUTC { get; set; }
        public int Lifetime { get; set; }
        public String LicenseFile { get; set; }
        public String Signature { get; set; }

        public virtual ICollection<SqlCeUsageInformation> UsageInformations { get; set; }
    }
}
