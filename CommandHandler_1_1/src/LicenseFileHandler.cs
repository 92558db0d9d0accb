/*
 * Manages the license files of one machine by working on the shared NLic.Instance license set and
 * on a store folder on disk. It talks to a SOAP licensing service through Service1SoapClient, and
 * it downloads license files over HTTP with WebClient. Each public operation runs a chain of small
 * get, check and act steps, and every step logs its failure before it throws ErrorCodeException
 * with a specific error code. SetLicenseFile switches the handler into external-file mode: the
 * store path moves to a fresh per-user temporary folder that is tied to an open locker file.
 * SetProductAndVersion fills m_ValidFeatures and SelectedProduct, so it must run before
 * ProductValidityOfflineWarning and GetFeatureValidity, which read them. IncreaseProcessedPages
 * keeps a running page total in the machine registry.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using System.Net;
using CommandHandler_1_1.ServiceReference1;
using System.ServiceModel;
using Microsoft.Win32;
using System.Linq;

/*! @namespace CommandHandler_1_1 */
namespace CommandHandler_1_1
{
    /// <summary>
    /// This is the class which handles all the requests on the license files
    /// </summary>
    public class LicenseFileHandler
    {
	    private const String DefaultPublicKey = "<RSAKeyValue><Modulus>yCBSj8vr9fuc3imJFbL7jSN7uMAM+vFUsiqg+ly7o9VguCNMoenJ7Ewmr0QTTIHxmnPgZbLpHU35jKLwW/GYQTwJ7GN9i/oyfyHOoX7viM2/Bo8UBkstpor04nJpsWUDl0ynp24TVMmAzzwyrulatkp5xkSOySRUyevxFFl8lpk=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

	    /// <summary>
	    /// Joins the serials in GetSerials, so a result looks like "A|B|C". GetLicenseInfo also puts it
	    /// around the activation word.
	    /// </summary>
	    private const char SEPARATOR = '|';
	    
	    /// <summary>
	    /// The number of whole days since the last successful blacklist check that may pass before
	    /// TimeToCheckBlackList asks for another one. The comparison is strictly greater, so 30
	    /// days still pass and 31 days trigger a check.
	    /// </summary>
	    public const int		BLACKLISTCHECKDAYS = 30;

	    /// <summary>
	    /// The offline days allowed before warnings start. ProductValidityOfflineWarning then
	    /// counts down over a second span of the same length, so the warning window runs from day
	    /// 31 to day 60.
	    /// </summary>
	    public const int		OFFLINEDAYS = 30;
    	
	    /// <summary>
	    /// This is the private LCX variable.
	    /// </summary>
	    ZenriLio.PublicLog m_publicLog;
	    /// <summary>
	    /// This is the private LCX variable.
	    /// </summary>
	    bool			    m_bUseExternalLicenseFile;
	    /// <summary>
	    /// This is the private LCX variable.
	    /// </summary>
	    String					m_sStorePath;
	    /// <summary>
	    /// One entry of m_ValidFeatures: the plain feature name and the serial of the first license
	    /// that supplied it. The dictionary key is the CRC32 of the name.
	    /// </summary>
	    private class FeatureInfo
	    {
		    public String			m_Name;
		    public String			m_serial;
	    };
	    /// <summary>
	    /// This is the private LCX variable.
	    /// </summary>
	    Dictionary<UInt32, FeatureInfo>	m_ValidFeatures;
	    /// <summary>
	    /// Stays null until SetProductAndVersion finishes its scan. While it is null,
	    /// ProductValidityOfflineWarning returns -1, so every feature reads as invalid.
	    /// </summary>
	    String					SelectedProduct;
	    String					SelectedVersion;
	    String					SecretKey;
	    private class GracePeriodInfo
	    {
		    public DateTime		m_Started;
		    public DateTime		m_Expires;

		    public GracePeriodInfo(DateTime dtStarted, DateTime dtExpires)
		    {
			    m_Started = dtStarted;
			    m_Expires = dtExpires;
		    }
	    };

	    /// <summary>
	    /// The store starts in the machine-wide common application data folder. SetLicenseFile
	    /// later replaces m_sStorePath with a per-user temporary folder.
	    /// </summary>
	    public LicenseFileHandler(ZenriLio.PublicLog publicLog) 
	    {
		    m_publicLog = publicLog;
		    m_bUseExternalLicenseFile = false;
            m_sStorePath = Path.Combine(Environment.GetFolderPath(
                                            Environment.SpecialFolder.CommonApplicationData), 
                                            @"Normenex\License Manager");
            m_ValidFeatures = new Dictionary<UInt32, FeatureInfo>();
	    }

	    /// <summary>
	    /// Stays open for the object's lifetime once SetLicenseFile has run, or until it runs again.
	    /// Its path with "Store" appended names the temporary store folder, and the finalizer closes
	    /// and deletes it.
	    /// </summary>
	    FileStream	lockerFile_;
	    string		lockerFilePath_;
	    string		temporaryDirectory_;

	    /// <summary>
	    /// Cleanup runs on the finalizer thread whenever the garbage collector collects the object,
	    /// so the temporary store and the locker file can outlive the last use of the handler for a
	    /// while.
	    /// </summary>
	    ~LicenseFileHandler()
	    {
		    ReleaseTemporaryStore();
	    }

	    /// <summary>
	    /// Closes and deletes the locker file and, in external-file mode, deletes the temporary
	    /// store. The finalizer runs it, and so does a repeated SetLicenseFile.
	    /// </summary>
	    void ReleaseTemporaryStore()
	    {
		    if (lockerFile_ != null)
		    {
			    lockerFile_.Close();
			    File.Delete(lockerFilePath_);
		    }

		// m_bUseExternalLicenseFile becomes true only after m_sStorePath has been replaced by the
		// temporary folder. This recursive delete therefore reaches that folder and not the
		// machine-wide store. Errors from the delete are swallowed.
		if (m_bUseExternalLicenseFile && Directory.Exists(m_sStorePath))
                try {
                    Directory.Delete(m_sStorePath, true);
                }
                catch {		
                }
	    }

	    private void CopyStream(Stream source, Stream target)
	    {
		    byte[] buf = new byte[4096];
		    int len = 0;

		    while ((len = source.Read(buf, 0, 4096)) > 0)
		    {
			    target.Write(buf, 0, len);
		    }
	    }

	    /// <summary>
	    /// A check is due when the license set reports corruption, or when more than
	    /// BLACKLISTCHECKDAYS days have passed since the last check. In external-file mode no check
	    /// is ever due. Example: a last check on day 0 gives no check on day 30 and a check on day
	    /// 31.
	    /// </summary>
	    private bool TimeToCheckBlackList()
	    {
            bool bCheckBlackList = false;

		    // if we set license, we don't check the black list.
		    if (m_bUseExternalLicenseFile == false)
		    {
                // DateTime.Now.Date removes the time of day, and BLLastCheckDate is also saved as
                // a date in CheckBlackList, so only whole days are compared.
                if(ZenriLio.NLic.Instance.Corrupted || 
                    (DateTime.Now.Date - ZenriLio.NLic.Instance.BLLastCheckDate).TotalDays > BLACKLISTCHECKDAYS)
                {
				    bCheckBlackList = true;
			    }
		    }
		    return bCheckBlackList;
	    }

