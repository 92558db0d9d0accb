/*
 * Keeps a store of license files on disk and in the shared NLic.Instance license set. It imports
 * licenses from text, from a single file, from a package or from a download; activates and
 * deactivates them through the SOAP licensing service; and removes serials that a periodic
 * blacklist check reports as revoked. ImportLicense is the common entry path: it loads and parses
 * the content, checks signature, serial, duplicates and activation, writes <serial>.lcx under
 * m_sStorePath, then adds the license to the set. SetLicenseFile first switches the store to a
 * fresh per-process temporary directory guarded by an open locker file, which the finalizer closes
 * and deletes. SetProductAndVersion must run before feature queries: it fills m_ValidFeatures and
 * records the selected product, which GetFeatureValidity and ProductValidityOfflineWarning then
 * read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZenriLio;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.IO.Packaging;
using System.IO;
using System.Security.Cryptography;
using CommandHandler_1_0.ServiceReference1;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;

namespace CommandHandler_1_0
{
	/// <summary>
	/// Holds per-instance state: store path, mode flag, selected product and the feature table. The
	/// license data itself lives in the NLic.Instance singleton, which every method here reads or
	/// changes directly.
	/// </summary>
	public class LicenseFileHandler
	{
		#region Class: FeatureInfo
		/// <summary>
		/// Value type of m_ValidFeatures: the feature name and the serial of the license that first
		/// supplied it during SetProductAndVersion.
		/// </summary>
		private class FeatureInfo
		{
			public string m_Name;
			public string m_serial;
		}
		#endregion
		#region Class: GracePeriodInfo
		private class GracePeriodInfo
		{
			public GracePeriodInfo( DateTime dtStarted, DateTime dtExpires)
			{
				this.m_Started = dtStarted;
				this.m_Expires = dtExpires;
			}
			public DateTime m_Started;
			public DateTime m_Expires;
		}
		#endregion

		private const string DefaultPublicKey = "<RSAKeyValue><Modulus>yCBSj8vr9fuc3imJFbL7jSN7uMAM+vFUsiqg+ly7o9VguCNMoenJ7Ewmr0QTTIHxmnPgZbLpHU35jKLwW/GYQTwJ7GN9i/oyfyHOoX7viM2/Bo8UBkstpor04nJpsWUDl0ynp24TVMmAzzwyrulatkp5xkSOySRUyevxFFl8lpk=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
		/// <summary>
		/// Joins serials in GetSerials and surrounds the activation word that GetLicenseInfo
		/// appends.
		/// </summary>
		const char SEPARATOR = '|';
		/// <summary>
		/// The blacklist is queried only when more than this many whole days have passed since
		/// NLic.Instance.BLLastCheckDate.
		/// </summary>
		public const int BLACKLISTCHECKDAYS = 30;
		/// <summary>
		/// Base of the offline warning window in ProductValidityOfflineWarning: no warning up to 30
		/// offline days, a countdown from 31 to 60, and a fixed 1 beyond that.
		/// </summary>
		public const int OFFLINEDAYS = 30;

		PublicLog m_publicLog;

		/// <summary>
		/// Set by SetLicenseFile. When true, blacklist checks, the corruption check and the
		/// duplicate-serial check on import are skipped, and the finalizer deletes the whole store
		/// directory.
		/// </summary>
		bool m_bUseExternalLicenseFile;

		/// <summary>
		/// Directory that imported and activated license files are written to; replaced by the
		/// temporary directory in SetLicenseFile.
		/// </summary>
		string m_sStorePath;
		/// <summary>
		/// Keyed by the CRC32 of the feature name, so GetFeatureValidity receives a CRC value, not
		/// a name. Rebuilt on each SetProductAndVersion call.
		/// </summary>
		Dictionary< uint, FeatureInfo> m_ValidFeatures;

		// ProductInit received values
		string		SelectedProduct;
		/// <summary>
		/// Like SelectedProduct, this is cleared at the start of SetProductAndVersion and assigned
		/// only after the feature table is rebuilt. A null SelectedProduct makes
		/// ProductValidityOfflineWarning return -1.
		/// </summary>
		string		SelectedVersion;
		string		SecretKey;

		/// <summary>
		/// Kept open for the object's lifetime, or until the next SetLicenseFile, so the paired
		/// directory (locker path plus "Store") counts as taken by this process; see
		/// CreateTemporaryDirectoryAndLockerFile.
		/// </summary>
		FileStream	lockerFile_;
		string		lockerFilePath_;
		string		temporaryDirectory_;



		/// <summary>
		/// The default store is a subfolder of the machine-wide common application data folder; it
		/// is not created here.
		/// </summary>
		public LicenseFileHandler( PublicLog publicLog )
		{
			m_bUseExternalLicenseFile = false;
			m_sStorePath = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData), @"Vendor\License Manager");
			m_ValidFeatures = new Dictionary<uint, FeatureInfo>();
			m_publicLog = publicLog;
		}


		/// <summary>
		/// Runs on the finalizer thread at an unspecified time. It releases the locker file and, in
		/// external mode, deletes the temporary store recursively, including the license copies
		/// imported into it.
		/// </summary>
		~LicenseFileHandler()
		{
			ReleaseTemporaryStore();
		}

		/// <summary>
		/// Closes and deletes the locker file and, in external mode, deletes the temporary store.
		/// The finalizer runs it, and so does a repeated SetLicenseFile.
		/// </summary>
		private void ReleaseTemporaryStore()
		{
			if ( lockerFile_ != null)
			{
				lockerFile_.Close();
				File.Delete( lockerFilePath_);
			}

			if( m_bUseExternalLicenseFile && Directory.Exists( m_sStorePath) )
			{
				try
				{
					// Errors are swallowed because an exception escaping a finalizer would end the
					// process.
					Directory.Delete( m_sStorePath, true);
				}
				catch
				{
					
				}
			}
		}


		/// <summary>
		/// Copies in 4096-byte chunks until Read returns 0, so it works on streams of unknown
		/// length.
		/// </summary>
		private void CopyStream(Stream source, Stream target)
		{
			byte[] buf = new byte[4096];
			int size = 0;
			while( ( size = source.Read(buf, 0, 4096) ) > 0)
			{
				target.Write(buf, 0, size);
			}
		}


		/// <summary>
		/// A corrupted license state forces a check regardless of the date. Example: last check 31
		/// days ago gives 31 &gt; 30 and returns true; exactly 30 days ago returns false.
		/// </summary>
		private bool TimeToCheckBlackList()
		{
			bool bRet = false;
			if ( !m_bUseExternalLicenseFile)
			{
				if ( NLic.Instance.Corrupted || (( DateTime.Now.Date - NLic.Instance.BLLastCheckDate).TotalDays > BLACKLISTCHECKDAYS))
				{
					bRet = true;
				}
			}

			return bRet;
		}


		/// <summary>
		/// Sends the serials to the server and removes any it reports as blacklisted. Every error
		/// is logged to both logs and not rethrown, so callers continue with the current license
		/// set.
		/// </summary>
		private void CheckBlackList( List<string> listOfSerialNumbers)
		{
			if( listOfSerialNumbers.Count > 0)
			{
				try
				{
					using( Service1SoapClient svc = new Service1SoapClient() )
					{
						ProxyManager.SetProxy( null, null);
						svc.Open();

						ArrayOfString serialsToSend = new ArrayOfString();
						serialsToSend.AddRange( listOfSerialNumbers);
						DateTime currentTime = DateTime.Now;
						// Control entry: "#" plus the local time. The server must echo it back as
						// the first serial of the reply, which the check below uses to detect a
						// corrupted answer.
						string sentTime = "#" + currentTime.ToString();
						serialsToSend.Add( sentTime);
						string hwFingerprint = GetHardwareFingerprint();
						
						string returnedBlackList = svc.CheckBlacklist( serialsToSend, hwFingerprint);
						if (string.IsNullOrEmpty(returnedBlackList))
						{
							throw new BlackListCorruptionException("Returned list is empty.");
						}

						BlackList blackList = BlackListParser.Read( returnedBlackList );
						// The control entry is passed along with the real serials.
						List<String> invalidSerials = blackList.GetBlackSerials( serialsToSend);

						// Get the return time of the control string to check
						// in case of it is corrupted; in that case is requires a new search.
						string returnedTime = blackList.Serials[ 0].Serial;
						if( returnedTime.CompareTo( sentTime) != 0)
						{
							throw new BlackListCorruptionException(string.Format("Date is corrupt: Sent date = '{0}' Received date = '{1}'.",sentTime,returnedTime));
						}

						// Revoked serials leave the set before they are reported, so a failure in
						// the logging loop cannot keep them.
						NLic.Instance.LicenseFileSet.Remove( invalidSerials, true);

						// Report the revoking of the license to the public log.
						foreach( String serial in invalidSerials)
						{
							InternalLog.Log(TraceEventType.Error, "CheckBlackList: Serial revoked: {0}.", serial);
							m_publicLog.Log( ErrorCode.LicenseRevoked, string.Format("License validity is revoked by license server for serial '{0}'.",serial));
						}

						// Set the last check date OK, store the date in the license mgr registry
						BlackListChecked( DateTime.Now.Date);
					}
				}
				catch( BlackListCorruptionException ex)
				{
					InternalLog.Log(TraceEventType.Error, "CheckBlackList: Black list corrupted: {0}.", ex.Message);
					// No errors in communication, but failed the black list check.
					m_publicLog.Log( ErrorCode.LicenseCheckCorrupted, "Communication to the license server is corrupted.");
				}
				catch( Exception ex)
				{
					InternalLog.Log(TraceEventType.Error, "CheckBlackList: The server threw an exception:\n{0}\n{1}", ex.ToString(), ex.Message);
					// Couldn't connect to the black list server
					m_publicLog.Log( ErrorCode.LicenseCheckCorrupted, "Communication to the license server is corrupted.");
				}
			}
		}


		/// <summary>
		/// Persists the new check date through NLic.Instance.Save, so the 30-day interval survives
		/// restarts.
		/// </summary>
		private void BlackListChecked( DateTime dtTimeStamp)
		{
			NLic.Instance.BLLastCheckDate = dtTimeStamp;
			NLic.Instance.Save();
		}


		private void CheckAllLicensesInBlackList()
		{
			List<string> listOfSerialNumbers = NLic.Instance.LicenseFileSet.LicensesToCheck();
			if (listOfSerialNumbers.Count() > 0)
			{
				CheckBlackList(listOfSerialNumbers);
			}
		}


		public static string GetHardwareFingerprint()
		{
			return HWFP.GetHWFP( 1, 0);
		}


		/// <summary>
		/// Example: serials A, B and C give "A|B|C". An empty set gives "".
		/// </summary>
		public string GetSerials()
		{
			StringBuilder serialString = new StringBuilder( 256);
			string[] serials = NLic.Instance.LicenseFileSet.GetSerials();
			bool bFirstTime = true;
			foreach( string serial in serials)
			{
				if ( !bFirstTime)
				{
					serialString.Append( SEPARATOR);
				}
				else
				{
					bFirstTime = false;
				}
				serialString.Append( serial);
			}
			return serialString.ToString();
		}


		/// <summary>
		/// Returns the license info plus "|correct|" or "|incorrect|", or "" for an unknown serial.
		/// A license with the OEM feature counts as correct without any fingerprint test, and a
		/// non-activated one as incorrect.
		/// </summary>
		public string GetLicenseInfo( string serial)
		{
			LicFile licFile = NLic.Instance.LicenseFileSet[ serial];
			if( licFile != null)
			{
				string licInfo = licFile.GetLicenseInfo();
				bool bCorrectActivation = false;
				if( licFile.m_product.m_features.Contains( "OEM"))
				{
					bCorrectActivation = true;
				}
				else if( licFile.IsActivated())
				{
					bCorrectActivation = licFile.IsCorrectlyActivated( GetHardwareFingerprint());
				}
				licInfo += ( SEPARATOR + ( bCorrectActivation ? "correct" : "incorrect") + SEPARATOR);
				return licInfo;
			}
			return "";
		}


		public string GetFeatures( string serial)
		{
			LicFile licFile = NLic.Instance.LicenseFileSet[ serial];
			if( licFile != null)
			{
				return licFile.GetFeatures( serial);
			}
			return "";
		}


		public string GetCustomerInfo( string serial)
		{
			LicFile licFile = NLic.Instance.LicenseFileSet[ serial];
			if( licFile != null)
			{
				return licFile.GetCustomerInfo();
			}
			return "";
		}


		/// <summary>
		/// Each step throws ErrorCodeException on failure, and later steps do not run. The set
		/// entry is replaced only after the activated file has been saved, so a failure leaves the
		/// original license in place.
		/// </summary>
		public void ActivateLicense( string serial)
		{
			LicFile originalLicenseFile = GetLicenseFileForActivation( serial);
			CheckLicenseFileForActivation( serial, originalLicenseFile);

			string hwfpToUse = GetHWFPForActivation( originalLicenseFile);
			
			string activatedLicenseContent = ActivateByServer( originalLicenseFile, hwfpToUse);

			LicFile activatedLicenseFile = LoadActivatedLicenseFile( activatedLicenseContent, hwfpToUse);

			string pathInStore = CalculatePathInStore( originalLicenseFile);
			AddActivatedLicenseToTheStore( serial, pathInStore, activatedLicenseFile);

			InternalLog.Log(TraceEventType.Information, "ActivateLicense: The file '{0}' was successfully activated.", activatedLicenseFile.m_filePath);
		}

		private LicFile GetLicenseFileForActivation( string serial)
		{
			LicFile originalLicenseFile = NLic.Instance.LicenseFileSet[ serial];
			if( originalLicenseFile == null)
			{
				InternalLog.Log(TraceEventType.Error, "ActivateLicense: Invalid serial: {0}.", serial);
				throw new ErrorCodeException(ErrorCode.LicInvalidSerial, string.Format("Invalid serial '{0}'.", serial ));
			}
			return originalLicenseFile;
		}

		/// <summary>
		/// A license must be not yet activated and have non-empty content, because that content is
		/// what ActivateLicense sends to the server.
		/// </summary>
		private void CheckLicenseFileForActivation( string serial, LicFile originalLicenseFile)
		{
			if( originalLicenseFile.IsActivated())
			{
				InternalLog.Log(TraceEventType.Warning, "ActivateLicense: The license file '{0}' is already activated.", originalLicenseFile.m_filePath );
				throw new ErrorCodeException(ErrorCode.LicAlreadyActivated, string.Format("Serial '{0}' is already activated.", serial));
			}

			if( originalLicenseFile.GetFileContent().Length == 0)
			{
				InternalLog.Log(TraceEventType.Error, string.Format("ActivateLicense: File content could not be retrieved for '{0}'", originalLicenseFile.m_filePath) );
				throw new ErrorCodeException(ErrorCode.LicCouldntReadFile, string.Format("License file '{0}' couldn't be read.", originalLicenseFile.m_filePath));
			}
		}

		/// <summary>
		/// Non-OEM licenses bind to the raw hardware fingerprint. For OEM licenses the value sent
		/// is the first 12 characters of the MD5 string of that fingerprint. DeactivateLicense
		/// reuses this so the server sees the same value.
		/// </summary>
		private static string GetHWFPForActivation( LicFile originalLicenseFile)
		{
			string hwfpToUse = GetHardwareFingerprint();
			if( !originalLicenseFile.IsNonOEM())
			{
				hwfpToUse = (LicenseHelper.GenerateMD5( hwfpToUse)).Substring( 0, 12);
			}
			return hwfpToUse;
		}

		/// <summary>
		/// A nonzero iRet leaves activatedLicense null, which the check after the try turns into
		/// UnknownError. Exceptions from opening or calling the service become NsActivatedByServer
		/// instead.
		/// </summary>
		private string ActivateByServer( LicFile originalLicenseFile, string hwfpToUse)
		{
			string activatedLicense = null;
			try
			{
				using( Service1SoapClient svc = new Service1SoapClient() )
				{
					ProxyManager.SetProxy( null, null);
					svc.Open();
					try
					{
						ACTRet actRet = svc.ActivateLic( originalLicenseFile.GetFileContent(), hwfpToUse );
						if( actRet.iRet == 0)
						{
							activatedLicense = actRet.lic;
						}
					}
					finally
					{
						svc.Close();
					}
				}
			}
			catch( Exception ex)
			{
				InternalLog.Log(TraceEventType.Error, string.Format("ActivateLicense: The server could not activate license '{0}'.\n{1}", originalLicenseFile.m_filePath, ex.Message) );
				throw new ErrorCodeException(ErrorCode.NsActivatedByServer, string.Format("The server couldn't activate license '{0}'.", originalLicenseFile.GetSerial()));
			}

			if (string.IsNullOrEmpty( activatedLicense))
			{
				InternalLog.Log(TraceEventType.Error, string.Format("ActivateLicense: The server could not activate license '{0}'", originalLicenseFile.m_filePath) );
				throw new ErrorCodeException(ErrorCode.UnknownError, string.Format("The server couldn't activate license '{0}'.", originalLicenseFile.GetSerial()));
			}
			return activatedLicense;
		}

		/// <summary>
		/// The server's reply is parsed in memory and fully verified before anything is written to
		/// disk.
		/// </summary>
		private LicFile LoadActivatedLicenseFile( string activatedLicenseContent, string hwfpToUse)
		{
			LicFile activatedLicenseFile = new LicFile();
			if (!activatedLicenseFile.LoadLicFile( activatedLicenseContent, LicFile.LOADTYPE.LT_MEMORY) || !activatedLicenseFile.ExtractInfo())
			{
				InternalLog.Log(TraceEventType.Error, "ActivateLicense: Syntax error in the returned license file.\n{0}\n", activatedLicenseContent);
				throw new ErrorCodeException(ErrorCode.LicActivateCorrupted, "Activated license file is corrupt.");
			}

			CheckActivatedLicenseFile( activatedLicenseFile, hwfpToUse);

			return activatedLicenseFile;
		}

		/// <summary>
		/// The hardware binding is verified only for non-OEM licenses; for OEM licenses only the
		/// signature is checked.
		/// </summary>
		private void CheckActivatedLicenseFile( LicFile activatedLicenseFile, string hwfp)
		{
			if (!activatedLicenseFile.IsSignatureValid())
			{
				InternalLog.Log( TraceEventType.Error, "ActivateLicense: The returned license file is corrupt." );
				throw new ErrorCodeException(ErrorCode.LicActivateSignatureCorrupted, "Activated license file is corrupt.");
			}

			if (activatedLicenseFile.IsNonOEM() && !activatedLicenseFile.IsCorrectlyActivated( hwfp))
			{
				InternalLog.Log(TraceEventType.Error, "ActivateLicense: The returned license file is not correctly activated.");
				throw new ErrorCodeException(ErrorCode.LicActivateCorruptedIncorrect, "Activated license file is corrupt.");
			}
		}

		private void AddActivatedLicenseToTheStore( string serial, string pathInStore, LicFile activatedLicenseFile)
		{
			SaveActivatedLicense(activatedLicenseFile, pathInStore);
			NLic.Instance.LicenseFileSet.SetLicense( serial, activatedLicenseFile);
		}

		/// <summary>
		/// Keeps the original file's name and changes only the directory to the current
		/// m_sStorePath.
		/// </summary>
		private string CalculatePathInStore( LicFile originalLicenseFile)
		{
			return Path.Combine( m_sStorePath, Path.GetFileName( originalLicenseFile.m_filePath));
		}

		/// <summary>
		/// m_filePath is updated only after a successful save, so after a failed save the object
		/// still refers to its previous path.
		/// </summary>
		private void SaveActivatedLicense( LicFile activatedLicenseFile, string sPathInStore)
		{
			if (!activatedLicenseFile.SaveContent( sPathInStore ) )
			{
				InternalLog.Log( TraceEventType.Error, "ActivateLicense: The activated license file could not be saved." );
				throw new ErrorCodeException(ErrorCode.LicActivateCouldntSaveFile, string.Format("The activated license file couldn't be saved to the path '{0}'.", sPathInStore));
			}
			activatedLicenseFile.m_filePath = sPathInStore;
		}


		/// <summary>
		/// The server is asked first. Only after it accepts are the local set entry and the file
		/// removed through RemoveLicense, which also requires the file to exist on disk.
		/// </summary>
		public void DeactivateLicense( string serial)
		{
			LicFile licFromLicenseSet = GetLicenseForDeactivation( serial);
			CheckLicenseFileForDeactivation( serial, licFromLicenseSet);

			string hwfpToUse = GetHWFPForActivation( licFromLicenseSet);
			DeactivateByServer( licFromLicenseSet, hwfpToUse);

			RemoveLicense( serial);
			InternalLog.Log( TraceEventType.Information, "DeactivateLicense: License '{0}' successfully deactivated.", serial );
		}

		private LicFile GetLicenseForDeactivation( string serial)
		{
			LicFile licFromLicenseSet = NLic.Instance.LicenseFileSet[ serial];
			if( licFromLicenseSet == null)
			{
				InternalLog.Log(TraceEventType.Error, "DeactivateLicense: Invalid serial: {0}.", serial);
				throw new ErrorCodeException(ErrorCode.LicInvalidSerial, string.Format("Invalid serial '{0}'.", serial));
			}
			return licFromLicenseSet;
		}

		/// <summary>
		/// A license carrying the DontCall feature may not be deactivated; it is rejected before
		/// any server contact.
		/// </summary>
		private static void CheckLicenseFileForDeactivation( string serial, LicFile licenseFile)
		{
			if( !licenseFile.IsActivated())
			{
				InternalLog.Log(TraceEventType.Warning, "DeactivateLicense: The license '{0}' is not activated yet.", licenseFile.m_filePath );
				throw new ErrorCodeException(ErrorCode.LicNotActivated, string.Format("Serial '{0}' is not yet activated.", serial));
			}

			if( licenseFile.GetFileContent().Length == 0)
			{
				InternalLog.Log(TraceEventType.Error, "DeactivateLicense: File content could not be retrieved for '{0}'", licenseFile.m_filePath );
				throw new ErrorCodeException(ErrorCode.LicDeactivateFileCorrupted, string.Format("License file '{0}' is empty or not accessible.", licenseFile.m_filePath ));
			}

			if( licenseFile.m_product.m_features.Contains( "DontCall"))
			{
				InternalLog.Log(TraceEventType.Error, "DeactivateLicense: The license '{0}' is a DontCall license, which is forbidden to disable.", licenseFile.m_filePath );
				throw new ErrorCodeException(ErrorCode.LicDeactivateIsForbidden, string.Format("License '{0}' is not a deactivable license.",serial));
			}
		}

		/// <summary>
		/// A false reply from DeactivateSN, or any communication failure, ends in an
		/// ErrorCodeException, so the caller's local removal does not run.
		/// </summary>
		private void DeactivateByServer( LicFile licenseFile, string hwfpToUse)
		{
			try
			{
				using( Service1SoapClient svc = new Service1SoapClient() )
				{
					ProxyManager.SetProxy( null, null);
					svc.Open();
					try
					{
						bool deactRet = svc.DeactivateSN( licenseFile.m_product.m_serialNum, hwfpToUse);

						if( !deactRet)
						{
							InternalLog.Log(TraceEventType.Error, string.Format("DeactivateLicense: The server could not deactivate '{0}'", licenseFile.m_filePath) );
							throw new ErrorCodeException(ErrorCode.NsNotDeactivated, string.Format("Server didn't deactivate the license '{0}'.", licenseFile.GetSerial()));
						}
					}
					finally
					{
						svc.Close();
					}
				}
			}
			catch( Exception ex)
			{
				InternalLog.Log(TraceEventType.Error, string.Format("DeactivateLicense: The server could not deactivate '{0}'.\n{1}", licenseFile.m_filePath, ex.Message) );
				throw new ErrorCodeException(ErrorCode.NsDeactivateCommunicationError, string.Format("Server didn't deactivate the license '{0}'.", licenseFile.GetSerial()));
			}
		}


		/// <summary>
		/// Order matters: every check runs before anything is written to disk, and the file is
		/// written before the set is changed. DownloadLicense and SetLicenseFile also import
		/// through this method, and it logs the full license content.
		/// </summary>
		public LicFile ImportLicense( string licenseContent)
		{
			InternalLog.Log(TraceEventType.Information, "ImportLicense: License contents:\n{0}\n", licenseContent);

			LicFile licFile = LoadAndExtractLicenseFile( licenseContent);
			CheckLicenseFileValidity( licFile);
			SaveLicenseFileToTheStore( licFile );
			AddLicenseFileToTheLicenseSet( licFile );

			InternalLog.Log(TraceEventType.Information, "ImportLicense: File imported successfully.");
			return licFile;
		}

		/// <summary>
		/// Loading and parsing fail with different codes: LicCouldntLoad and LicSyntaxError.
		/// </summary>
		private static LicFile LoadAndExtractLicenseFile( string licenseContent)
		{
			LicFile licFile = new LicFile();
			if (!licFile.LoadLicFile( licenseContent, LicFile.LOADTYPE.LT_MEMORY))
			{
				InternalLog.Log(TraceEventType.Error, "ImportLicense: Couldn't load license file.");
				throw new ErrorCodeException(ErrorCode.LicCouldntLoad, "Couldn't load license.");
			}

			if (!licFile.ExtractInfo())
			{
				InternalLog.Log(TraceEventType.Error, "ImportLicense: Couldn't extract information from license file.");
				throw new ErrorCodeException(ErrorCode.LicSyntaxError, "License file is corrupted.");
			}
			return licFile;
		}

		/// <summary>
		/// A license that is not yet activated passes. An activated non-OEM license must match this
		/// machine's fingerprint. In external mode a serial already in the set is not rejected
		/// here.
		/// </summary>
		private void CheckLicenseFileValidity( LicFile licFile)
		{
			if (!licFile.IsSignatureValid())
			{
				InternalLog.Log(TraceEventType.Error, "ImportLicense: Invalid signature.");
				throw new ErrorCodeException(ErrorCode.LicSignatureInvalid, "License signature is invalid or license file is corrupted.");
			}

			string serial = licFile.m_product.m_serialNum;
			if (string.IsNullOrEmpty( serial))
			{
				InternalLog.Log(TraceEventType.Error, "ImportLicense: Invalid serial in license file.");
				throw new ErrorCodeException(ErrorCode.LicMissingSert, "License Key in the license file is invalid.");
			}

			if (!m_bUseExternalLicenseFile && NLic.Instance.LicenseFileSet[ serial] != null)
			{
				InternalLog.Log( TraceEventType.Error, "ImportLicense: Serial is already in the license set." );
				throw new ErrorCodeException( ErrorCode.LicIsAlreadyInTheStore, "License is already in the store." );
			}

			string hwfp = GetHardwareFingerprint();
			if( licFile.IsActivated() && licFile.IsNonOEM() && !licFile.IsCorrectlyActivated( hwfp))
			{
				InternalLog.Log( TraceEventType.Error, "ImportLicense: The license file is not activated correctly." );
				throw new ErrorCodeException( ErrorCode.LicNotCorrectlyActivated, "The license file is not activated correctly." );
			}
		}

		/// <summary>
		/// The target path is the store path plus "&lt;serial&gt;.lcx"; serial ABC gives
		/// ...\ABC.lcx. An existing file is never overwritten, and the file's existence is checked
		/// again after SaveContent.
		/// </summary>
		private void SaveLicenseFileToTheStore( LicFile licFile)
		{
			string serial = licFile.m_product.m_serialNum;
			string filePath = GenerateLicenseFilePath( serial);

			// Check if the file already exists
			if( File.Exists( filePath))
			{
				InternalLog.Log(TraceEventType.Error, "ImportLicense: There is a file in the store with the same name.");
				throw new ErrorCodeException(ErrorCode.LicFileExists, string.Format("Couldn't save license file. There is a file already exists with the name '{0}'.", filePath));
			}

			// Save the license
			if( !licFile.SaveContent( filePath) || !File.Exists(filePath))
			{
				InternalLog.Log(TraceEventType.Error, "ImportLicense: License file could not be saved to the store.");
				throw new ErrorCodeException(ErrorCode.LicCouldntSaveFile, "License file couldn't be saved to the store. Probably access right is missing.");
			}
		}

		/// <summary>
		/// Points m_filePath at the same path the save step just wrote.
		/// </summary>
		private void AddLicenseFileToTheLicenseSet( LicFile licFile)
		{
			string serial = licFile.m_product.m_serialNum;
			licFile.m_filePath = GenerateLicenseFilePath( serial);
			try
			{
				// Any exception from AddLicense is replaced by LicCouldntAdding, but the file
				// written by the save step stays on disk.
				NLic.Instance.LicenseFileSet.AddLicense( serial, licFile);
			}
			catch( Exception ex)
			{
				InternalLog.Log(TraceEventType.Error, string.Format("ImportLicense: Exception was thrown.\n{0}", ex.Message));
				throw new ErrorCodeException(ErrorCode.LicCouldntAdding, "License couldn't be added to the store.");
			}
		}

		private string GenerateLicenseFilePath( string serial)
		{
			return Path.Combine( m_sStorePath, serial + ".lcx");
		}


		/// <summary>
		/// WebException and CommunicationException get codes and messages from WebErrorConverter.
		/// Any other exception becomes LicDownloadException. Returns the serial read from the
		/// imported file.
		/// </summary>
		public string DownloadLicense( string originalSerial)
		{
			try
			{
				string downloadedSerial = DownloadLicenseFromServer( originalSerial, GetLicenseHTTPAddress(originalSerial) );

				InternalLog.Log(TraceEventType.Information, "DownloadLicense: License '{0}' successfully downloaded.", downloadedSerial);

				return downloadedSerial;
			}
			catch (WebException e)
			{
				InternalLog.Log( TraceEventType.Error, "DownloadLicense: A webexception occurred while downloading the license '{0}'.\n{1}", originalSerial, e.Message );
				ErrorCode errorCode = WebErrorConverter.GetErrorCodeFromException( e );
				string publicMessage = WebErrorConverter.GetPublicErrorStringFromException( e );
				throw new ErrorCodeException(errorCode, string.Format( "{0} Couldn't download license '{1}'.", publicMessage, originalSerial ) );
			}
			catch (CommunicationException e)
			{
				InternalLog.Log( TraceEventType.Error, "DownloadLicense: A service model communication exception occured while downloading the license '{0}'.\n{1}", originalSerial, e.Message );
				ErrorCode errorCode = WebErrorConverter.GetErrorCodeFromException( e );
				string publicMessage = WebErrorConverter.GetPublicErrorStringFromException( e );
				throw new ErrorCodeException(errorCode, string.Format( "{0} Couldn't download license '{1}'.", publicMessage, originalSerial ) );
			}
			catch (Exception ex)
			{
				InternalLog.Log(TraceEventType.Error, "DownloadLicense: An exception occurred while downloading the license '{0}'.\n{1}", originalSerial, ex.Message);
				throw new ErrorCodeException(ErrorCode.LicDownloadException, string.Format("Unknown error. Couldn't download license '{0}'.", originalSerial ));
			}
		}

		/// <summary>
		/// The URL is a fixed base, a slash, the serial, then ".lcx".
		/// </summary>
		private static string GetLicenseHTTPAddress( string serialNum)
		{
			return string.Format( "{0}/{1}{2}", "http://licenses.vendor.example/sharescan", serialNum, ".lcx");
		}

		/// <summary>
		/// A response with no bytes ends in LicDownloadNotFound. Otherwise the body is decoded as
		/// UTF-8 and goes through the full ImportLicense path.
		/// </summary>
		private string DownloadLicenseFromServer( string originalSerial, string sUrl)
		{
			using (WebClient wc = new WebClient())
			{
				ProxyManager.SetProxy( wc, null);
				byte[] data = wc.DownloadData( sUrl );
				// Check the content of the file
				if (data.Count() > 0)
				{
					string fileContent = Encoding.UTF8.GetString(data);
					return ImportLicense( fileContent).GetSerial();
				}
			}
			
			InternalLog.Log(TraceEventType.Error, "DownloadLicense: Couldn't download license '{0}'.\n", originalSerial);
			throw new ErrorCodeException(ErrorCode.LicDownloadNotFound, string.Format("Couldn't download license '{0}'.", originalSerial ));
		}


		public void RemoveLicense( string serial)
		{
			LicFile licenseFile = GetLicenseFileForRemoving( serial);
			RemoveLicenseFile( serial, licenseFile);

			InternalLog.Log(TraceEventType.Information, string.Format("RemoveLicense: The license file '{0}' was successfully removed.", licenseFile.m_filePath));
		}

		/// <summary>
		/// The serial must be in the set and its file must exist on disk; otherwise both cases
		/// report LicInvalidSerial.
		/// </summary>
		private static LicFile GetLicenseFileForRemoving( string serial)
		{
			LicFile licFile = NLic.Instance.LicenseFileSet[ serial];
			if( licFile == null || !File.Exists( licFile.m_filePath))
			{
				InternalLog.Log(TraceEventType.Error, string.Format("RemoveLicense: Invalid serial: {0}.", serial ));
				throw new ErrorCodeException(ErrorCode.LicInvalidSerial, string.Format("Invalid serial '{0}'.", serial ));
			}
			return licFile;
		}

		private static void RemoveLicenseFile( string serial, LicFile licenseFile)
		{
			if( !NLic.Instance.LicenseFileSet.Remove( serial, true))
			{
				InternalLog.Log(TraceEventType.Error, string.Format("RemoveLicense: The license '{0}' could not be removed.", serial ));
				throw new ErrorCodeException(ErrorCode.LicCouldntRemove, string.Format("Couldn't remove license '{0}'.",serial));
			}

			// After the set removal, the file must be gone from disk, or LicCouldntDelete is
			// raised.
			if ( File.Exists(licenseFile.m_filePath) )
			{
				InternalLog.Log(TraceEventType.Error, string.Format("RemoveLicense: The license file '{0}' could not be removed.", licenseFile.m_filePath));
				throw new ErrorCodeException(ErrorCode.LicCouldntDelete, string.Format("Couldn't delete license file '{0}'.",licenseFile.m_filePath));
			}
		}


		/// <summary>
		/// The store is switched to a new temporary directory and the external flag is set before
		/// any import, so imported copies go to that directory and the duplicate-serial check is
		/// skipped. After import, at least one license must carry DontCall.
		/// </summary>
		public void SetLicenseFile( string sLicenseFile)
		{
			CheckLicenseFileForSettingIt( sLicenseFile );

			m_sStorePath = CreateTemporaryDirectoryAndLockerFile();
			// Set the flag that the Process End shouldn't save the struct
			m_bUseExternalLicenseFile = true;

			List<LicFile> licenseFiles = new List<LicFile>();

			try
			{
				// Checks the extension of the licence file and in case of a zip file the license read and added to the License Set
				// Just a simple license file...
				if ( (Path.GetExtension( sLicenseFile)).ToLower() == ".lcx" )
				{
					SetSingleLicensefile( sLicenseFile, licenseFiles);
				}
				else
				{
					// In case of ".lcxz": Unzip the file, put the licenses into the given directory and copy it to the local temp directory and add all valid files to the License Set
					SetZippedLicenseFile( sLicenseFile, licenseFiles);
				}
			}
			catch( ErrorCodeException)
			{
				// Codes from ImportLicense pass through unchanged; any other exception becomes
				// LicCouldntReadFile.
				throw;
			}
			catch( Exception )
			{
				InternalLog.Log(TraceEventType.Error, "Couldn't read license file '{0}'.", sLicenseFile);
				throw new ErrorCodeException(ErrorCode.LicCouldntReadFile, string.Format("License file '{0}' couldn't be read.", sLicenseFile));
			}

			if( !CheckForDontCall( licenseFiles))
			{
				InternalLog.Log(TraceEventType.Error, "DontCall not found for license file '{0}'.", sLicenseFile);
				throw new ErrorCodeException(ErrorCode.PtrInvalidLicense, string.Format("Invalid license '{0}'. This license can be used only with setting a product name and version.", sLicenseFile));
			}
		}

		private static void CheckLicenseFileForSettingIt( string sLicenseFile )
		{
			InternalLog.Log(TraceEventType.Information, "CheckLicenseFileForSettingIt");

			if (!File.Exists( sLicenseFile))
			{
				InternalLog.Log(TraceEventType.Error, "License file '{0}' not found.", sLicenseFile);
				throw new ErrorCodeException(ErrorCode.LicCouldntReadFile, string.Format("License file '{0}' couldn't be read.", sLicenseFile));
			}

			string sExt = Path.GetExtension( sLicenseFile).ToLower();
			if( sExt != ".lcx" && sExt != ".lcxz")
			{
				InternalLog.Log(TraceEventType.Error, "License file '{0}' has wrong extension.", sLicenseFile);
				throw new ErrorCodeException(ErrorCode.LicFileWrongExt, string.Format("License file name '{0}' has wrong extension.", sLicenseFile));
			}

			InternalLog.Log(TraceEventType.Information, "CheckLicenseFileForSettingIt: Checked.");
		}

		/// <summary>
		/// Returns true as soon as one license has the DontCall feature. An empty list gives false.
		/// </summary>
		private bool CheckForDontCall(List<LicFile> licenseFiles)
		{
			foreach (var licenseFile in licenseFiles)
			{
				if (licenseFile.m_product.m_features.Contains( "DontCall"))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The input is copied to a randomly named temp file and opened read-only as a
		/// System.IO.Packaging package, so it must be a valid OPC/zip package. Each part with a
		/// ".lcx" extension and a non-empty name is imported, and an import error propagates at
		/// once.
		/// </summary>
		private void SetZippedLicenseFile( string sLicenseFile, List<LicFile> licenseFiles)
		{
			string tempZipFilename = Path.Combine( Path.GetTempPath(), Path.GetRandomFileName());
			// File.Copy does not overwrite, so the random name avoids a clash with an existing
			// temp file.
			File.Copy( sLicenseFile, tempZipFilename);
			using( Package pkgZipFile = Package.Open( tempZipFilename, FileMode.Open, FileAccess.Read))
			{
				PackagePartCollection parts = pkgZipFile.GetParts();
				if ( parts.Count() > 0)
				{
					int nLcxFileCount = 0;
					List<string> readLicenses = new List<string>();
					foreach( PackagePart part in parts)
					{
						string sPath = part.Uri.OriginalString;
						string sExt = Path.GetExtension( sPath);
						string sFilename = Path.GetFileNameWithoutExtension( sPath);

						if ( (sExt.ToLower()).CompareTo( ".lcx") == 0 && sFilename != string.Empty )
						{
							nLcxFileCount++;
							// Closing the reader also closes the part stream.
							StreamReader reader = new StreamReader( part.GetStream());
							string sContents = reader.ReadToEnd();
							reader.Close();
							if( sContents.Length > 0)
							{
								LicFile licFile = ImportLicense( sContents);
								licenseFiles.Add( licFile);
								readLicenses.Add( licFile.GetSerial());
							}
						}
					}

					// A ".lcx" part with empty content is counted but not imported, so the counts
					// differ. Example: 3 such parts with one empty gives 2 read against 3 and
					// raises LicCouldntRead.
					if (readLicenses.Count != nLcxFileCount)
					{
						InternalLog.Log(TraceEventType.Error, "Couldn't read all licenses from license file '{0}'.", sLicenseFile);
						throw new ErrorCodeException(ErrorCode.LicCouldntRead, string.Format("Couldn't read all licenses from license file '{0}'.", sLicenseFile));
					}
				}
			}

			File.Delete( tempZipFilename);
		}

		private void SetSingleLicensefile( string sLicenseFile, List<LicFile> licenseFiles)
		{
			// File.ReadAllText detects the encoding from a byte order mark, defaulting to UTF-8.
			string fileContents = File.ReadAllText( sLicenseFile);
			LicFile licFile = ImportLicense(fileContents);
			licenseFiles.Add( licFile);
		}


		/// <summary>
		/// Loops until a locker file is opened and its paired directory is created; any failure
		/// retries with new random names. Returns the directory, which becomes the new store path.
		/// </summary>
		private string CreateTemporaryDirectoryAndLockerFile()
		{
			InternalLog.Log(TraceEventType.Verbose, "CreateTemporaryDirectoryAndLockerFile");

			// A second call releases the locker file and the store folder of the first.
			ReleaseTemporaryStore();

			lockerFile_ = null;
			lockerFilePath_ = null;
			temporaryDirectory_ = null;

			string localDir = GetPathOfLocalDirectory();
			InternalLog.Log( TraceEventType.Verbose, "CreateTemporaryDirectoryAndLockerFile: Local Directory = {0}", localDir);

			do
			{
				// Creates the local base folder on every pass, because an earlier pass may have
				// failed before it existed.
				Directory.CreateDirectory( localDir);
				FindPathsForLockerFileAndTemporaryDirectory( localDir);
				InternalLog.Log(TraceEventType.Verbose, "CreateTemporaryDirectoryAndLockerFile: Found Directory {0}", temporaryDirectory_);

				// If we are lucky ...
				try
				{
					// File.OpenWrite creates the file if missing; it throws when another process
					// holds it open, which leads to the next pass of the loop.
					lockerFile_ = File.OpenWrite( lockerFilePath_);
					InternalLog.Log(TraceEventType.Verbose, "CreateTemporaryDirectoryAndLockerFile: Used Locker File = {0}", lockerFile_);
					// create if possible
					CreateTemporaryDirectory();
				}
				catch
				{
					// otherwise just search for a new pair.
				}
			}
			while( lockerFile_ == null);

			InternalLog.Log(TraceEventType.Verbose, "CreateTemporaryDirectoryAndLockerFile: Succeeded ({0})", temporaryDirectory_);
			return temporaryDirectory_;
		}

		private static string GetPathOfLocalDirectory()
		{
			return Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData), @"Vendor\License Manager");
		}

		/// <summary>
		/// Directory creation is the second half of claiming a pair. On failure it releases and
		/// deletes the locker file and resets the fields, then rethrows so the caller's loop tries
		/// a new pair.
		/// </summary>
		private void CreateTemporaryDirectory()
		{
			InternalLog.Log(TraceEventType.Verbose, "CreateTemporaryDirectory: {0}", temporaryDirectory_);

			// Signal for concurrent attempt that we have a directory open
			try
			{
				Directory.CreateDirectory(temporaryDirectory_);
			}
			catch
			{
				// Concurrent attempt has it.
				InternalLog.Log( TraceEventType.Information, "CreateTemporaryDirectory: Failed");
				temporaryDirectory_=null;
				lockerFile_.Dispose();
				lockerFile_ = null;
				File.Delete( lockerFilePath_);
				throw;
			}
		}

		/// <summary>
		/// Picks a random name not yet present in the directory. The store directory is that path
		/// plus "Store"; random name "a1b2c3d4.e5f" gives "a1b2c3d4.e5fStore".
		/// </summary>
		private void FindPathsForLockerFileAndTemporaryDirectory(string directory)
		{
			do
			{
				lockerFilePath_ = Path.Combine( directory, Path.GetRandomFileName());
				temporaryDirectory_ = lockerFilePath_ + "Store";
				InternalLog.Log( TraceEventType.Verbose, "FindPathsForLockerFileAndTemporaryDirectory: Test Locker File {0}", lockerFilePath_);
			}
			while( File.Exists( lockerFilePath_) );
		}


		/// <summary>
		/// Returns the number of valid features, or 0 when none are found. It runs the blacklist
		/// check first when due, then fails with CorruptionException if the non-external license
		/// state is corrupted.
		/// </summary>
		public int SetProductAndVersion( string sProduct, string sVersion, string sKey)
		{
			int numOfValidFeatures = 0;

			if( TimeToCheckBlackList())
			{
				CheckAllLicensesInBlackList();
			}

			if (!m_bUseExternalLicenseFile && NLic.Instance.Corrupted)
			{
				throw new CorruptionException();
			}

			// Clear the feature list
			m_ValidFeatures.Clear();
			SelectedProduct = null;
			SelectedVersion = "";
			SecretKey = "";

			// Only the major number is used. "5.2.1" gives 5 and "5" gives 5. A leading dot (".5")
			// keeps the whole string, which fails to parse, as does "beta"; both give 0.
			int nSep = sVersion.IndexOf('.');
			string numericalVersionOfSelectedProduct = sVersion.ToLower();
			if( nSep > 0)
			{
				numericalVersionOfSelectedProduct = numericalVersionOfSelectedProduct.Substring(0, nSep);
			}

			Int32 floorOfVersion=0;
			Int32.TryParse(numericalVersionOfSelectedProduct, out floorOfVersion);

			foreach( var serialLicFilePair in NLic.Instance.LicenseFileSet.LicensesForProduct(sProduct, floorOfVersion))
			{
				LicFile licFile = serialLicFilePair.Value;
				if ( licFile.IsSignatureValid())
				{
					// OEM licenses (IsNonOEM false) are skipped when the key is an empty string.
					if ( !( sKey == "" && !licFile.IsNonOEM()))
					{
						bool bCorrectActivation = false;
						// Beta licenses count as correctly activated without any check. Activated
						// non-OEM licenses are checked against the hardware fingerprint, and OEM
						// licenses against the given key.
						if ( (licFile.IsActivated() || licFile.m_product.m_licenseType == "Beta") )
						{
							if ( licFile.m_product.m_licenseType == "Beta")
							{
								bCorrectActivation = true;
							}
							else if ( licFile.IsNonOEM() )
							{
								string sHWFP = GetHardwareFingerprint();
								bCorrectActivation = licFile.IsCorrectlyActivated( sHWFP );
							}
							else if (sKey.Length > 0)
							{
								bCorrectActivation = licFile.IsCorrectlyActivated( sKey);
							}

							if ( bCorrectActivation)
							{
								bool bValid = true;
								DateTime dtCurrentTime = DateTime.Today;
								DateTime dt1;
								bool b1 = DateTime.TryParse( licFile.m_licensevalidity, out dt1);

								DateTime dt2;
								bool b2 = DateTime.TryParse( licFile.m_product.m_expirationDate, out dt2);

								// The limit is the earlier of the two parsed dates, or the
								// expiration date alone if only that parses. If only the validity
								// date parses, dt1 already holds it.
								if( b1 && b2)
								{
									dt1 = ( dt1 <= dt2) ? dt1 : dt2;
								}
								else
								{
									if( b2)
									{
										dt1 = dt2;
									}
								}
								// The license is valid while today is strictly before the limit,
								// so on the limit day itself it is invalid. With neither date
								// parsable it has no limit.
								if( b1 || b2)
								{
									bValid = dtCurrentTime.CompareTo( dt1) < 0;
								}
								if ( bValid)
								{
									// The first license to supply a feature CRC wins. Later
									// licenses with the same feature are ignored, so m_serial
									// names that first supplier in LicensesForProduct order.
									foreach( var feature in licFile.m_product.m_features)
									{
										uint nCRC = LicenseHelper.GetCRC32Value( feature);
										if( !m_ValidFeatures.ContainsKey( nCRC))
										{
											FeatureInfo info = new FeatureInfo{ m_Name = feature, m_serial =licFile.m_product.m_serialNum };
											m_ValidFeatures.Add( nCRC, info);
										}
									}
								}
							}
						}
					}
				}
			}

			// Assigned even when no features were found. A non-null product then lets
			// ProductValidityOfflineWarning return values other than -1.
			SelectedProduct = sProduct;
			SelectedVersion = sVersion;
			SecretKey = sKey;

			if( !string.IsNullOrEmpty( SelectedProduct) && m_ValidFeatures.Count > 0)
			{
				// The OEM key is never logged: "***" when present, "" otherwise.
				string maskedKey = string.IsNullOrEmpty( SecretKey) ? "" : "***";
				StringBuilder validFeatures = new StringBuilder(512);
				validFeatures.AppendLine( string.Format("There are {0} valid features found for product '{1}' of version '{2}'. (OEM Code: '{3}')", m_ValidFeatures.Count, SelectedProduct, SelectedVersion, maskedKey) );
				foreach (var item in m_ValidFeatures)
				{
					validFeatures.Append("[");
					validFeatures.Append(item.Value.m_Name);
					validFeatures.Append(",");
					validFeatures.Append(item.Key);
					validFeatures.Append(",");
					validFeatures.Append(item.Value.m_serial);
					validFeatures.Append("]");
				}
				InternalLog.Log(TraceEventType.Error, validFeatures.ToString());
				InternalLog.Log(TraceEventType.Information, "There are {0} valid features found for product '{1}' of version '{2}'. (OEM Code: '{3}')", m_ValidFeatures.Count, SelectedProduct, SelectedVersion, maskedKey );
				numOfValidFeatures = m_ValidFeatures.Count;
			}
			else
			{
				InternalLog.Log( TraceEventType.Error, "SP command failed. No license found for product {0}, ver {1}", sProduct, sVersion );
			}
			return numOfValidFeatures;
		}


		/// <summary>
		/// Returns -1 when no product is selected. Returns 31 (no warning) when DontCall is valid
		/// or offline days are 30 or fewer. Returns 60 minus the offline days for 31 to 60 days, so
		/// 45 gives 15 and 60 gives 0, and returns 1 beyond 60 days.
		/// </summary>
		public int ProductValidityOfflineWarning()
		{
			int nRet = -1;
			if( SelectedProduct != null)
			{
				// The check is by CRC32, matching how SetProductAndVersion keys m_ValidFeatures.
				uint uiDontCallCRC = LicenseHelper.GetCRC32Value( "DontCall");
				if( !m_ValidFeatures.ContainsKey( uiDontCallCRC))
				{
					if( NLic.Instance.OfflineDays > OFFLINEDAYS)
					{
						if( NLic.Instance.OfflineDays <= (OFFLINEDAYS * 2))
						{
							nRet = (OFFLINEDAYS * 2) - NLic.Instance.OfflineDays;
						}
						else
						{
							nRet = 1;
						}
					}
					else
					{
						// more than OFFLINEDAYS
						nRet = OFFLINEDAYS + 1;
					}
				}
				else
				{
					// more than OFFLINEDAYS
					nRet = OFFLINEDAYS + 1;
				}
			}
			return nRet;
		}


		/// <summary>
		/// The argument is a CRC32 feature key. An unknown key gives "invalid". A value of 30 or
		/// less gives "valid-W&lt;n&gt;", so 45 offline days give "valid-W15" and 60 give
		/// "valid-W0". The value 31 gives "valid".
		/// </summary>
		public string GetFeatureValidity( uint feature)
		{
			string strRet;
			if( !(( m_ValidFeatures.Count > 0) && m_ValidFeatures.ContainsKey( feature)) )
			{
				strRet = "invalid";
			}
			else
			{
				int nOfflineDaysLeft = ProductValidityOfflineWarning();
				if( nOfflineDaysLeft < 0)
				{
					strRet = "invalid";
				}
				else if( nOfflineDaysLeft <= OFFLINEDAYS)
				{
					strRet = string.Format("valid-W{0}", nOfflineDaysLeft);
				}
				else
				{
					strRet = "valid";
				}
			}
			return strRet;
		}


		public string IncreaseProcessedPages( long nNumOfProcessedPages)
		{
			string strRet = "OK";

			// Check for server license
			bool bIsServer = false;
			foreach( var item in m_ValidFeatures)
			{
				if(item.Value.m_Name.ToLower().CompareTo("ServerLicense") == 0)
				{
					bIsServer = true;
					break;
				}
				if( item.Value.m_Name.ToLower().CompareTo("DesktopLicense") == 0)
				{
					break;
				}
			}

			return strRet;
		}


		private long GetNumOfProcessedPages( bool bServer)
		{
			return 0;
		}
	};
}
