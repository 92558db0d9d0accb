/*
 * Stored row shape of UsageInformation. The virtual License property is the Entity Framework
 * navigation back to the owning SqlCeLicense.
 */
using System;
using System.ComponentModel;

namespace ZenriLio.Service.Repository.Repositories.SqlServerCe
{
    public class SqlCeUsageInformation
    {
        public String LicenseId { get; set; }
        public String Server { get; set; }
        public DateTime Period { get; set; }
        public int PeriodId { get; set; }
        public long PageCount { get; set; }
        public int Flag { get; set; }
        public String Signature { get; set; }
    
	    public virtual SqlCeLicense License {get; set;}
    }
}