	    /// <summary>
	    /// Sends the serials together with a timestamp token to the service and parses the reply.
	    /// The reply counts only when its first entry echoes the token, which ties the answer to
	    /// this request. Revoked serials are then removed from the set and logged, and the check
	    /// date is saved. Every failure is logged and swallowed, so the date stays unchanged and
	    /// TimeToCheckBlackList keeps returning true until a check succeeds.
	    /// </summary>
	    private void CheckBlackList(List<String> listOfSerialNumbers)
	    {
		    if (listOfSerialNumbers.Count > 0)
		    {
                try
		        {
                    using (Service1SoapClient client = new Service1SoapClient())
                    {
                        // The proxy is set before the channel opens. Of the service calls in this
                        // class, only TestConnectionByServer passes explicit proxy information.
                        ZenriLio.ProxyManager.SetProxy(null, null);
                        client.Open();

                        ArrayOfString serialsToCheck = new ArrayOfString();
                        serialsToCheck.AddRange(listOfSerialNumbers);

                        // DateTime.ToString uses the current culture. The exact same string must
                        // come back at the check below, because the comparison there is character
                        // by character.
                        String dateOfBlackList = "#" + DateTime.Now.ToString();
                        serialsToCheck.Add(dateOfBlackList);

                        String sHWFP = GetHardwareFingerprint();

                        // check the license here
                        String listOfBlackSerials = client.CheckBlacklist(serialsToCheck, sHWFP);

                        // An empty reply is treated as corruption, so the catch below logs it and
                        // the last-check date is not moved forward.
                        if (String.IsNullOrEmpty(listOfBlackSerials))
                            throw new ZenriLio.BlackListCorruptionException("Returned list is empty.");

                        ZenriLio.BlackList blackList = ZenriLio.BlackListParser.Read(listOfBlackSerials);

                        List<String> blackSerials = blackList.GetBlackSerials(serialsToCheck);


                        // The parsed list is expected to carry the echoed token first. If Serials
                        // is empty, indexing it throws, and the general catch reports it as a
                        // communication failure.
                        String receivedDate = blackList.Serials[0].Serial;
                        if (receivedDate.CompareTo(dateOfBlackList) != 0)
                            throw new ZenriLio.BlackListCorruptionException(String.Format("Date is corrupt: Sent date = '{0}' Received date = '{1}'.", dateOfBlackList, receivedDate));

                        // The revoked serials are removed before they are logged and before the
                        // date is saved. A failure at this point therefore leaves the date
                        // unchanged.
                        ZenriLio.NLic.Instance.LicenseFileSet.Remove(blackSerials, true);

                        foreach (String blackSerial in blackSerials)
                        {
                            ZenriLio.InternalLog.Log(TraceEventType.Error, "CheckBlackList: Serial revoked: {0}.", blackSerial);
                            m_publicLog.Log(ZenriLio.ErrorCode.LICERRORLICRECALLED, String.Format("License validity is revoked by license server for serial '{0}'.", blackSerial));
                        }

                        // The date is saved only after the whole reply has passed its checks, so
                        // the next check falls BLACKLISTCHECKDAYS days after this successful one.
                        BlackListChecked(DateTime.Now.Date);
                    }
                }
                catch (ZenriLio.BlackListCorruptionException bcex)
                {
                    ZenriLio.InternalLog.Log(TraceEventType.Error, "CheckBlackList: Black list corrupted: {0}.", bcex.Message);
                    m_publicLog.Log(ZenriLio.ErrorCode.LICERRORCWBINSERR, "Communication to the license server is corrupted.");
                }
                catch (Exception ex)
                {
                    ZenriLio.InternalLog.Log(TraceEventType.Error, "CheckBlackList: The server threw an exception:\n{0}\n{1}", ex.ToString(), ex.Message);
                    m_publicLog.Log(ZenriLio.ErrorCode.LICERRORCWBINSERR, "Communication to the license server is corrupted.");
                }
            }

	    }


	    /// <summary>
	    /// Saves the date through NLic.Instance.Save, so the check interval is kept across process
	    /// restarts.
	    /// </summary>
	    void BlackListChecked(DateTime dtTimeStamp)
	    {
            ZenriLio.NLic.Instance.BLLastCheckDate = dtTimeStamp;
            ZenriLio.NLic.Instance.Save();
	    }


	    /// <summary>
	    /// LicensesToCheck picks the serials to send. With none, no call to the service is made and
	    /// the last-check date stays as it was.
	    /// </summary>
	    void CheckAllLicensesInBlackList()
	    {
            List<String> aSerialsForCheck = ZenriLio.NLic.Instance.LicenseFileSet.LicensesToCheck();
		    if (aSerialsForCheck.Count > 0)
		    {
                CheckBlackList(aSerialsForCheck);
		    }
	    }



	    /// <summary>
	    /// The fingerprint of this machine. It is the activation key of non-OEM licenses, and it is
	    /// the value that IsCorrectlyActivated compares against during import, activation and
	    /// feature scanning.
	    /// </summary>
	    public static String GetHardwareFingerprint()
	    {
            return ZenriLio.HWFP.GetHWFP(1, 1);
	    }
    	



	    /// <summary>
	    /// Puts SEPARATOR only between entries, never after the last one. An empty license set
	    /// gives an empty string.
	    /// </summary>
	    public String GetSerials()
	    {
		    StringBuilder serials = new StringBuilder(256);

            String[] saSerials = ZenriLio.NLic.Instance.LicenseFileSet.GetSerials();
            
		    bool bFirst = true;
            foreach(String sSerial in saSerials)
		    {
			    if (!bFirst)
					    serials.Append(SEPARATOR);
			    else 
				    bFirst = false;

			    serials.Append(sSerial);
		    }
		    return serials.ToString();
	    }

	    /// <summary>
	    /// Appends a match flag to the library's info text. Example: info "X" gives "X|correct|". A
	    /// license whose feature list holds "OEM" is reported as correct without a check. A
	    /// non-activated license is reported as incorrect. An unknown serial gives "".
	    /// </summary>
	    public String GetLicenseInfo(String serial)
	    {
            ZenriLio.LicFile licFile = ZenriLio.NLic.Instance.LicenseFileSet[serial];

            if(licFile != null)
		    {
			    String info = licFile.GetLicenseInfo();
			    bool bHWFPMatched = false;
                // This test reads the feature list directly, while the rest of the class asks
                // IsNonOEM.
                if (licFile.m_product.m_features.Contains("OEM"))
				    bHWFPMatched = true;
                else if (licFile.IsActivated())
                    bHWFPMatched = licFile.IsCorrectlyActivated(GetHardwareFingerprint());
				return info + SEPARATOR + (bHWFPMatched ? "correct" : "incorrect") + SEPARATOR;
		    }
		    else 
			    return "";
	    }

	    /// <summary>
	    /// An unknown serial gives "" instead of an exception, the same as in GetLicenseInfo and
	    /// GetCustomerInfo.
	    /// </summary>
	    public String GetFeatures(String serial)
	    {
            ZenriLio.LicFile licFile = ZenriLio.NLic.Instance.LicenseFileSet[serial];

            if(licFile != null)
		    {
			    return licFile.GetFeatures(serial);
		    }
		    else
			    return "";
	    }

	    public String GetCustomerInfo(String serial)
	    {
            ZenriLio.LicFile licFile = ZenriLio.NLic.Instance.LicenseFileSet[serial];
		    if(licFile != null)
		    {
			    return licFile.GetCustomerInfo();
		    }
		    else
			    return "";
	    }



	    /// <summary>
	    /// The steps run in a fixed order: look up, pre-check, choose the key, call the server,
	    /// parse and verify, save to the store, and only then replace the entry in the set. Each
	    /// step throws ErrorCodeException, so a failure at any point leaves the license set holding
	    /// the original file.
	    /// </summary>
	    public void ActivateLicense(String serial, String key)
	    {
            ZenriLio.LicFile originalLicenseFile = GetLicenseFileForActivation(serial);
            CheckLicenseFileForActivation(serial, originalLicenseFile);

		    // OEM licenses send the hashed caller key. Non-OEM licenses send the caller's key
		    // unchanged.
		    String hwfpToUse = GetHWFPForActivation(originalLicenseFile, key);
            String activatedLicenseContent = ActivateByServer(originalLicenseFile, hwfpToUse);

            ZenriLio.LicFile activatedLicenseFile = LoadActivatedLicenseFile(activatedLicenseContent, hwfpToUse);
		    // The activated file keeps the original file's name but goes into the current store
		    // folder. Example: "…\abc.lcx" becomes "<store>\abc.lcx".
		    String sPathInStore = CalculatePathInStore(originalLicenseFile);
		    AddActivatedLicenseToTheStore(serial, sPathInStore, activatedLicenseFile);

		    ZenriLio.InternalLog.Log(TraceEventType.Information, String.Format("ActivateLicense: The file '{0}' was successfully activated.", activatedLicenseFile.m_filePath));
	    }

	    /// <summary>
	    /// Returns false only when the server answers something other than "ACK". Unreachable
	    /// servers and transport errors come out of TestConnectionByServer as ErrorCodeException
	    /// and are not caught here.
	    /// </summary>
	    public bool TestConnection(ZenriLio.ProxyInformation info)
	    {
		    bool bWasSuccessful = TestConnectionByServer(info);

            if (bWasSuccessful)
			    ZenriLio.InternalLog.Log(TraceEventType.Information, "TestConnection: The connection can be estabilished.");
		    else
                ZenriLio.InternalLog.Log(TraceEventType.Error, "TestConnection: The connection cannot be estabilished.");

		    return bWasSuccessful;
	    }

