/*
 * Names eight kinds of control item: seven license operations and one licenses usage panel.
 */
namespace NLT
{
    internal enum ControlItemTypes
    {
        LoadLicense,
        DownloadLicense,
        ActivateLicense,
        RemoveLicense,
        PrepareLicensesForManualActivation,
        PrepareLicensesForOEMDistribution,
        PrepareLicensesForMoving,
        LicensesUsagePanel
    }
}
