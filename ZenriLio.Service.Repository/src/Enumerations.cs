/*
 * Enumerations shared by the repository. License maps text it cannot parse to Unknown (0), and
 * only MonthlyPagePack changes how License computes periods.
 */
namespace ZenriLio.Service.Repository
{
    public enum LicenseModel
    {
        Unknown = 0,
        Unsupported = 1,
        MonthlyPagePack = 2,
        PagePack = 5,
        NonPagePack = 6,
    }
    public enum LicenseStatus
    {
        ValidLicense = 1,
        NoValidLicense = 2,
        CorruptLicense = 3,
    }
    public enum LicenseType
    {
        Unknown = 0,
        Beta = 1,
        Eval = 2,
        Permanent = 3,
        NotForResale = 4
    }

    public enum UsageInformationType
    {
        No = 0,
        Local = 1,
        Full = 2
    }
}