        /// <summary>
        /// WebException and CommunicationException go through WebErrorConverter to get specific
        /// codes and messages. Everything else maps to LICINFOCONSRVNOTAVAIL. The general catch has
        /// to stay last, because C# rejects a more specific catch that follows it.
        /// </summary>
        bool TestConnectionByServer(ZenriLio.ProxyInformation info)
        {
		    bool bWasSuccessful = false;
            try
            {
                using (Service1SoapClient client = new Service1SoapClient())
                {
                    ZenriLio.ProxyManager.SetProxy(null, info);

                    client.Open();
                    try
                    {
                        // Only a reply equal to "ACK" counts as success.
                        if (client.TestConnection().CompareTo("ACK") == 0)
                            bWasSuccessful = true;
                    }
                    finally
                    {
                        // The channel is closed in finally, before the using block disposes the
                        // client, and this also happens when the call throws.
                        client.Close();
                    }
                }
            }
            catch (WebException ex)
            {
                ZenriLio.InternalLog.Log(TraceEventType.Error, "TestConnection: A webexception occurred while testing the connection.\n{0}", ex.Message);

                ZenriLio.ErrorCode errorCode = ZenriLio.WebErrorConverter.GetErrorCodeFromException(ex);
                String sPublicMessage = ZenriLio.WebErrorConverter.GetPublicErrorStringFromException(ex);

                throw new ZenriLio.ErrorCodeException(errorCode, String.Format("{0} Testing connection failed.", sPublicMessage));
            }
            catch (CommunicationException ex)
            {
                ZenriLio.InternalLog.Log(TraceEventType.Error, "TestConnection: A service model communication exception occured while testing the conenction.\n{0}", ex.Message);

                ZenriLio.ErrorCode errorCode = ZenriLio.WebErrorConverter.GetErrorCodeFromException(ex);
                String sPublicMessage = ZenriLio.WebErrorConverter.GetPublicErrorStringFromException(ex);

                throw new ZenriLio.ErrorCodeException(errorCode, String.Format("{0} Testing connection failed.", sPublicMessage));
            }
            catch (Exception ex)
            {
                ZenriLio.InternalLog.Log(TraceEventType.Error, String.Format("TestConnection: The server could not be reached.\n{0}", ex.Message));
                throw new ZenriLio.ErrorCodeException(ZenriLio.ErrorCode.LICINFOCONSRVNOTAVAIL, "Unknown error. Couldn't test connection.");
            }
		    return bWasSuccessful;
        }

        /// <summary>
        /// A serial missing from the set is reported as LICERRORSLNULL before any server traffic.
        /// </summary>
        ZenriLio.LicFile GetLicenseFileForActivation(String serial)
        {
            ZenriLio.LicFile originalLicenseFile = ZenriLio.NLic.Instance.LicenseFileSet[serial];

            if (originalLicenseFile == null)
            {
                ZenriLio.InternalLog.Log(TraceEventType.Error, "ActivateLicense: Invalid serial: {0}.", serial);
                throw new ZenriLio.ErrorCodeException(ZenriLio.ErrorCode.LICERRORSLNULL, String.Format("Invalid serial '{0}'.", serial));
            }
            return originalLicenseFile;
        }

        /// <summary>
        /// Rejects an already activated license. It also rejects empty file content, because that
        /// content is the payload that ActivateByServer sends.
        /// </summary>
        void CheckLicenseFileForActivation(String serial, ZenriLio.LicFile originalLicenseFile)
        {
            if (originalLicenseFile.IsActivated())
            {
                ZenriLio.InternalLog.Log(TraceEventType.Warning, "ActivateLicense: The license file '{0}' is already activated.", originalLicenseFile.m_filePath);
                throw new ZenriLio.ErrorCodeException(ZenriLio.ErrorCode.LICERROWEALREADYACTIVATED, String.Format("Serial '{0}' is already activated.", serial));
            }
            
            if (originalLicenseFile.GetFileContent().Length == 0)
            {
                ZenriLio.InternalLog.Log(TraceEventType.Error, String.Format("ActivateLicense: File content could not be retrieved for '{0}'", originalLicenseFile.m_filePath));
                throw new ZenriLio.ErrorCodeException(ZenriLio.ErrorCode.LICERRORCFILLER2, String.Format("License file '{0}' couldn't be read.", originalLicenseFile.m_filePath));
            }
        }

        /// <summary>
        /// Activation and DeactivateLicense both use this method. OEM licenses get the key through
        /// EncryptOEMKey, and every other license passes it unchanged.
        /// </summary>
        static string GetHWFPForActivation(ZenriLio.LicFile originalLicenseFile, String key)
        {
		    if (!originalLicenseFile.IsNonOEM())
			    return EncryptOEMKey(key);
            else 
			    return key;
        }

        /// <summary>
        /// Keeps the first 12 characters of the string that GenerateMD5 returns for the key.
        /// </summary>
        public static String EncryptOEMKey(String key)
        {
		    return	ZenriLio.LicenseHelper.GenerateMD5(key).Substring(0, 12);
        }

