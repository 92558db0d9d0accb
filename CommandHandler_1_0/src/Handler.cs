/*
 * Handles the text protocol between client programs and the license manager service: each request
 * is a two-letter command, an optional separator character, parameters, and the "<EOF>" marker,
 * and each reply ends in "<EOF>". HandleCommand buffers the incoming text and ProcessCommand cuts
 * off the first complete command. It then applies the restricted-mode and set-license gates and
 * sends the command to a private method, which reads the command's parameters through
 * GetParameters. Those methods call the LicenseFileHandler and record failures in the PublicLog.
 * Work that reads or changes the license store runs while holding the shared mutex, and the
 * m_bLicenseFileSet flag decides whether the SL command or any other command is accepted.
 */
namespace CommandHandler_1_0
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Text;
    using System.Security.Cryptography;
    using System.ServiceModel;
    using System.Threading;
    using System.Globalization;

    using Microsoft.Win32;
    using ZenriLio;


    public class Handler_1_0 : CommandHandler.IHandler
    {
        /// <summary>
        /// storeLock is shared with the PublicLog, so log writes and license store access take the
        /// same mutex; bRestricted also selects the log file path.
        /// </summary>
        public Handler_1_0(Mutex storeLock, bool bRestricted, bool bOEM)
        {
            m_storeLock = storeLock;
            m_bRestrictedMode = bRestricted;
            m_bLMSLauncedAsOEM = bOEM;
            m_bLicenseFileSet = false;

            m_CommandQueue = new StringBuilder();
            m_CommandToProcess = "";

            m_publicLog = new ZenriLio.PublicLog(ZenriLio.PublicLog.GetFullPath(bRestricted), storeLock);
            m_LicenseFileHandler = new LicenseFileHandler(m_publicLog);
        }

        /// <summary>
        /// Only drops references to the buffer and the current command; no other resource is
        /// released here.
        /// </summary>
        ~Handler_1_0()
        {
            m_CommandQueue = null;
            m_CommandToProcess = null;
        }

        /// <summary>
        /// The GV command formats these values, so the client receives "1.0&lt;EOF&gt;".
        /// </summary>
        public void GetVersion(out int VerMajor, out int VerMinor)
        {
            VerMajor = 1;
            VerMinor = 0;
        }

        // sample command
        // request message data: "GV<EOF>"
        // return: "0.0<EOF>"
        public string HandleCommand(string data)
        {
            // Text is appended even when "<EOF>" is missing, so a partial fragment stays buffered
            // and is completed by a later chunk that carries the marker, although this call
            // already replies ERROR.
            m_CommandQueue.Append(data);

            // The test is on the new chunk only, not on the whole buffer, so a marker that was
            // buffered earlier does not trigger processing.
            if (data.IndexOf("<EOF>") >= 0)
            {
                return ProcessCommand();
            }
            else
            {
                InternalLog.Log(TraceEventType.Error, "<EOF> is missing from the end of the command.");
                m_publicLog.Log(ErrorCode.LMSClientMessageCorrupted, "Communication between the program and the license manager service is corrupted.");
                return "ERROR<EOF>";
            }
        }

        /// <summary>
        /// Handles exactly one command, the text before the first "&lt;EOF&gt;" in the buffer, and
        /// removes that command and its marker from the buffer on every return path; text after the
        /// first marker stays queued. For example, a buffer of "GV&lt;EOF&gt;" gives the command
        /// "GV", and 2 + 5 = 7 characters are removed.
        /// </summary>
        private string ProcessCommand()
        {
            string returnStr = "";

            string str = m_CommandQueue.ToString();
            m_CommandToProcess = str.Substring(0, str.IndexOf("<EOF>"));

            InternalLog.Log(TraceEventType.Information, "--> ProcessCommand: " + m_CommandToProcess);

            // The two-letter command code must exist before Substring(0, 2) is used below; a
            // command of 0 or 1 characters is dropped here.
            if (m_CommandToProcess.Length < 2)
            {
                // The extra 5 is the length of "<EOF>", which must be removed along with the
                // command so the next request starts clean.
                m_CommandQueue.Remove(0, m_CommandToProcess.Length + 5);
                m_publicLog.Log(ErrorCode.LMSClientInvalidMessage, "Invalid message sent by program to license manager service.");
                return "UNKNOWN COMMAND<EOF>";
            }

            // Without elevated rights, the commands that change the license store (download,
            // remove, activate, deactivate, import) are refused before they reach any handler
            // method.
            if (m_bRestrictedMode)
            {
                string commandName = m_CommandToProcess.Substring(0, 2);
                if (commandName == "DL" || commandName == "RL" || commandName == "AL" || commandName == "DA" || commandName == "IL")
                {
                    m_CommandQueue.Remove(0, m_CommandToProcess.Length + 5);
                    m_publicLog.Log(ErrorCode.LMSNotRunningWithAdminRights, "License manager service is not running in elevated mode or from an administrator user account.");
                    return "ERROR<EOF>";
                }
            }

            // In OEM mode, SL must come first: until a license is set, every other command, GV
            // included, is refused.
            if ((m_bLMSLauncedAsOEM) && (!m_bLicenseFileSet) && m_CommandToProcess.Substring(0, 2).CompareTo("SL") != 0)
            {
                m_CommandQueue.Remove(0, m_CommandToProcess.Length + 5);
                m_publicLog.Log(ErrorCode.LMSClientCalledLMSBeforeSetLicense, "The program called the license manager application before setting the license.");
                return "ERROR<EOF>";
            }

            // Once a license has been set (by SL, or as a side effect of a successful SP or GS), a
            // further SL is refused here.
            if ((m_bLicenseFileSet) && m_CommandToProcess.Substring(0, 2).CompareTo("SL") == 0)
            {
                m_CommandQueue.Remove(0, m_CommandToProcess.Length + 5);
                m_publicLog.Log(ErrorCode.LMSClientCalledLMSAfterSetLicense, "The program called the license manager service before setting the license.");
                return "ERROR<EOF>";
            }

            try
            {
                switch (m_CommandToProcess.Substring(0, 2))
                {
                    case "GV":
                        returnStr = ReturnVersionString();
                        break;
                    case "SP":
                        returnStr = SetProductAndVersion();
                        break;
                    case "GF":
                        returnStr = GetFeatureValidity();
                        break;
                    case "PR":
                        returnStr = IncreaseProcessedPages();
                        break;
                    case "DL":
                        returnStr = DownloadLicenseFile();
                        break;
                    case "RL":
                        returnStr = RemoveLicenseFile();
                        break;
                    case "AL":
                        returnStr = ActivateLicenseFile();
                        break;
                    case "DA":
                        returnStr = DeactivateLicenseFile();
                        break;
                    case "IL":
                        returnStr = ImportLicenseFile();
                        break;
                    case "GS":
                        returnStr = GetSerials();
                        break;
                    case "GC":
                        returnStr = GetCustomerInfo();
                        break;
                    case "GT":
                        returnStr = GetFeatures();
                        break;
                    case "GI":
                        returnStr = GetLicenseInfo();
                        break;
                    case "GH":
                        returnStr = GetHardwarefingerprint();
                        break;
                    case "SL":
                        returnStr = SetLicenseFile();
                        break;
                    case "GL":
                        returnStr = GetPublicLog();
                        break;
                    case "CL":
                        returnStr = ClearPublicLog();
                        break;
                    default:
                        returnStr = "UNKNOWN COMMAND<EOF>";
                        m_publicLog.Log(ErrorCode.LMSClientInvalidMessage, "Invalid message sent by program to license manager service.");
                        break;
                }
            }
            finally
            {
                // Commands that reach the switch are removed only after their handler returns or
                // throws, because the handler reads m_CommandToProcess while it runs.
                m_CommandQueue.Remove(0, m_CommandToProcess.Length + 5);
            }

            InternalLog.Log(TraceEventType.Information, "ProcessCommand --> {0}", returnStr);

            return returnStr;
        }

        private string ClearPublicLog()
        {
            this.m_publicLog.Clear();
            return "OK<EOF>";
        }

        /// <summary>
        /// With the parameter "check" (case-insensitive, trimmed), only reports whether the log has
        /// content: OK when empty and EXIST otherwise. Any other parameter returns the full log
        /// text.
        /// </summary>
        private string GetPublicLog()
        {
            string command = GetParameters(m_CommandToProcess).Trim().ToLower();
            string log = this.m_publicLog.ReadLog();
            log = log.Trim();
            if (command == "check")
            {
                //send back a short message specifying whether there is new information
                //this can be used by the client to monitor changes to the log
                if (log.Length <= 0)
                    return "OK<EOF>";
                return "EXIST<EOF>";
            }
            //send the entire log to the client
            log = log.Replace("\\", "\\S"); //replace escape character
            log = log.Replace("<", "\\B");  //replace command terminator
            return log + "<EOF>";
        }

        private string ReturnVersionString()
        {
            int versionMajor, versionMinor;

            GetVersion(out versionMajor, out versionMinor);

            return String.Format("{0}.{1}<EOF>", versionMajor, versionMinor);
        }

        /// <summary>
        /// Reads AcceptRemote from HKLM\SOFTWARE\Normenex\Licensing, treating a missing key or
        /// value as 0. Any exception, including a value that is not an int and so fails the cast,
        /// gives false; only a positive value gives true.
        /// </summary>
        public bool CanAcceptRemoteClients(string productDescription = null)
        {
            int value = 0;

            try
            {
                RegistryKey local = Registry.LocalMachine;

                RegistryKey subLicensing = local.OpenSubKey("SOFTWARE\\Normenex\\Licensing");
                if (subLicensing != null)
                {
                    value = (int)subLicensing.GetValue("AcceptRemote", 0);
                    subLicensing.Close();
                }

                local.Close();
            }
            catch (Exception)
            {
                return false;
            }
            return (value > 0);
        }

        /// <summary>
        /// Expects parameters in the form
        /// "P=&lt;product&gt;&lt;sep&gt;V=&lt;version&gt;[&lt;sep&gt;K=&lt;activation id&gt;]",
        /// where each separator is a single character and P= must start the string.
        /// </summary>
        private string SetProductAndVersion()
        {
            string parameters = GetParameters(m_CommandToProcess);

            string product = "";
            string productVersion = "";
            string activationId = "";

            // Shorter input leaves product and version empty, so the request is rejected below.
            if (parameters.Length > 6)
            {
                int productIndex = parameters.IndexOf("P=");
                int versionIndex = parameters.IndexOf("V=");
                int activationIdIndex = parameters.IndexOf("K=");

                if (productIndex == 0 && versionIndex > 3)
                {
                    // The length versionIndex - 3 subtracts "P=" and the one separator character.
                    // For "P=Foo;V=2.0;K=XY", versionIndex is 6, so the product is Substring(2, 3)
                    // = "Foo".
                    product = parameters.Substring(productIndex + 2, versionIndex - 3);

                    // The activation id is used only when K= comes after the version text.
                    // Continuing the example, activationIdIndex is 12, so the version is
                    // Substring(8, 12 - 6 - 3) = "2.0" and the id is "XY".
                    if (activationIdIndex > versionIndex + 3)
                    {

                        productVersion = parameters.Substring(versionIndex + 2, activationIdIndex - versionIndex - 3);
                        activationId = parameters.Substring(activationIdIndex + 2);
                    }
                    else
                    {
                        productVersion = parameters.Substring(versionIndex + 2);
                    }
                }
            }

            if (product.Length == 0 || productVersion.Length == 0)
            {
                m_publicLog.Log(ErrorCode.LMSClientProductOrVersionNotSpecified, String.Format("Invalid product '{0}' or version '{1}'.", product, productVersion));
                return "ERROR<EOF>";
            }

            try
            {
                int getLicenseResult = 0;
                int productValidityOfflineWarning = -1;

                // The mutex is held only while the license store is queried; the reply is built
                // after it is released.
                m_storeLock.WaitOne();
                try
                {
                    getLicenseResult = m_LicenseFileHandler.SetProductAndVersion(product, productVersion, activationId);
                    productValidityOfflineWarning = m_LicenseFileHandler.ProductValidityOfflineWarning();
                }
                finally
                {
                    m_storeLock.ReleaseMutex();
                }

                // A negative offline warning means validation failed. A value from 0 to 30 is
                // added to the reply, so a result of 0 with a warning of 5 becomes "0-W5<EOF>"; a
                // larger value gives the bare result.
                if (productValidityOfflineWarning < 0)
                {
                    m_publicLog.Log(ErrorCode.LMSClientLicenseValidationFailed, String.Format("License validation hase been failed for product '{0}' version '{1}'.", product, productVersion));
                    return "ERROR<EOF>";
                }
                else
                {
                    string retResult;

                    if (productValidityOfflineWarning <= 30)
                    {
                        retResult = String.Format("{0}-W{1}<EOF>", getLicenseResult, productValidityOfflineWarning);
                    }
                    else
                    {
                        retResult = getLicenseResult.ToString() + "<EOF>";
                    }

                    // A successful product setup counts as having set the license, so a later SL
                    // is refused.
                    m_bLicenseFileSet = true;
                    return retResult;
                }
            }
            catch (CorruptionException)
            {
                m_publicLog.Log(ErrorCode.LMSCorrputed, "License manager service is corrupted. Please reinstall application.");
                return "CORRUPTED<EOF>";
            }
        }

        /// <summary>
        /// The parameter is a hexadecimal feature id, read in the invariant culture: "GF 1A" checks
        /// feature 26. Text that does not parse returns "invalid&lt;EOF&gt;" without calling the
        /// license handler. The store mutex is not taken here.
        /// </summary>
        private string GetFeatureValidity()
        {
            string returnStr = "invalid<EOF>";

            uint featureToCheck;

            if (uint.TryParse(GetParameters(m_CommandToProcess), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out featureToCheck))
            {
                returnStr = m_LicenseFileHandler.GetFeatureValidity(featureToCheck);
                returnStr += "<EOF>";
            }

            return returnStr;
        }

        /// <summary>
        /// The page count is parsed with long.Parse in the current culture. An empty or non-numeric
        /// parameter gives ERROR, and a count of zero or less returns OK without calling the
        /// license handler.
        /// </summary>
        private string IncreaseProcessedPages()
        {
            string returnStr;

            string parameters = GetParameters(m_CommandToProcess);
            long numPages = 0;

            try
            {
                numPages = long.Parse(parameters);
            }
            catch
            {
                m_publicLog.Log(ErrorCode.LMSClientException, "Unknown error.");
                return "ERROR<EOF>";
            }

            if (numPages > 0)
            {
                returnStr = m_LicenseFileHandler.IncreaseProcessedPages(numPages);
                returnStr += "<EOF>";
            }
            else
            {
                returnStr = "OK<EOF>"; // ignore it
            }

            return returnStr;
        }

        /// <summary>
        /// The mutex is held for the whole download, including the error logging. An
        /// ErrorCodeException keeps its own code and details in the log, while any other exception
        /// is logged with the generic download code and the requested serial. The same pattern is used
        /// by the remove, activate, deactivate, import and set-license methods below.
        /// </summary>
        private string DownloadLicenseFile()
        {
            m_storeLock.WaitOne();
            try
            {


                string serial = GetParameters(m_CommandToProcess);
                try
                {
                    return m_LicenseFileHandler.DownloadLicense(serial) + "<EOF>";
                }
                catch (ErrorCodeException ecex)
                {
                    m_publicLog.Log(ecex.Code, "Download License: " + ecex.Details);
                    return "ERROR<EOF>";
                }
                catch
                {
                    m_publicLog.Log(ErrorCode.LMSClientDownloadUnknown, String.Format("Download License: Unknown error. Couldn't download license '{0}'.", serial));
                    return "ERROR<EOF>";
                }
            }
            finally
            {
                m_storeLock.ReleaseMutex();
            }
        }

        private string RemoveLicenseFile()
        {
            m_storeLock.WaitOne();
            try
            {
                string license = GetParameters(m_CommandToProcess);

                try
                {
                    m_LicenseFileHandler.RemoveLicense(license);
                    return "OK<EOF>";
                }
                catch (ErrorCodeException ecex)
                {
                    m_publicLog.Log(ecex.Code, "Remove License: " + ecex.Details);
                    return "ERROR<EOF>";
                }
                catch
                {
                    m_publicLog.Log(ErrorCode.LMSClientRemoveUnknown, String.Format("Remove License: Unknown error. Couldn't remove license '{0}'.", license));
                    return "ERROR<EOF>";
                }
            }
            finally
            {
                m_storeLock.ReleaseMutex();
            }
        }

        private string ActivateLicenseFile()
        {
            m_storeLock.WaitOne();
            try
            {
                string license = GetParameters(m_CommandToProcess);

                try
                {
                    m_LicenseFileHandler.ActivateLicense(license);
                    return "Ok<EOF>";
                }
                catch (ErrorCodeException ecex)
                {
                    m_publicLog.Log(ecex.Code, "Activate License: " + ecex.Details);
                    return "ERROR<EOF>";
                }
                catch
                {
                    m_publicLog.Log(ErrorCode.LMSClientActivateUnknown, String.Format("Activate License: Unknown error. Couldn't activate license '{0}'.", license));
                    return "ERROR<EOF>";
                }
            }
            finally
            {
                m_storeLock.ReleaseMutex();
            }
        }

        private string DeactivateLicenseFile()
        {
            m_storeLock.WaitOne();
            try
            {
                string license = GetParameters(m_CommandToProcess);

                try
                {
                    m_LicenseFileHandler.DeactivateLicense(license);
                    return "Ok<EOF>";
                }
                catch (ErrorCodeException ecex)
                {
                    m_publicLog.Log(ecex.Code, "Deativate License: " + ecex.Details);
                    return "ERROR<EOF>";
                }
                catch
                {
                    m_publicLog.Log(ErrorCode.LMSClientDeactivateUnknown, String.Format("Deativate License: Unknown error. Couldn't deactivate license '{0}'.", license));
                    return "ERROR<EOF>";
                }
            }
            finally
            {
                m_storeLock.ReleaseMutex();
            }
        }

        private string ImportLicenseFile()
        {
            m_storeLock.WaitOne();
            try
            {
                string licenseContent = GetParameters(m_CommandToProcess);

                try
                {
                    // The reply is the serial of the license that was just imported.
                    return m_LicenseFileHandler.ImportLicense(licenseContent).GetSerial() + "<EOF>";
                }
                catch (ErrorCodeException ecex)
                {
                    m_publicLog.Log(ecex.Code, "Import License: " + ecex.Details);
                    return "ERROR<EOF>";
                }
                catch
                {
                    m_publicLog.Log(ErrorCode.LMSClientImportUnknown, "Import License: Unknown error.");
                    return "ERROR<EOF>";
                }
            }
            finally
            {
                m_storeLock.ReleaseMutex();
            }
        }

        /// <summary>
        /// This method has no catch of its own, so an exception from GetSerials passes up through
        /// ProcessCommand; the finally still releases the mutex.
        /// </summary>
        private string GetSerials()
        {
            m_storeLock.WaitOne();
            try
            {
                string returnStr = m_LicenseFileHandler.GetSerials() + "<EOF>";

                m_bLicenseFileSet = true; // since we successfully decoded the license file, assume the licenses are set

                return returnStr;
            }
            finally
            {
                m_storeLock.ReleaseMutex();
            }
        }

        /// <summary>
        /// GetLicenseInfo, GetCustomerInfo and GetFeatures read by serial without taking the store
        /// mutex.
        /// </summary>
        private string GetLicenseInfo()
        {
            string serial = GetParameters(m_CommandToProcess);
            return m_LicenseFileHandler.GetLicenseInfo(serial) + "<EOF>";
        }

        private string GetCustomerInfo()
        {
            string serial = GetParameters(m_CommandToProcess);
            return m_LicenseFileHandler.GetCustomerInfo(serial) + "<EOF>";
        }

        private string GetFeatures()
        {
            string serial = GetParameters(m_CommandToProcess);

            // An empty serial returns a bare "<EOF>" without calling the license handler.
            if (serial.Length > 0)
            {
                return m_LicenseFileHandler.GetFeatures(serial) + "<EOF>";
            }
            else
            {
                return "<EOF>";
            }
        }

        private string GetHardwarefingerprint()
        {
            return LicenseFileHandler.GetHardwareFingerprint() + "<EOF>";
        }

        /// <summary>
        /// Besides the gate in ProcessCommand, this check refuses a second SL on its own. The flag
        /// is set only when LicenseFileHandler.SetLicenseFile returns without throwing.
        /// </summary>
        private string SetLicenseFile()
        {
            if (m_bLicenseFileSet)
            {
                InternalLog.Log(TraceEventType.Error, "The licenses are already set.");
                m_publicLog.Log(ErrorCode.LMSClientCalledLMSAfterSetLicense, "Set License: The licenses are already set.");
                return "ERROR<EOF>";
            }

            m_storeLock.WaitOne();
            try
            {
                string licenseFilePath = GetParameters(m_CommandToProcess);

                try
                {
                    m_LicenseFileHandler.SetLicenseFile(licenseFilePath);
                    m_bLicenseFileSet = true;

                    return "OK<EOF>";
                }
                catch (ErrorCodeException ecex)
                {
                    m_publicLog.Log(ecex.Code, "Set License: " + ecex.Details);
                    return "ERROR<EOF>";
                }
                catch
                {
                    m_publicLog.Log(ErrorCode.LMSClientSetUnknown, "Set License: Unknown error.");
                    return "ERROR<EOF>";
                }
            }
            finally
            {
                m_storeLock.ReleaseMutex();
            }
        }

        /// <summary>
        /// The command code takes two characters and a separator takes the third, so parameters
        /// start at index 3: "GF 1A" gives "1A". A message of three characters or fewer gives an
        /// empty string.
        /// </summary>
        private static string GetParameters(string commandMessage)
        {
            if (commandMessage.Length <= 3)
            {
                return "";
            }
            else
            {
                return commandMessage.Substring(3);
            }
        }

        /// <summary>
        /// Buffers raw client text across HandleCommand calls until an "&lt;EOF&gt;" marker
        /// arrives.
        /// </summary>
        private StringBuilder m_CommandQueue;
        /// <summary>
        /// The command being handled, without its marker; handler methods read their parameters
        /// from it.
        /// </summary>
        private string m_CommandToProcess;
        private LicenseFileHandler m_LicenseFileHandler;
        private bool m_bRestrictedMode;
        /// <summary>
        /// Controls the SL gate in ProcessCommand; it is set after a successful SP, GS or SL and is
        /// never reset.
        /// </summary>
        private bool m_bLicenseFileSet;
        /// <summary>
        /// Passed in by the caller and shared with the PublicLog; because a Mutex belongs to the
        /// thread that acquired it, each WaitOne is paired with a ReleaseMutex in a finally on the
        /// same thread.
        /// </summary>
        private Mutex m_storeLock;
        private bool m_bLMSLauncedAsOEM;
        private PublicLog m_publicLog;
    }

    /// <summary>
    /// Signals a corrupted license store; SetProductAndVersion turns it into the CORRUPTED reply.
    /// </summary>
    [Serializable]
    public class CorruptionException : Exception
    {
        public CorruptionException()
        {
        }

        public CorruptionException(string message)
            : base(message)
        {
        }

        public CorruptionException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Serialization constructor required for a [Serializable] exception type to be rebuilt
        /// from serialized data.
        /// </summary>
        protected CorruptionException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
