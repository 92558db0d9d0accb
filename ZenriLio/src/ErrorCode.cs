/*
 * The one set of error codes of the licence service. The protocol 1.1 names (err_*, LICERROR*,
 * LICINFO*) are the codes; the protocol 1.0 names (LMS*, Lic*, Ns*) are aliases of the code raised
 * at the same place in the 1.0 handlers. A 1.1 reply carries the number: ToErrorString gives
 * "ERROR:<number><EOF>".
 */
namespace ZenriLio
{
    public enum ErrorCode
    {
        // Command handler (protocol) errors.
        err_unknown = 1,
        err_connection_corrupted,
        err_access_denied,
        err_license_not_set,
        err_license_is_set,
        err_protocol,
        err_version_incompatible,
        err_failed_nolic,
        err_service_corrupted,
        err_server_comm,
        err_remove_license,
        err_activate_license,
        err_deactivate_license,
        err_import_license,
        err_set_license,
        err_invalid_key,
        err_failed,
        err_authentication_answer,
        err_proxy_read,

        // Licence store errors.
        LICERRORSLNULL = 100,
        LICERROWEALREADYACTIVATED,
        LICERROWNOTACTIVATED,
        LICERRORCFILLER2,
        LICERRORLICACTIVATEFAILED,
        LICERRORLICACTIVATETHROW,
        LICERRORACTLICCORRUPTED,
        LICERRORACTLICSIGNATURE,
        LICERRORACTLICSIGNORHW,
        LICERRORCNOACT,
        LICINFOCNOLIC,
        LICERROWDEACTCALL,
        LICERRORNOSVRDEASC,
        LICERRORSVRRETNODEASC,
        LICERRORFAILIL,
        LICERRORLICCORRUPTED,
        LICERRORLICSIGNATURE,
        LICERRORLICSNINVALID,
        LICERRORLICALREADYIMP,
        LICERRORLICSIGNORHW,
        LICERRORLIC2LONG,
        LICRERRORCNOINST,
        LICERRORLICADD,
        LICERRORLICREMV,
        LICERRORLICDOWNLOADFAILED,
        LICERRORCNOREM,
        LICERROR2DELETE,
        LICERRORLICWRTEXT,
        LICINFOEXCODEMISSING,
        LICERRORLICENCOMBO,
        LICERRORLICRECALLED,
        LICERRORCWBINSERR,
        LICINFOCONSRVNOTAVAIL,

        // Protocol 1.0 handler names.
        LMSClientException = err_unknown,
        LMSClientMessageCorrupted = err_connection_corrupted,
        LMSNotRunningWithAdminRights = err_access_denied,
        LMSClientCalledLMSBeforeSetLicense = err_license_not_set,
        LMSClientCalledLMSAfterSetLicense = err_license_is_set,
        LMSClientInvalidMessage = err_protocol,
        LMSClientProductOrVersionNotSpecified = err_version_incompatible,
        LMSClientLicenseValidationFailed = err_failed_nolic,
        LMSCorrputed = err_service_corrupted,
        LMSClientDownloadUnknown = err_server_comm,
        LMSClientRemoveUnknown = err_remove_license,
        LMSClientActivateUnknown = err_activate_license,
        LMSClientDeactivateUnknown = err_deactivate_license,
        LMSClientImportUnknown = err_import_license,
        LMSClientSetUnknown = err_set_license,

        // Protocol 1.0 licence store names.
        LicInvalidSerial = LICERRORSLNULL,
        LicAlreadyActivated = LICERROWEALREADYACTIVATED,
        LicNotActivated = LICERROWNOTACTIVATED,
        LicCouldntReadFile = LICERRORCFILLER2,
        NsActivatedByServer = LICERRORLICACTIVATEFAILED,
        UnknownError = LICERRORLICACTIVATETHROW,
        LicActivateCorrupted = LICERRORACTLICCORRUPTED,
        LicActivateSignatureCorrupted = LICERRORACTLICSIGNATURE,
        LicActivateCorruptedIncorrect = LICERRORACTLICSIGNORHW,
        LicActivateCouldntSaveFile = LICERRORCNOACT,
        LicDeactivateFileCorrupted = LICINFOCNOLIC,
        LicDeactivateIsForbidden = LICERROWDEACTCALL,
        NsNotDeactivated = LICERRORNOSVRDEASC,
        NsDeactivateCommunicationError = LICERRORSVRRETNODEASC,
        LicCouldntLoad = LICERRORFAILIL,
        LicSyntaxError = LICERRORLICCORRUPTED,
        LicSignatureInvalid = LICERRORLICSIGNATURE,
        LicMissingSert = LICERRORLICSNINVALID,
        LicIsAlreadyInTheStore = LICERRORLICALREADYIMP,
        LicNotCorrectlyActivated = LICERRORLICSIGNORHW,
        LicFileExists = LICERRORLIC2LONG,
        LicCouldntSaveFile = LICRERRORCNOINST,
        LicCouldntAdding = LICERRORLICADD,
        LicDownloadException = LICERRORLICREMV,
        LicDownloadNotFound = LICERRORLICDOWNLOADFAILED,
        LicCouldntRemove = LICERRORCNOREM,
        LicCouldntDelete = LICERROR2DELETE,
        LicFileWrongExt = LICERRORLICWRTEXT,
        PtrInvalidLicense = LICINFOEXCODEMISSING,
        LicCouldntRead = LICERRORLICENCOMBO,
        LicenseRevoked = LICERRORLICRECALLED,
        LicenseCheckCorrupted = LICERRORCWBINSERR,
    }

    public static class ErrorCodeExtensions
    {
        public static string ToErrorString(this ErrorCode code)
        {
            return "ERROR:" + ((int)code).ToString() + "<EOF>";
        }
    }
}