        /// <summary>
        /// Any exception during the call becomes LICERRORLICACTIVATEFAILED. A non-zero iRet or an
        /// empty returned license becomes LICERRORLICACTIVATETHROW at the check after the try.
        /// </summary>
        String ActivateByServer(ZenriLio.LicFile originalLicenseFile, String hwfpToUse)
        {
            String activatedLicenseContent = null;

            try
            {
                using (Service1SoapClient client = new Service1SoapClient())
                {
                    ZenriLio.ProxyManager.SetProxy(null, null);

                    client.Open();
                    try
                    {
                        ACTRet ret = client.ActivateLic(originalLicenseFile.GetFileContent(), hwfpToUse);

                        // Only iRet 0 is accepted. Any other value leaves the content null, which
                        // the empty check below turns into an error.
                        if (ret.iRet == 0)
                            activatedLicenseContent = ret.lic;
                    }
                    finally
                    {
                        client.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                ZenriLio.InternalLog.Log(TraceEventType.Error, String.Format("ActivateLicense: The server could not activate license '{0}'.\n{1}", originalLicenseFile.m_filePath, ex.Message));
                throw new ZenriLio.ErrorCodeException(ZenriLio.ErrorCode.LICERRORLICACTIVATEFAILED, String.Format("The server couldn't activate license '{0}'.", originalLicenseFile.GetSerial()));
            }

            if (String.IsNullOrEmpty(activatedLicenseContent))
            {
                ZenriLio.InternalLog.Log(TraceEventType.Error, String.Format("ActivateLicense: The server could not activate license '{0}'", originalLicenseFile.m_filePath));
                throw new ZenriLio.ErrorCodeException(ZenriLio.ErrorCode.LICERRORLICACTIVATETHROW, String.Format("The server couldn't activate license '{0}'.", originalLicenseFile.GetSerial()));
            }
            return activatedLicenseContent;
        }

        /// <summary>
        /// The returned text is parsed as a buffer, and because || short-circuits, ExtractInfo runs
        /// only when loading succeeded. Either failure gives LICERRORACTLICCORRUPTED before the
        /// signature and hardware checks run.
        /// </summary>
        ZenriLio.LicFile LoadActivatedLicenseFile(String activatedLicenseContent, String hwfpToUse)
        {
            ZenriLio.LicFile activatedLicenseFile = new ZenriLio.LicFile();

            if (!activatedLicenseFile.LoadLicFile(activatedLicenseContent, ZenriLio.LicFile.LOADTYPE.LOADTYPE_BUFFER) || !activatedLicenseFile.ExtractInfo())
            {
                ZenriLio.InternalLog.Log(TraceEventType.Error, "ActivateLicense: Syntax error in the returned license file.\n{0}\n", activatedLicenseContent);
                throw new ZenriLio.ErrorCodeException(ZenriLio.ErrorCode.LICERRORACTLICCORRUPTED, "Activated license file is corrupt.");
            }

            CheckActivatedLicenseFile(activatedLicenseFile, hwfpToUse);

            return activatedLicenseFile;
        }

        /// <summary>
        /// Every activated license must carry a valid signature. Only non-OEM licenses must also
        /// match the key that was sent, so OEM results are accepted after the signature check
        /// alone.
        /// </summary>
        void CheckActivatedLicenseFile(ZenriLio.LicFile activatedLicenseFile, String hwfp)
        {
            if (!activatedLicenseFile.IsSignatureValid())
            {
                ZenriLio.InternalLog.Log(TraceEventType.Error, "ActivateLicense: The returned license file is corrupt.");
                throw new ZenriLio.ErrorCodeException(ZenriLio.ErrorCode.LICERRORACTLICSIGNATURE, "Activated license file is corrupt.");
            }

            if (activatedLicenseFile.IsNonOEM() && !activatedLicenseFile.IsCorrectlyActivated(hwfp))
            {
                ZenriLio.InternalLog.Log(TraceEventType.Error, "ActivateLicense: The returned license file is not correctly activated.");
                throw new ZenriLio.ErrorCodeException(ZenriLio.ErrorCode.LICERRORACTLICSIGNORHW, "Activated license file is corrupt.");
            }
        }

        /// <summary>
        /// The file is saved before the set entry is replaced, so a failed save throws and the set
        /// keeps the unactivated license.
        /// </summary>
        void AddActivatedLicenseToTheStore(String serial, String pathInStore, ZenriLio.LicFile activatedLicenseFile)
        {
		    SaveActivatedLicense(activatedLicenseFile, pathInStore);
            ZenriLio.NLic.Instance.LicenseFileSet.SetLicense(serial, activatedLicenseFile);
        }

        String CalculatePathInStore(ZenriLio.LicFile originalLicenseFile)
        {
		    return Path.Combine(m_sStorePath, Path.GetFileName(originalLicenseFile.m_filePath));
        }

        /// <summary>
        /// m_filePath points to the new location only after SaveContent has succeeded.
        /// </summary>
        void SaveActivatedLicense(ZenriLio.LicFile activatedLicenseFile, String sPathInStore)
        {
            if (!activatedLicenseFile.SaveContent(sPathInStore))
            {
                ZenriLio.InternalLog.Log(TraceEventType.Error, "ActivateLicense: The activated license file could not be saved.");
                throw new ZenriLio.ErrorCodeException(ZenriLio.ErrorCode.LICERRORCNOACT, String.Format("The activated license file couldn't be saved to the path '{0}'.", sPathInStore));
            }
            activatedLicenseFile.m_filePath = sPathInStore;
        }



	    /// <summary>
	    /// The key is this machine's fingerprint passed through GetHWFPForActivation, so OEM
	    /// licenses send a hashed fingerprint. RemoveLicense runs only after the server has
	    /// confirmed; if the server refuses, the license stays in the set and in the store.
	    /// </summary>
	    public void DeactivateLicense(String serial)
	    {
            ZenriLio.LicFile licenseFile = GetLicenseForDeactivation(serial);
            CheckLicenseFileForDeactivation(serial, licenseFile);
		    String hwfpToUse = GetHWFPForActivation(licenseFile, GetHardwareFingerprint());
            DeactivateByServer(licenseFile, hwfpToUse);
            RemoveLicense(serial);

		    ZenriLio.InternalLog.Log(TraceEventType.Information, "DeactivateLicense: License '{0}' successfully deactivated.", serial);
        }

        ZenriLio.LicFile GetLicenseForDeactivation(String serial)
        {
            ZenriLio.LicFile licenseFile = ZenriLio.NLic.Instance.LicenseFileSet[serial];

            if (licenseFile == null)
            {
                ZenriLio.InternalLog.Log(TraceEventType.Error, "DeactivateLicense: Invalid serial: {0}.", serial);
                throw new ZenriLio.ErrorCodeException(ZenriLio.ErrorCode.LICERRORSLNULL, String.Format("Invalid serial '{0}'.", serial));
            }
            return licenseFile;
        }

        /// <summary>
        /// Three checks run before any server call: the license must be activated, it must have
        /// readable content, and its features must not include "DontCall".
        /// </summary>
        static void CheckLicenseFileForDeactivation(String serial, ZenriLio.LicFile licenseFile)
        {
            if (!licenseFile.IsActivated())
            {
                ZenriLio.InternalLog.Log(TraceEventType.Warning, "DeactivateLicense: The license '{0}' is not activated yet.", licenseFile.m_filePath);
                throw new ZenriLio.ErrorCodeException(ZenriLio.ErrorCode.LICERROWNOTACTIVATED, String.Format("Serial '{0}' is not yet activated.", serial));
            }

            if (licenseFile.GetFileContent().Length == 0)
            {
                ZenriLio.InternalLog.Log(TraceEventType.Error, "DeactivateLicense: File content could not be retrieved for '{0}'", licenseFile.m_filePath);
                throw new ZenriLio.ErrorCodeException(ZenriLio.ErrorCode.LICINFOCNOLIC, String.Format("License file '{0}' is empty or not accessible.", licenseFile.m_filePath));
            }

            if (licenseFile.m_product.m_features.Contains("DontCall"))
            {
                ZenriLio.InternalLog.Log(TraceEventType.Error, "DeactivateLicense: The license '{0}' is a DontCall license, which is forbidden to disable.", licenseFile.m_filePath);
                throw new ZenriLio.ErrorCodeException(ZenriLio.ErrorCode.LICERROWDEACTCALL, String.Format("License '{0}' is not a deactivable license.", serial));
            }
        }

        /// <summary>
        /// A false reply throws ErrorCodeException inside the try. The catch below then replaces it
        /// with LICERRORSVRRETNODEASC, so callers see that code for both a refusal and a transport
        /// error.
        /// </summary>
        void DeactivateByServer(ZenriLio.LicFile licenseFile, String hwfpToUse)
        {
            try
            {
                using (Service1SoapClient client = new Service1SoapClient())
                {
                    ZenriLio.ProxyManager.SetProxy(null, null);

                    client.Open();
                    try
                    {
                        if (!client.DeactivateSN(licenseFile.m_product.m_serialNum, hwfpToUse))
                        {
                            ZenriLio.InternalLog.Log(TraceEventType.Error, String.Format("DeactivateLicense: The server could not deactivate '{0}'", licenseFile.m_filePath));
                            throw new ZenriLio.ErrorCodeException(ZenriLio.ErrorCode.LICERRORNOSVRDEASC, String.Format("Server didn't deactivate the license '{0}'.", licenseFile.GetSerial()));
                        }
                    }
                    finally
                    {
                        client.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                ZenriLio.InternalLog.Log(TraceEventType.Error, String.Format("DeactivateLicense: The server could not deactivate '{0}'.\n{1}", licenseFile.m_filePath, ex.Message));
                throw new ZenriLio.ErrorCodeException(ZenriLio.ErrorCode.LICERRORSVRRETNODEASC, String.Format("Server didn't deactivate the license '{0}'.", licenseFile.GetSerial()));
            }
        }

        /// <summary>
        /// Logs the full license text. The file is written to the store before it is added to the
        /// set, and the saved file is not deleted here when AddLicense fails.
        /// </summary>
        public ZenriLio.LicFile ImportLicense(String licenseContent)
        {
            ZenriLio.InternalLog.Log(TraceEventType.Information, "ImportLicense: License contents:\n{0}\n", licenseContent);

            ZenriLio.LicFile licFile = LoadAndExtractLicenseFile(licenseContent);
            CheckLicenseFileValidity(licFile);
            SaveLicenseFileToTheStore(licFile);
            AddLicenseFileToTheLicenseSet(licFile);

            ZenriLio.InternalLog.Log(TraceEventType.Information, "ImportLicense: File imported successfully.");
            return licFile;
        }

        /// <summary>
        /// Separate codes tell a file that can't be loaded at all (LICERRORFAILIL) apart from one
        /// whose content can't be extracted (LICERRORLICCORRUPTED).
        /// </summary>
        static ZenriLio.LicFile LoadAndExtractLicenseFile(String licenseContent)
        {
            ZenriLio.LicFile licFile = new ZenriLio.LicFile();
            if (!licFile.LoadLicFile(licenseContent, ZenriLio.LicFile.LOADTYPE.LOADTYPE_BUFFER))
            {
                ZenriLio.InternalLog.Log(TraceEventType.Error, "ImportLicense: Couldn't load license file.");

                throw new ZenriLio.ErrorCodeException(ZenriLio.ErrorCode.LICERRORFAILIL, "Couldn't load license.");
            }

            if (!licFile.ExtractInfo())
            {
                ZenriLio.InternalLog.Log(TraceEventType.Error, "ImportLicense: Couldn't extract information from license file.");
                throw new ZenriLio.ErrorCodeException(ZenriLio.ErrorCode.LICERRORLICCORRUPTED, "License file is corrupted.");
            }
            return licFile;
        }

        /// <summary>
        /// The checks run in this order: signature, non-empty serial, duplicate serial, hardware
        /// match. Licenses that are not yet activated, and OEM licenses, skip the hardware match.
        /// </summary>
        void CheckLicenseFileValidity(ZenriLio.LicFile licFile)
        {
            if (!licFile.IsSignatureValid())
            {
                ZenriLio.InternalLog.Log(TraceEventType.Error, "ImportLicense: Invalid signature.");
                throw new ZenriLio.ErrorCodeException(ZenriLio.ErrorCode.LICERRORLICSIGNATURE, "License signature is invalid or license file is corrupted.");
            }

            String serial = licFile.m_product.m_serialNum;

            if (String.IsNullOrEmpty(serial))
            {
                ZenriLio.InternalLog.Log(TraceEventType.Error, "ImportLicense: Invalid serial in license file.");
                throw new ZenriLio.ErrorCodeException(ZenriLio.ErrorCode.LICERRORLICSNINVALID, "License Key in the license file is invalid.");
            }

            // In external-file mode the duplicate-serial check is skipped. The file-name check in
            // SaveLicenseFileToTheStore still applies.
            if (!m_bUseExternalLicenseFile && ZenriLio.NLic.Instance.LicenseFileSet[serial] != null)
            {
                ZenriLio.InternalLog.Log(TraceEventType.Error, "ImportLicense: Serial is already in the license set.");
                throw new ZenriLio.ErrorCodeException(ZenriLio.ErrorCode.LICERRORLICALREADYIMP, "License is already in the store.");
            }

            String hwfp = GetHardwareFingerprint();
            if (licFile.IsActivated() && licFile.IsNonOEM() && !licFile.IsCorrectlyActivated(hwfp))
            {
                ZenriLio.InternalLog.Log(TraceEventType.Error, "ImportLicense: The license file is not activated correctly.");
                throw new ZenriLio.ErrorCodeException(ZenriLio.ErrorCode.LICERRORLICSIGNORHW, "The license file is not activated correctly.");
            }
        }

        /// <summary>
        /// Refuses to overwrite an existing file of the same name. After saving, it also checks
        /// that the file exists, because SaveContent returning true alone is not taken as proof.
        /// </summary>
        void SaveLicenseFileToTheStore(ZenriLio.LicFile licFile)
        {
            String serial = licFile.m_product.m_serialNum;
            String licenseFilePath = GenerateLicenseFilePath(serial);

            if (File.Exists(licenseFilePath))
            {
                ZenriLio.InternalLog.Log(TraceEventType.Error, "ImportLicense: There is a file in the store with the same name.");
                throw new ZenriLio.ErrorCodeException(ZenriLio.ErrorCode.LICERRORLIC2LONG, String.Format("Couldn't save license file. There is a file already exists with the name '{0}'.", licenseFilePath));
            }

            if (!licFile.SaveContent(licenseFilePath) || !File.Exists(licenseFilePath))
            {
                ZenriLio.InternalLog.Log(TraceEventType.Error, "ImportLicense: License file could not be saved to the store.");
                throw new ZenriLio.ErrorCodeException(ZenriLio.ErrorCode.LICRERRORCNOINST, "License file couldn't be saved to the store. Probably access right is missing.");
            }
        }

        /// <summary>
        /// m_filePath is set to the store path before the license joins the set, so the set entry
        /// points at the saved copy.
        /// </summary>
        void AddLicenseFileToTheLicenseSet(ZenriLio.LicFile licFile)
        {
            String serial = licFile.m_product.m_serialNum;
            String path = GenerateLicenseFilePath(serial);
            licFile.m_filePath = path;
            try
            {
                ZenriLio.NLic.Instance.LicenseFileSet.AddLicense(serial, licFile);
            }
            catch (Exception ex)
            {
                ZenriLio.InternalLog.Log(TraceEventType.Error, String.Format("ImportLicense: Exception was thrown.\n{0}", ex.Message));
                throw new ZenriLio.ErrorCodeException(ZenriLio.ErrorCode.LICERRORLICADD, "License couldn't be added to the store.");
            }
        }

        /// <summary>
        /// The file name is the serial plus ".lcx". Example: serial "ABC-1" gives
        /// "&lt;store&gt;\ABC-1.lcx".
        /// </summary>
        String GenerateLicenseFilePath(String serial)
        {
            return Path.Combine(m_sStorePath, serial + ".lcx");
        }



	    /// <summary>
	    /// Returns the serial read from the imported license, which can differ from originalSerial.
	    /// Errors raised by the download or by ImportLicense inside it also reach these handlers
	    /// and are replaced by the mapped code.
	    /// </summary>
	    public String DownloadLicense(String originalSerial)
		{
            // download from the Internet
            try
            {
                string downloadedSerial = DownloadLicenseFromServer(originalSerial, GetLicenseHTTPAddress(originalSerial));

                ZenriLio.InternalLog.Log(TraceEventType.Information, "DownloadLicense: License '{0}' successfully downloaded.", downloadedSerial);
                return downloadedSerial;
            }
            catch (WebException ex)
            {
                ZenriLio.InternalLog.Log(TraceEventType.Error, "DownloadLicense: A webexception occurred while downloading the license '{0}'.\n{1}", originalSerial, ex.Message);

                ZenriLio.ErrorCode errorCode = ZenriLio.WebErrorConverter.GetErrorCodeFromException(ex);
                String sPublicMessage = ZenriLio.WebErrorConverter.GetPublicErrorStringFromException(ex);

                throw new ZenriLio.ErrorCodeException(errorCode, String.Format("{0} Couldn't download license '{1}'.", sPublicMessage, originalSerial));
            }
            catch (CommunicationException ex)
            {
                ZenriLio.InternalLog.Log(TraceEventType.Error, "DownloadLicense: A service model communication exception occured while downloading the license '{0}'.\n{1}", originalSerial, ex.Message);

                ZenriLio.ErrorCode errorCode = ZenriLio.WebErrorConverter.GetErrorCodeFromException(ex);
                String sPublicMessage = ZenriLio.WebErrorConverter.GetPublicErrorStringFromException(ex);

                throw new ZenriLio.ErrorCodeException(errorCode, String.Format("{0} Couldn't download license '{1}'.", sPublicMessage, originalSerial));
            }
            catch (Exception ex)
            {
                ZenriLio.InternalLog.Log(TraceEventType.Error, "DownloadLicense: An exception occurred while downloading the license '{0}'.\n{1}", originalSerial, ex.Message);
                throw new ZenriLio.ErrorCodeException(ZenriLio.ErrorCode.LICERRORLICREMV, String.Format("Unknown error. Couldn't download license '{0}'.", originalSerial));
            }
	    }

        /// <summary>
        /// Builds the address as base, "/", serial and ".lcx". Example: serial "ABC" ends in
        /// "/ABC.lcx".
        /// </summary>
        static String GetLicenseHTTPAddress(String serialNum)
        {
		    return String.Format("{0}/{1}{2}", "http://licenses.example/sharescan", serialNum, ".lcx");
        }

        /// <summary>
        /// The bytes are decoded as UTF-8 and passed to ImportLicense. A zero-length download falls
        /// through to LICERRORLICDOWNLOADFAILED.
        /// </summary>
        String DownloadLicenseFromServer(String originalSerial, String sUrl)
        {
            using(WebClient client = new WebClient())
            {
                ZenriLio.ProxyManager.SetProxy(client, null);

                byte[] result = client.DownloadData(sUrl);
                if (result.Count() > 0)
                {
                    String receivedFileContent = System.Text.Encoding.UTF8.GetString(result);
                    return ImportLicense(receivedFileContent).GetSerial();
                }
            }
            ZenriLio.InternalLog.Log(TraceEventType.Error, "DownloadLicense: Couldn't download license '{0}'.\n", originalSerial);
            throw new ZenriLio.ErrorCodeException(ZenriLio.ErrorCode.LICERRORLICDOWNLOADFAILED, String.Format("Couldn't download license '{0}'.", originalSerial));
        }

	    /// <summary>
	    /// The serial must be in the set and its file must exist on disk. After removal the file
	    /// must be gone, or LICERROR2DELETE is thrown.
	    /// </summary>
	    public void RemoveLicense(String serial)
	    {
            ZenriLio.LicFile licenseFile = GetLicenseFileForRemoving(serial);
            RemoveLicenseFile(serial, licenseFile);

		    ZenriLio.InternalLog.Log(TraceEventType.Information, String.Format("RemoveLicense: The license file '{0}' was successfully removed.", licenseFile.m_filePath));
	    }

        /// <summary>
        /// A set entry whose file is missing on disk is reported as an invalid serial.
        /// </summary>
        static ZenriLio.LicFile GetLicenseFileForRemoving(String serial)
        {
            ZenriLio.LicFile licenseFile = ZenriLio.NLic.Instance.LicenseFileSet[serial];

            if (licenseFile == null || !File.Exists(licenseFile.m_filePath))
            {
                ZenriLio.InternalLog.Log(TraceEventType.Error, String.Format("RemoveLicense: Invalid serial: {0}.", serial));
                throw new ZenriLio.ErrorCodeException(ZenriLio.ErrorCode.LICERRORSLNULL, String.Format("Invalid serial '{0}'.", serial));
            }
            return licenseFile;
        }

        static void RemoveLicenseFile(String serial, ZenriLio.LicFile licenseFile)
        {
            if (!ZenriLio.NLic.Instance.LicenseFileSet.Remove(serial, true))
            {
                ZenriLio.InternalLog.Log(TraceEventType.Error, String.Format("RemoveLicense: The license '{0}' could not be removed.", serial));
                throw new ZenriLio.ErrorCodeException(ZenriLio.ErrorCode.LICERRORCNOREM, String.Format("Couldn't remove license '{0}'.", serial));
            }

            // Confirms that the file left the disk. The Remove call above is what deletes it.
            if (File.Exists(licenseFile.m_filePath))
            {
                ZenriLio.InternalLog.Log(TraceEventType.Error, String.Format("RemoveLicense: The license file '{0}' could not be removed.", licenseFile.m_filePath));
                throw new ZenriLio.ErrorCodeException(ZenriLio.ErrorCode.LICERROR2DELETE, String.Format("Couldn't delete license file '{0}'.", licenseFile.m_filePath));
            }
        }



	    /// <summary>
	    /// Checks the path, creates the temporary store, turns on external-file mode, imports the
	    /// given license or archive into that store and set, and then requires at least one
	    /// "DontCall" license. Imports run with the mode already on, so the duplicate-serial check
	    /// is skipped. The mode stays on even when a later step throws.
	    /// </summary>
	    public void SetLicenseFile(String sLicenseFile)
	    {
		    CheckLicenseFileForSettingIt(sLicenseFile);

            m_sStorePath = CreateTemporaryDirectoryAndLockerFile();

            m_bUseExternalLicenseFile = true;

            List<ZenriLio.LicFile> licenseFiles = new List<ZenriLio.LicFile>();

		    try
		    {
			    // The comparison ignores case. Because of CheckLicenseFileForSettingIt, any other
			    // extension reaching this point is ".lcxz".
			    if(Path.GetExtension(sLicenseFile).ToLower() == ".lcx")
			    {
				    SetSingleLicensefile(sLicenseFile, licenseFiles);
			    }
			    else 
			    {
				    SetZippedLicenseFile(sLicenseFile, licenseFiles);
			    }
		    }
		    catch(ZenriLio.ErrorCodeException)
		    {
			    throw;
		    }
		    catch(Exception e)
		    {
                if (e.InnerException == null)
                    ZenriLio.InternalLog.Log(TraceEventType.Error, "Couldn't read license file '{0}'. {1}", sLicenseFile, e.Message);
                else
                    ZenriLio.InternalLog.Log(TraceEventType.Error, "Couldn't read license file '{0}'. {1} -> {2}", sLicenseFile, e.Message, e.InnerException.Message);

                throw new ZenriLio.ErrorCodeException(ZenriLio.ErrorCode.LICERRORCFILLER2, String.Format("License file '{0}' couldn't be read.{1}", sLicenseFile, e.Message));
		    }

            // Licenses imported so far stay in the temporary store and in the set when this check
            // throws.
            if (!CheckForDontCall(licenseFiles))
		    {
			    ZenriLio.InternalLog.Log(TraceEventType.Error, "DontCall not found for license file '{0}'.", sLicenseFile);
                throw new ZenriLio.ErrorCodeException(ZenriLio.ErrorCode.LICINFOEXCODEMISSING, String.Format("Invalid license '{0}'. This license can be used only with setting a product name and version.", sLicenseFile));
		    }
	    }

        /// <summary>
        /// The file must exist, and its extension must be ".lcx" or ".lcxz" compared in lower case,
        /// so "A.LCXZ" is accepted.
        /// </summary>
        static void CheckLicenseFileForSettingIt(String sLicenseFile)
        {
            ZenriLio.InternalLog.Log(TraceEventType.Information, "CheckLicenseFileForSettingIt");

            if (!File.Exists(sLicenseFile))
            {
                ZenriLio.InternalLog.Log(TraceEventType.Error, "License file '{0}' not found.", sLicenseFile);
                throw new ZenriLio.ErrorCodeException(ZenriLio.ErrorCode.LICERRORCFILLER2, String.Format("License file '{0}' couldn't be read.", sLicenseFile));
            }

            String ext = Path.GetExtension(sLicenseFile).ToLower();

            if ((ext != ".lcx") && (ext != ".lcxz"))
            {
                ZenriLio.InternalLog.Log(TraceEventType.Error, "License file '{0}' has wrong extension.", sLicenseFile);
                throw new ZenriLio.ErrorCodeException(ZenriLio.ErrorCode.LICERRORLICWRTEXT, String.Format("License file name '{0}' has wrong extension.", sLicenseFile));
            }

            ZenriLio.InternalLog.Log(TraceEventType.Information, "CheckLicenseFileForSettingIt: Checked.");
        }
	    
        /// <summary>
        /// Stops at the first license whose features include "DontCall". An empty list gives false.
        /// </summary>
        bool CheckForDontCall(List<ZenriLio.LicFile> licenseFiles)
	    {
            foreach(ZenriLio.LicFile licFile in licenseFiles)
			{
                if (licFile.m_product.m_features.Contains("DontCall"))
			    {
			        return true;
			    }
		    }

		    return false;
	    }

        /// <summary>
        /// The whole file is copied into memory, so the file handle is closed before Package.Open
        /// parses the archive. Package.Open accepts only an Open Packaging Conventions package,
        /// which is a zip that contains a content-types part.
        /// </summary>
        void SetZippedLicenseFile(String sLicenseFile, List<ZenriLio.LicFile> licenseFiles)
        {
            using (MemoryStream mem = new MemoryStream())
            {
                using (FileStream fileStream = File.OpenRead(sLicenseFile))
                {
                    fileStream.CopyTo(mem);
                }
        
                using (Package package = Package.Open(mem, FileMode.Open, FileAccess.Read))
                {
                    PackagePartCollection parts = package.GetParts();

                    if (parts.Count() > 0)
                    {
                        int nNumberOfFilesInTheZip = 0;
                        List<String> serials = new List<string>();
                        foreach (PackagePart ppart in parts)
                        {
                            String sUri = ppart.Uri.OriginalString;
                            String sExtension = Path.GetExtension(sUri);
                            String sFileNameWithoutExtension = Path.GetFileNameWithoutExtension(sUri);

                            // there can be extra folders in the zip which result files without name.
                            // in this case we just skip these.
                            if ((sExtension.ToLower().CompareTo(".lcx") == 0) && (sFileNameWithoutExtension != String.Empty))
                            {
                                nNumberOfFilesInTheZip++;
                                StreamReader streamReader = new StreamReader(ppart.GetStream());
                                String sContent = streamReader.ReadToEnd();
                                streamReader.Close();
                                if (sContent.Length > 0)
                                {
                                    ZenriLio.LicFile licFile = ImportLicense(sContent);
                                    licenseFiles.Add(licFile);
                                    serials.Add(licFile.GetSerial());
                                }
                            }
                        }

                        if (serials.Count != nNumberOfFilesInTheZip)
                        {
                            ZenriLio.InternalLog.Log(System.Diagnostics.TraceEventType.Error, "Couldn't read all licenses from license file '{0}'.", sLicenseFile);
                            throw new ZenriLio.ErrorCodeException(ZenriLio.ErrorCode.LICERRORLICENCOMBO, String.Format("Couldn't read all licenses from license file '{0}'.", sLicenseFile));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// File.ReadAllText detects the encoding from a byte-order mark and otherwise reads UTF-8.
        /// </summary>
        void SetSingleLicensefile(String sLicenseFile, List<ZenriLio.LicFile> licenseFiles)
        {
            String fileContent = File.ReadAllText(sLicenseFile);
            ZenriLio.LicFile licFile = ImportLicense(fileContent);
            licenseFiles.Add(licFile);
        }

        /// <summary>
        /// Resets the three fields, then repeats a loop: make sure the local folder exists, pick
        /// fresh random names, open the locker file and create the store folder. Any exception is
        /// swallowed and the loop tries again with new names until lockerFile_ is set. Returns the
        /// temporary folder path.
        /// </summary>
        string CreateTemporaryDirectoryAndLockerFile()
        {
            ZenriLio.InternalLog.Log(TraceEventType.Verbose, "CreateTemporaryDirectoryAndLockerFile");

            // A second call releases the locker file and the store folder of the first.
            ReleaseTemporaryStore();

            lockerFile_ = null;
            lockerFilePath_ = null;
            temporaryDirectory_ = null;

            // A per-user folder, unlike the machine-wide folder that the constructor uses.
            String sLocalDirectory = GetPathOfLocalDirectory();

            ZenriLio.InternalLog.Log(TraceEventType.Verbose, "CreateTemporaryDirectoryAndLockerFile: Local Directory = {0}", sLocalDirectory);

            do
            {
                Directory.CreateDirectory(sLocalDirectory);

                FindPathsForLockerFileAndTemporaryDirectory(sLocalDirectory);

                ZenriLio.InternalLog.Log(TraceEventType.Verbose, "CreateTemporaryDirectoryAndLockerFile: Found Directory {0}", temporaryDirectory_);

                try
                {
                    lockerFile_ = File.OpenWrite(lockerFilePath_);
                    ZenriLio.InternalLog.Log(TraceEventType.Verbose, "CreateTemporaryDirectoryAndLockerFile: Used Locker File = {0}", lockerFile_);

                    CreateTemporaryDirectory();
                }
                catch (Exception)
                {
                }
            } while (lockerFile_ == null);

            ZenriLio.InternalLog.Log(TraceEventType.Verbose, "CreateTemporaryDirectoryAndLockerFile: Succeeded ({0})", temporaryDirectory_);

            return temporaryDirectory_;
        }

        static String GetPathOfLocalDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(
                                            Environment.SpecialFolder.LocalApplicationData),
                                            @"Normenex\License Manager");
        }

        /// <summary>
        /// If the folder can't be created, the locker file is closed and deleted and the fields are
        /// cleared before the rethrow. lockerFile_ is then null, so the loop in
        /// CreateTemporaryDirectoryAndLockerFile tries again.
        /// </summary>
        void CreateTemporaryDirectory()
        {
            ZenriLio.InternalLog.Log(TraceEventType.Verbose, "CreateTemporaryDirectory: {0}", temporaryDirectory_);

            try
            {
                Directory.CreateDirectory(temporaryDirectory_);
            }
            catch (Exception)
            {
                ZenriLio.InternalLog.Log(TraceEventType.Verbose, "CreateTemporaryDirectory: Failed");

                temporaryDirectory_ = null;
                lockerFile_.Dispose();
                lockerFile_ = null;
                File.Delete(lockerFilePath_);
                throw;
            }
        }
        
        /// <summary>
        /// Path.GetRandomFileName gives an 8.3-style name, and the store folder is the same path
        /// with "Store" appended. Example: "ab12cd34.xyz" gives "ab12cd34.xyzStore". A new name is
        /// drawn while a file with the drawn name exists.
        /// </summary>
        void FindPathsForLockerFileAndTemporaryDirectory(String sLocalDirectory)
        {
            do
            {
                lockerFilePath_ = Path.Combine(sLocalDirectory, Path.GetRandomFileName());
                temporaryDirectory_ = lockerFilePath_ + "Store";

                ZenriLio.InternalLog.Log(TraceEventType.Verbose, "FindPathsForLockerFileAndTemporaryDirectory: Test Locker File {0}", lockerFilePath_);
            } while (File.Exists(lockerFilePath_));
        }


	    /// <summary>
	    /// Here some license file business logic
	    /// </summary>
	    public int SetProductAndVersion(String sProduct, String sVersion, String sKey)
	    {
		    // Runs a due blacklist check, refuses a corrupted license set, and then collects the
		    // features of every license for the product and major version that is activated,
		    // signed and not expired. It returns the number of distinct valid features, or 0.
		    int numFeatures = 0;

		    if (TimeToCheckBlackList())
		    {
                CheckAllLicensesInBlackList();
		    }

            // This runs after the blacklist check, which a corrupted set also triggers. Outside
            // external-file mode, a set that is still corrupted throws CorruptionException, and
            // m_ValidFeatures keeps its previous contents.
            if (!m_bUseExternalLicenseFile && ZenriLio.NLic.Instance.Corrupted)
		    {
			    ZenriLio.InternalLog.Log(TraceEventType.Error, "(SetProductAndVersion) Corrupt : {0}", 
					    (m_bUseExternalLicenseFile==true) ? "External License File" : "Not external license file");
                throw new CorruptionException();
		    }

		    // The state is cleared before the scan, so SelectedProduct stays null if the scan
		    // throws, and the offline warning then reports -1.
		    m_ValidFeatures.Clear();

		    SelectedProduct = null;
		    SelectedVersion = "";
		    SecretKey = "";

		    // Only the part before the first dot is parsed. "3.2.1" gives 3. A version such as
		    // ".5" has the dot at position 0, so the whole string stays, TryParse fails and the
		    // version becomes 0; "v3" also gives 0.
		    String sVersNum = sVersion.ToLower();

		    // We have to strip off the rest of the version no. (fix bug)
		    int nDotPos = sVersion.IndexOf('.');
		    if (nDotPos > 0)
			    sVersNum = sVersNum.Substring(0, nDotPos);

		    int nVersNum = 0;
		    int.TryParse(sVersNum, out nVersNum);

            // LicensesForProduct selects the candidate licenses by product name and major version
            // number.
            List<KeyValuePair<String, ZenriLio.LicFile>> licenseFiles = ZenriLio.NLic.Instance.LicenseFileSet.LicensesForProduct(sProduct, nVersNum);
            ZenriLio.InternalLog.Log(TraceEventType.Information, licenseFiles.Count.ToString());
            foreach(KeyValuePair<String, ZenriLio.LicFile> entry in licenseFiles)
		    {
                ZenriLio.LicFile licFile = entry.Value;
                ZenriLio.InternalLog.Log(TraceEventType.Information, licFile.m_filePath);

                if (licFile.IsSignatureValid())
			    {
                    ZenriLio.InternalLog.Log(TraceEventType.Information, "Signature valid");

                    // OEM licenses are considered only when the caller passed a key. Non-OEM
                    // licenses are considered in every case.
                    if (sKey.Length != 0 || licFile.IsNonOEM())
				    {
					    bool bActivated = false;
                        // A "Beta" license counts as activated without any key. A non-OEM license
                        // is compared with this machine's fingerprint. An OEM license is compared
                        // with the key exactly as the caller passed it.
                        if (licFile.IsActivated() || licFile.m_product.m_licenseType == "Beta")
					    {
                            if (licFile.m_product.m_licenseType == "Beta")
						    {
							    bActivated = true;
						    }
						    else 
						    {
                                if (licFile.IsNonOEM())
							    {
								    // not OEM
								    String sHWFP = GetHardwareFingerprint();
                                    bActivated = licFile.IsCorrectlyActivated(sHWFP);
							    }
							    else // OEM
							    {
								    if (sKey.Length > 0)
                                        bActivated = licFile.IsCorrectlyActivated(sKey);
								    else
									    bActivated = false;
							    }
						    }

						    if (bActivated)
						    {
                                ZenriLio.InternalLog.Log(TraceEventType.Information, "Correctly activated");
							    // check expiration
							    bool bIsValid = true;

							    // The expiry date is the earlier of the two dates when both parse,
							    // and the product date when only that one parses. When only the
							    // license validity parses, it keeps its own value. When neither
							    // parses, the license counts as valid.
							    DateTime dtToday = DateTime.Today; 
                                ZenriLio.InternalLog.Log(TraceEventType.Information, dtToday.ToUniversalTime().ToString());

							    DateTime licenseValidity;
                                // DateTime.TryParse reads the text with the current culture's date
                                // format.
                                bool beD1 = DateTime.TryParse(licFile.m_licensevalidity, out licenseValidity);

							    DateTime productExpiration;
                                bool beD2 = DateTime.TryParse(licFile.m_product.m_expirationDate, out productExpiration);

                                try
                                {
                                    ZenriLio.InternalLog.Log(TraceEventType.Information, licenseValidity.ToUniversalTime().ToString() + " " + productExpiration.ToUniversalTime().ToString());

                                    if (beD1 && beD2)
                                        licenseValidity = licenseValidity <= productExpiration ? licenseValidity : productExpiration;
                                    else if (beD2)
                                        licenseValidity = productExpiration;
                                }
                                catch (Exception ex)
                                {
                                    ZenriLio.InternalLog.Log(TraceEventType.Information, ex.Message + " " + ex.InnerException.Message);
                                }

                                ZenriLio.InternalLog.Log(TraceEventType.Information, "beD1: " + beD1.ToString() + " beD2: " + beD2.ToString());
							    // A license is valid only while today is strictly before the
							    // chosen date. Example: with an expiry on day 5, day 4 is valid
							    // and day 5 is not.
							    if (beD1 | beD2)
							    {
								    bIsValid = dtToday.CompareTo(licenseValidity) < 0;
							    }

							    if (bIsValid)
							    {
                                    ZenriLio.InternalLog.Log(TraceEventType.Information, "Features are valid");
                                    // Features are keyed by the CRC32 of their names. The first
                                    // license that supplies a key keeps it together with its
                                    // serial, and later licenses with the same key add nothing.
                                    foreach (string feature in licFile.m_product.m_features)
								    {
                                        UInt32 crc32 = ZenriLio.LicenseHelper.GetCRC32Value(feature);
                                        if (!m_ValidFeatures.ContainsKey(crc32))
									    {
										    FeatureInfo pNew = new FeatureInfo();
										    pNew.m_Name = feature;
                                            pNew.m_serial = licFile.m_product.m_serialNum;

										    m_ValidFeatures.Add(crc32,pNew);
									    }
								    }
							    }
						    }
					    }
				    }
			    }

		    }

		    // The selection is stored even when no feature was found.
		    // ProductValidityOfflineWarning therefore no longer returns -1 after any call that
		    // gets this far.
		    SelectedProduct = sProduct;
		    SelectedVersion = sVersion;
		    SecretKey = sKey;

            // Success needs a non-empty product and at least one feature, and then the feature
            // count is returned. Otherwise the result stays 0.
            if (!String.IsNullOrEmpty(SelectedProduct) && m_ValidFeatures.Count > 0)
		    {
                // The key is written to the log only as "***", or as an empty string when there is
                // none.
                String sLoggedKey = String.IsNullOrEmpty(SecretKey) ? "" : "***";

                StringBuilder sb = new StringBuilder(512);
                sb.AppendLine(String.Format("There are {0} valid features found for product '{1}' of version '{2}'. (OEM Code: '{3}')", m_ValidFeatures.Count, SelectedProduct, SelectedVersion, sLoggedKey));

                // Each entry is logged as "[name,crc,serial]".
                foreach (KeyValuePair<uint, FeatureInfo> entry in m_ValidFeatures)
                {
                    sb.Append("[");
                    sb.Append(entry.Value.m_Name);
                    sb.Append(",");
                    sb.Append(entry.Key);
                    sb.Append(",");
                    sb.Append(entry.Value.m_serial);
                    sb.Append("]");
                }
                ZenriLio.InternalLog.Log(TraceEventType.Error, sb.ToString());

                ZenriLio.InternalLog.Log(TraceEventType.Information, "There are {0} valid features found for product '{1}' of version '{2}'. (OEM Code: '{3}')", m_ValidFeatures.Count, SelectedProduct, SelectedVersion, sLoggedKey);
			    numFeatures = m_ValidFeatures.Count;
		    }
		    else
		    {
                ZenriLio.InternalLog.Log(TraceEventType.Error, "SP command failed. No license found for product {0}, ver {1}",
					    sProduct, sVersion);
            }

		    return numFeatures;
	    }


	    /// <summary>
	    /// Returns -1 with no product selected. It returns OFFLINEDAYS + 1 (31) when a "DontCall"
	    /// feature is valid or when offline days are 30 or fewer. From 31 to 60 offline days it
	    /// returns 60 minus those days: 45 gives 15 and 60 gives 0. Above 60 it returns 1.
	    /// </summary>
	    public int ProductValidityOfflineWarning()
	    {
		    int numOfDaysLeft = -1;
		    if (SelectedProduct != null)
		    {
			    // "DontCall" is hashed the same way as the keys in m_ValidFeatures, so this lookup
			    // matches a feature named exactly "DontCall".
			    UInt32 dw = ZenriLio.LicenseHelper.GetCRC32Value("DontCall");
			    if (!m_ValidFeatures.ContainsKey(dw))
			    {
                    if (ZenriLio.NLic.Instance.OfflineDays > OFFLINEDAYS)
				    {
                        if (ZenriLio.NLic.Instance.OfflineDays <= 2 * OFFLINEDAYS)
						    {
                                numOfDaysLeft = 2 * OFFLINEDAYS - ZenriLio.NLic.Instance.OfflineDays;
						    }
						    else
						    {
							    numOfDaysLeft = 1;
						    }
				    }
				    else
				    {
					    numOfDaysLeft = OFFLINEDAYS + 1;
				    }
			    }
			    else
			    {
				    numOfDaysLeft = OFFLINEDAYS + 1;
			    }
		    }
		    return numOfDaysLeft;
	    }

	    /// <summary>
	    /// The argument is the CRC32 of a feature name, as stored in m_ValidFeatures, not the name
	    /// itself. Example: 45 offline days give "valid-W15", a result of 31 gives "valid", and -1
	    /// gives "invalid".
	    /// </summary>
	    public String GetFeatureValidity(UInt32 feature)
	    {
		    UInt32 key = feature;

		    // is feature invalid at all?
            if (!(m_ValidFeatures.Count > 0 && m_ValidFeatures.ContainsKey(key)))
		    {
			    return "invalid";
		    }
		    else 
		    {
			    int nDaysLeft = ProductValidityOfflineWarning();

			    if (nDaysLeft < 0)
			    {
				    return "invalid";
			    }
			    else if (nDaysLeft <= OFFLINEDAYS)
			    {
				    return String.Format("valid-W{0}", nDaysLeft);
			    }
			    else
			    {
				    return "valid";
			    }
		    }
	    }

	    /// <summary>
	    /// Static, so every handler in the process shares it. It serializes the read-add-write
	    /// below inside one process only.
	    /// </summary>
	    static System.Object PageCountIncreaseInProgress = new System.Object();

	    /// <summary>
	    /// Adds to a 64-bit PageCount value under the local machine licensing key. If the key can't
	    /// be opened, nothing is written. Every exception is logged, and the method always returns
	    /// "OK".
	    /// </summary>
	    public String IncreaseProcessedPages(long nNumOfProcessedPages)
	    {
		    String sRetVal = "OK";

		    lock (PageCountIncreaseInProgress)
		    {
			    try
			    {
				    RegistryKey lKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Normenex\Licensing", true);
				    if(lKey != null)
				    {
					    long nPageCount = 0;

					    try { 
						    // The second argument of GetValue is the default value. A missing
						    // value therefore returns that enum, the cast to long throws, and the
						    // catch keeps 0. A value stored as anything other than a 64-bit
						    // integer fails the same cast, and the count then restarts from 0.
						    nPageCount = (long)lKey.GetValue("PageCount", Microsoft.Win32.RegistryValueKind.QWord);
					    }
					    catch (Exception) { // if this value doesn't store in the registry we simply leave this value as is.
                            ZenriLio.InternalLog.Log(TraceEventType.Information, "NormenexLicenseManager: PageCount not found in the registry.");
					    }

                        ZenriLio.InternalLog.Log(TraceEventType.Information, "NormenexLicenseManager: Current PageCount in the registry: {0}.", nPageCount);

					    nPageCount += nNumOfProcessedPages;
					    
                        // The sum is written back as QWORD, so the next read can cast it to long.
                        lKey.SetValue("PageCount", nPageCount, Microsoft.Win32.RegistryValueKind.QWord);
					    lKey.Close();

                        ZenriLio.InternalLog.Log(TraceEventType.Information, "NormenexLicenseManager: New PageCount in the registry: {0}.", nPageCount);
				    }
			    }
                catch (Exception e)
                {
                    ZenriLio.InternalLog.Log(TraceEventType.Error, e.ToString());
                    if (e.InnerException != null)
                        ZenriLio.InternalLog.Log(TraceEventType.Error, e.InnerException.Message);
                }
		    }
            return sRetVal;
	    }

	    private UInt32 GetNumOfProcessedPages(Boolean bServer)
	    {
		    return 0;
	    }
    }
}
