/*
 * Implements a text command protocol for a license service. Callers pass message chunks to
 * HandleCommand, which buffers them until a chunk carries the <EOF> marker; ProcessCommand then
 * takes the first buffered command, applies the restricted-mode and license-set gates, and
 * dispatches on its two-letter prefix to a handler method. Handlers that take an argument read it
 * through GetParameters and return either a reply ending in the marker or an ErrorCode string,
 * usually after writing the reason to the public log. Handlers that change or read the license
 * store, plus the connection test, hold the Mutex passed to the constructor and release it in a
 * finally block. The m_bLicenseFileSet flag is set by SP, GS or SL, and it decides which commands
 * later calls accept.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Security.AccessControl;
using ZenriLio;
using Microsoft.Win32;

namespace CommandHandler_1_1
{
    /// <summary>
    /// One instance keeps its own command queue and license-set flag, so the gates in
    /// ProcessCommand depend on earlier commands sent to the same instance.
    /// </summary>
    public class Handler_1_1 : CommandHandler.IHandler
    {
        /// <summary>
        /// Marker that ends each incoming command and is appended to each successful reply;
        /// EnvelopeLength must stay equal to its length (5), because ProcessCommand uses that
        /// number to drop the marker from the queue.
        /// </summary>
        private const string Envelope = "<EOF>";
        private const int EnvelopeLength = 5;

        #region Member variables

        /// <summary>
        /// Collects raw input across HandleCommand calls; ProcessCommand removes exactly one
        /// command and its marker from the front, so any text after the first marker stays queued.
        /// </summary>
        private StringBuilder m_CommandQueue;
        /// <summary>
        /// The command being dispatched, without its marker; handlers take no arguments and read
        /// their parameters from here, so it must be set before the switch runs.
        /// </summary>
        private String m_CommandToProcess;
        private LicenseFileHandler m_LicenseFileHandler;
        /// <summary>
        /// When true, the store-changing commands DL, RL, AL, DA and IL are refused with
        /// err_access_denied; the same flag also selects the public log path.
        /// </summary>
        private bool m_bRestrictedMode;
        /// <summary>
        /// Set to true after a successful SP, GS or SL and never reset in this class; it opens the
        /// OEM gate and causes any later SL to be rejected.
        /// </summary>
        private bool m_bLicenseFileSet;
        /// <summary>
        /// Shared mutex held around store operations; every WaitOne in this class is paired with a
        /// ReleaseMutex in a finally block.
        /// </summary>
        private Mutex m_storeLock;
        /// <summary>
        /// When true, every command other than SL is refused until m_bLicenseFileSet is true, so in
        /// this mode SL has to be the first command that succeeds.
        /// </summary>
        private bool m_bLMSLauncedAsOEM;
        private PublicLog m_publicLog;

        #endregion Member variables

        /// <summary>
        /// Stores the mode flags and the shared mutex; the public log is built with the same mutex
        /// and a path picked by the restricted flag, and the license file handler writes its
        /// messages to that log.
        /// </summary>
        public Handler_1_1( Mutex storeLock, bool bRestricted, bool bOEM )
        {
            m_storeLock = storeLock;
            m_bRestrictedMode = bRestricted;
            m_bLMSLauncedAsOEM = bOEM;
            m_bLicenseFileSet = false;
            
            m_CommandQueue = new StringBuilder();
            m_CommandToProcess = "";


            m_publicLog = new PublicLog( PublicLog.GetFullPath( bRestricted ), storeLock );   
            m_LicenseFileHandler = new LicenseFileHandler( m_publicLog );

        }   // constructor



        /// <summary>
        /// The finalizer only clears the two string fields; it does not touch the mutex or the log.
        /// </summary>
        ~Handler_1_1()
        {
            m_CommandQueue = null;
            m_CommandToProcess = null;
        }   // destructor


        /// <summary>
        /// Get the version of the handler
        /// </summary>
        /// <param name="VerMajor">Major part of the version number</param>
        /// <param name="VerMinor">Minor part of the version number</param>
        public void GetVersion( out int VerMajor, out int VerMinor )
        {
            // GV reports this version, and ReturnVersionString formats it as "1.1" followed by the
            // marker.
            VerMajor = 1;
            VerMinor = 1;
        }   // GetVersion



        /// <summary>
        /// Handle command, Verify it's correctness and perform the request.
        /// </summary>
        /// <param name="data">Command message</param>
        /// <returns></returns>
        public string HandleCommand( string data )
        {
            // Input is appended before the marker check, so a chunk without the marker stays
            // buffered and becomes the front of the next command.
            m_CommandQueue.Append( data );

            string sResult;

            // Only the new chunk is searched, not the whole queue, and each call dispatches at
            // most one command even if the chunk holds several.
            if ( data.IndexOf( Envelope ) >= 0 )
            {
                sResult = ProcessCommand();
            }
            else
            {
                // Every chunk that lacks the marker is answered with err_connection_corrupted,
                // including each partial chunk of a longer command.
                InternalLog.Log( System.Diagnostics.TraceEventType.Error, "<EOF> is missing from the end of the command." );
                sResult = ErrorCode.err_connection_corrupted.ToErrorString();
                m_publicLog.Log( ErrorCode.err_connection_corrupted, "Communication between the program and the license manager service is corrupted." );
            }

            return sResult;
        }   // HandleCommand




        /// <summary>
        /// Handle command, Verify it's correctness and perform the request.
        /// </summary>
        /// <returns>Command result</returns>
        private string ProcessCommand()
        {
            string sResult = "";

            // Take the command up to the <EOF> marker.
            String sInternalMessage = m_CommandQueue.ToString();
            // Example: the queue "GF 1A<EOF>GV<EOF>" gives the command "GF 1A"; the later Remove
            // of 5 + 5 characters leaves "GV<EOF>" queued.
            m_CommandToProcess = sInternalMessage.Substring( 0, sInternalMessage.IndexOf( Envelope ) );
            InternalLog.Log( System.Diagnostics.TraceEventType.Information, "--> ProcessCommand: " + m_CommandToProcess );

            string sCmd;

            if ( m_bRestrictedMode )
            {
                sCmd = m_CommandToProcess.Substring( 0, 2 );

                if ( sCmd == "DL" || sCmd == "RL" || sCmd == "AL" || sCmd == "DA" || sCmd == "IL" )
                {
                    // Each early return has to remove the command and its marker itself, because
                    // it leaves before the try/finally below; without this, the same text would be
                    // dispatched again on the next call.
                    m_CommandQueue.Remove( 0, m_CommandToProcess.Length + EnvelopeLength );
                    m_publicLog.Log( ErrorCode.err_access_denied, "License manager service is not running in elevated mode or from an administrator user account." );
                    return ErrorCode.err_access_denied.ToErrorString();
                }
            }

            // OEM gate: until a license is set, only SL gets through, so in this mode SP and GS
            // cannot be the command that sets the flag.
            if ( m_bLMSLauncedAsOEM && ! m_bLicenseFileSet && m_CommandToProcess.Substring( 0, 2 ).CompareTo( "SL" ) != 0 )
            {
                m_CommandQueue.Remove( 0, m_CommandToProcess.Length + EnvelopeLength );
                m_publicLog.Log( ErrorCode.err_license_not_set, "The program called the license manager application before setting the license." );
                return ErrorCode.err_license_not_set.ToErrorString();
            }

            // A repeated SL is refused here before dispatch; SetLicenseFile makes the same check
            // again.
            if ( m_bLicenseFileSet && m_CommandToProcess.Substring( 0, 2 ).CompareTo( "SL" ) == 0 )
            {
                m_CommandQueue.Remove( 0, m_CommandToProcess.Length + EnvelopeLength );
                m_publicLog.Log( ErrorCode.err_license_is_set, "The program called the license manager service before setting the license." );
                return ErrorCode.err_license_is_set.ToErrorString();
            }

            // The code is read again because the restricted branch sets sCmd only when that mode
            // is on.
            sCmd = m_CommandToProcess.Substring( 0, 2 );

            // The finally consumes the command even when a handler throws, so an exception from a
            // handler with no catch, such as GI, still leaves the queue aligned on the next
            // command.
            try
            {
                switch ( sCmd )
                {
                    case "GV":
                        sResult = ReturnVersionString();
                        break;
                    case "SP":
                        sResult = SetProductAndVersion();
                        break;
                    case "GF":
                        sResult = GetFeatureValidity();
                        break;
                    case "PR":
                        sResult = IncreaseProcessedPages();
                        break;
                    case "DL":
                        sResult = DownloadLicenseFile();
                        break;
                    case "RL":
                        sResult = RemoveLicenseFile();
                        break;
                    case "AL":
                        sResult = ActivateLicenseFile();
                        break;
                    case "DA":
                        sResult = DeactivateLicenseFile();
                        break;
                    case "IL":
                        sResult = ImportLicenseFile();
                        break;
                    case "GS":
                        sResult = GetSerials();
                        break;
                    case "GC":
                        sResult = GetCustomerInfo();
                        break;
                    case "GT":
                        sResult = GetFeatures();
                        break;
                    case "GI":
                        sResult = GetLicenseInfo();
                        break;
                    case "GH":
                        sResult = GetHardwarefingerprint();
                        break;
                    case "SL":
                        sResult = SetLicenseFile();
                        break;
                    case "GL":
                        sResult = GetPublicLog();
                        break;
                    case "CL":
                        sResult = ClearPublicLog();
                        break;
                    case "CP":
                        sResult = ChangeProxyInfo();
                        break;
                    case "GP":
                        sResult = GetProxyInfo();
                        break;
                    case "TC":
                        sResult = TestConnection();
                        break;
                    case "EK":
                        sResult = EncryptKey();
                        break;
                    // Unknown codes are answered with err_protocol, and the finally still removes
                    // the command.
                    default:
                        sResult = ErrorCode.err_protocol.ToErrorString();
                        m_publicLog.Log( ErrorCode.err_protocol, "Invalid message sent by program to license manager service." );
                        break;
                }   // switch
            }
            finally
            {
                m_CommandQueue.Remove( 0, m_CommandToProcess.Length + EnvelopeLength );
            }

            InternalLog.Log( System.Diagnostics.TraceEventType.Information, "ProcessCommand --> {0}", sResult );

            return sResult;
        }   // ProcessCommand

        /// <summary>
        /// Passes the trimmed parameter to the static LicenseFileHandler.EncryptOEMKey and takes no
        /// lock; any exception becomes err_invalid_key.
        /// </summary>
        private string EncryptKey()
        {
            try
            {
                string parameter = GetParameters( m_CommandToProcess ).Trim();

                return LicenseFileHandler.EncryptOEMKey( parameter ) + Envelope;
            }
            catch
            {
                m_publicLog.Log( ErrorCode.err_invalid_key, "Invalid key has been used." );
                return ErrorCode.err_invalid_key.ToErrorString();
            }
        }   // EncryptKey

        private string TestConnection()
        {
            // Holds the mutex for the whole test. A blank or malformed parameter gives a null
            // ProxyInformation, which is passed on as null. The reply is "Ok" when the test
            // passes, err_failed when it returns false, the exception's own code for an
            // ErrorCodeException, and err_failed for any other exception, such as a non-numeric
            // port.
            m_storeLock.WaitOne();
            try
            {
                string parameter = GetParameters( m_CommandToProcess ).Trim();
                ProxyInformation pInfo = ConvertParameterToProxyInformation( parameter );
                if ( m_LicenseFileHandler.TestConnection( pInfo ) )
                    return "Ok" + Envelope;
                else
                    return ErrorCode.err_failed.ToErrorString();
            }
            catch ( ErrorCodeException ece )
            {
                m_publicLog.Log( ece.Code, "Test connection: " + ece.Details );
                return ece.Code.ToErrorString();
            }
            catch
            {
                m_publicLog.Log( ErrorCode.err_failed, "Test connection: " + "Unknown error." );
                return ErrorCode.err_failed.ToErrorString();
            }
            finally
            {
                m_storeLock.ReleaseMutex();
            }

        }   // TestConnection

        /// <summary>
        /// Writes the parsed settings to ProxyRegistryStorage.Storage without taking the mutex. A
        /// null parse result and any exception both answer err_authentication_answer, but only the
        /// exception path writes to the public log.
        /// </summary>
        private string ChangeProxyInfo()
        {
            
            try
            {
                string parameter = GetParameters( m_CommandToProcess ).Trim();
                ProxyInformation pInfo = ConvertParameterToProxyInformation( parameter );

                if ( pInfo == null )
                {
                    // A blank or malformed parameter stores nothing.
                    return ErrorCode.err_authentication_answer.ToErrorString();
                }

                ProxyRegistryStorage.Storage = pInfo;

                return "OK" + Envelope;
            }
            catch
            {
                m_publicLog.Log( ErrorCode.err_authentication_answer, "Couldn't save proxy settings to the registry. Probably the licensing service has no administrator rights." );
                return ErrorCode.err_authentication_answer.ToErrorString();
            }

        }   // ChangeProxyInfo


        /// <summary>
        /// Parses colon-separated fields in this order: proxy flag, Base64 address, port,
        /// authentication flag, Base64 user name, Base64 password. Seven parts are required, which
        /// matches the format GetProxyInfo writes, where the seventh part is the marker. Example:
        /// "True:QQA=:8080:False:::" splits into seven parts and gives proxy on, address "A", port
        /// 8080, no authentication, and an empty user name and password.
        /// </summary>
        private static ProxyInformation ConvertParameterToProxyInformation( string parameter )
        {
            if ( parameter == null || parameter.Trim().CompareTo( "" ) == 0 )
                return null;

            ProxyInformation pInfo = new ProxyInformation();
            string[] parameters = parameter.Split( new char[] { ':' } );
            if ( parameters.Length < 7 )
            {
                return null;
            }

            // Any value other than "false", in any case, counts as true, including an empty field.
            pInfo.UseProxy = parameters[ 0 ].ToLower() != "false";
            pInfo.Address = FromASCII( parameters[ 1 ] );
            // Int32.Parse throws on a non-number; the callers turn that exception into an error
            // reply.
            pInfo.Port = Int32.Parse( parameters[ 2 ] );

            // A port above 65535 makes the whole parse return null.
            if ( pInfo.Port > 65535 )
            {
                return null;
            }

            pInfo.UseAuthentication = parameters[ 3 ].ToLower() != "false";
            pInfo.UserName = FromASCII( parameters[ 4 ] );
            pInfo.Password = FromASCII( parameters[ 5 ] );

            return pInfo;
        }   // ConvertParameterToProxyInformation


        /// <summary>
        /// Writes the same colon format that the parser reads, with the marker as the seventh
        /// field; any failure while reading or formatting, including a null ProxyInformation,
        /// answers err_proxy_read.
        /// </summary>
        private string GetProxyInfo()
        {
            try
            {
                ProxyInformation pInfo = ProxyRegistryStorage.Storage;
                return String.Format( "{0}:{1}:{2}:{3}:{4}:{5}:{6}", pInfo.UseProxy.ToString(), ToASCII( pInfo.Address ), pInfo.Port.ToString(), pInfo.UseAuthentication.ToString(), ToASCII( pInfo.UserName ), ToASCII( pInfo.Password ), Envelope );
            }
            catch
            {
                m_publicLog.Log( ErrorCode.err_proxy_read, "Couldn't read proxy settings from the registry. Try to set them again." );
                return ErrorCode.err_proxy_read.ToErrorString();
            }
        }   // GetProxyInfo

        /// <summary>
        /// Encodes the text as UTF-16 bytes and then as Base64, so the result never contains ':'
        /// and fits the colon format; null becomes an empty string. Example: "A" becomes "QQA=".
        /// </summary>
        private static string ToASCII( string unicodeText )
        {
            return Convert.ToBase64String( Encoding.Unicode.GetBytes( unicodeText == null ? "" : unicodeText ) );
        }   // ToASCII

        private static string FromASCII( string asciiText )
        {
            // Reverses ToASCII; input that is not valid Base64 makes Convert.FromBase64String
            // throw a FormatException.
            return Encoding.Unicode.GetString( Convert.FromBase64String( asciiText == null ? "" : asciiText ) );
        }   // FromASCII

        /// <summary>
        /// Clears the public log and always answers OK.
        /// </summary>
        private string ClearPublicLog()
        {
            m_publicLog.Clear();
            return "OK" + Envelope;
        }   // ClearPublicLog

        private string GetPublicLog()
        {
            // With the parameter "check" in any case, the reply is only EXIST or OK, depending on
            // whether the trimmed log contains any text.
            string command = GetParameters( m_CommandToProcess ).Trim().ToLower();
            string log = m_publicLog.ReadLog();
            log = log.Trim();
            if ( command == "check" )
            {
                if ( log.Length > 0 )
                    return "EXIST" + Envelope;
                else
                    return "OK" + Envelope;
            }

            // Backslashes are escaped first so that the "\B" made for '<' is not escaped again,
            // and the reply cannot contain a '<' that looks like a marker. Example: "a<b\c"
            // becomes "a\Bb\Sc".
            log = log.Replace( "\\", "\\S" );
            log = log.Replace( "<", "\\B" );
            return log + Envelope;
        }   // GetPublicLog



        /// <summary>
        /// Return the version of the communication protocol.
        /// </summary>
        /// <returns>Command result</returns>
        private string ReturnVersionString()
        {
                int nVerMajor, nVerMinor;
                // Built from GetVersion, so the text always matches the numbers that GetVersion
                // reports.
                GetVersion( out nVerMajor, out nVerMinor );
                return String.Format( "{0}.{1}{2}", nVerMajor, nVerMinor, Envelope );
        }   // ReturnVersionString

		/// <summary>
		/// Reads the AcceptRemote value from a LocalMachine subkey and returns true only when it is
		/// above zero. A missing key or value, or any exception such as a non-integer value failing
		/// the cast, gives false.
		/// </summary>
		public bool CanAcceptRemoteClients(string productDescription = null)
		{
			int authRemote = 0;
			try
			{
				RegistryKey localMachine = Registry.LocalMachine;
				RegistryKey zenriLio = localMachine.OpenSubKey("SOFTWARE\\Normenex\\Licensing");
				if (zenriLio != null)
				{
					authRemote = (int)zenriLio.GetValue("AcceptRemote", 0);
					zenriLio.Close();
				}
				localMachine.Close();
			}
			catch (Exception)
			{
				return false;
			}
			return authRemote > 0;
		}

        /// <summary>
        /// Set the name of the product and version of the protocol.
        /// </summary>
        /// <returns>Command result, followed by an offline validity warning
        /// separated with '-' when it is due.</returns>
        private string SetProductAndVersion()
        {
            string sParameters = GetParameters( m_CommandToProcess );

            string sProductName = "";
            string sProductVersion = "";
            string sSessionID = "";

            // Expects "P=<name> V=<version>", optionally followed by " K=<session>", with one
            // separator character before V= and K=. Example: "P=abc V=1.0 K=xyz" has V at 6 and K
            // at 12, which gives the name Substring(2, 3) = "abc", the version Substring(8, 3) =
            // "1.0" and the session "xyz".
            if ( sParameters.Length > 6 )
            {
                int nPos1 = sParameters.IndexOf( "P=" );
                int nPos2 = sParameters.IndexOf( "V=" );
                int nPos3 = sParameters.IndexOf( "K=" );
                if ( nPos1 == 0 && nPos2 > 3 )
                {
                    sProductName = sParameters.Substring( nPos1 + 2, nPos2 - 3 );
                    // When K= is absent or too close to V=, everything after V= becomes the
                    // version and the session stays empty.
                    if ( nPos3 > nPos2 + 3 )
                    {
                        sProductVersion = sParameters.Substring( nPos2 + 2, nPos3 - nPos2 - 3 );
                        sSessionID = sParameters.Substring( nPos3 + 2 );
                    }
                    else
                    {
                        sProductVersion = sParameters.Substring( nPos2 + 2 );
                    }
                }
            }


            // A parameter that does not fit the pattern leaves the name or the version empty and
            // is rejected before the mutex is taken.
            if ( sProductName.Length == 0 || sProductVersion.Length == 0 )
            {
                m_publicLog.Log( ErrorCode.err_version_incompatible, "Invalid product '" + sProductName + "' or version '" + sProductVersion + "'." );
                return ErrorCode.err_version_incompatible.ToErrorString();
            }


            try
            {
                int nResult = 0;
                int nWarning = -1;
                // Both store calls run under a single hold of the mutex.
                m_storeLock.WaitOne();
                try
                {
                    nResult = m_LicenseFileHandler.SetProductAndVersion( sProductName, sProductVersion, sSessionID );
                    nWarning = m_LicenseFileHandler.ProductValidityOfflineWarning();
                }
                finally
                {
                    m_storeLock.ReleaseMutex();
                }

                // A negative warning value means validation failed; the license-set flag is left
                // unchanged.
                if ( nWarning < 0 )
                {
                    m_publicLog.Log( ErrorCode.err_failed_nolic, "License validation hase been failed for product '" + sProductName + "' version '" + sProductVersion + "'." );
                    return ErrorCode.err_failed_nolic.ToErrorString();
                }

                string sReturnText;
                // Values from 0 to 30 are added as a warning: result 2 with warning 7 gives
                // "2-W7<EOF>", while a warning of 31 or more gives just "2<EOF>".
                if ( nWarning <= 30 )
                    sReturnText = String.Format( "{0}-W{1}{2}", nResult, nWarning, Envelope );
                else
                    sReturnText = nResult.ToString() + Envelope;

                // Only a successful product check sets the flag here; this opens the OEM gate and
                // makes any later SL be refused.
                m_bLicenseFileSet = true;

                return sReturnText;
            }
            catch ( CorruptionException )
            {
                m_publicLog.Log( ErrorCode.err_service_corrupted, "License manager service is corrupted. Please reinstall application." );
                return ErrorCode.err_service_corrupted.ToErrorString();
            }
        }   // SetProductAndVersion



        /// <summary>
        /// Get the validity of the feature given by its hexadecimal code.
        /// </summary>
        /// <returns>Command result</returns>
        private string GetFeatureValidity()
        {
            string sResult = "invalid" + Envelope;
            uint nFeatureCode;
            if ( ! uint.TryParse( GetParameters( m_CommandToProcess ), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out nFeatureCode ) )
            {
                return sResult;
            }

            sResult = m_LicenseFileHandler.GetFeatureValidity( nFeatureCode );

            sResult = sResult + Envelope;

            return sResult;
        }   // GetFeatureValidity



        /// <summary>
        /// Processed pages are counted and added to the non-volatile storage.
        /// </summary>
        /// <returns>Command result</returns>
        private string IncreaseProcessedPages()
        {
            string sResult;

            string sParameters = GetParameters( m_CommandToProcess );
            long nPages = 0;
            try
            {
                nPages = long.Parse( sParameters );
            }
            catch
            {
                m_publicLog.Log( ErrorCode.err_unknown, "Unknown error." );
                return ErrorCode.err_unknown.ToErrorString();
            }

            if ( nPages > 0 )
            {
                sResult = m_LicenseFileHandler.IncreaseProcessedPages( nPages );
                sResult = sResult + Envelope;
            }
            else
            {
                sResult = "OK" + Envelope;
            }

            return sResult;
        }   // IncreaseProcessedPages



        /// <summary>
        /// Download license file from the server.
        /// </summary>
        /// <returns>License key</returns>
        private string DownloadLicenseFile()
        {
            m_storeLock.WaitOne();
            try
            {
                string sParameter = GetParameters( m_CommandToProcess );
                try
                {
                    return m_LicenseFileHandler.DownloadLicense( sParameter ) + Envelope;
                }
                catch ( ErrorCodeException ece )
                {
                    m_publicLog.Log( ece.Code, "Download License: " + ece.Details );
                    return ece.Code.ToErrorString();
                }
                catch
                {
                    m_publicLog.Log( ErrorCode.err_server_comm, "Download License: " + "Unknown error. Couldn't download license '" + sParameter + "'." );
                    return ErrorCode.err_server_comm.ToErrorString();
                }
            }
            finally
            {
                m_storeLock.ReleaseMutex();
            }
        }   // DownloadLicenseFile



        /// <summary>
        /// Remove license file from the OEM license store.
        /// </summary>
        /// <returns>Result of the operation</returns>
        private string RemoveLicenseFile()
        {
            m_storeLock.WaitOne();
            try
            {
                string sParameter = GetParameters( m_CommandToProcess );
                try
                {
                    m_LicenseFileHandler.RemoveLicense( sParameter );
                    return "OK" + Envelope;
                }
                catch ( ErrorCodeException ece )
                {
                    m_publicLog.Log( ece.Code, "Remove License: " + ece.Details );
                    return ece.Code.ToErrorString();
                }
                catch
                {
                    m_publicLog.Log( ErrorCode.err_remove_license, "Remove License: " + "Unknown error. Couldn't remove license '" + sParameter + "'." );
                    return ErrorCode.err_remove_license.ToErrorString();
                }
            }
            finally
            {
                m_storeLock.ReleaseMutex();
            }
        }   // RemoveLicenseFile



        /// <summary>
        /// Activate license file in the OEM license store.
        /// </summary>
        /// <returns>Result of the operation</returns>
        private string ActivateLicenseFile()
        {
            m_storeLock.WaitOne();
            try
            {
                string sParameter = GetParameters( m_CommandToProcess ).Trim();
                // RemoveEmptyEntries treats a run of spaces as one separator; zero words, or three
                // or more, answer err_activate_license.
                string[] sParameters = sParameter.Split( new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries );
                if ( sParameters.Length != 2 && sParameters.Length != 1 )
                {
                    m_publicLog.Log( ErrorCode.err_activate_license, "Activate License: " + "Unknown error. Couldn't activate license '" + "unknown" + "'." );
                    return ErrorCode.err_activate_license.ToErrorString();
                }
                string serial = sParameters[0];
                string hardwareFingerprint = sParameters.Length == 1 ? LicenseFileHandler.GetHardwareFingerprint() : sParameters[1];

                try
                {
                    m_LicenseFileHandler.ActivateLicense( serial, hardwareFingerprint );
                    return "Ok" + Envelope;
                }
                catch ( ErrorCodeException ece )
                {
                    m_publicLog.Log( ece.Code, "Activate License: " + ece.Details );
                    return ece.Code.ToErrorString();
                }
                catch
                {
                    m_publicLog.Log( ErrorCode.err_activate_license, "Activate License: " + "Unknown error. Couldn't activate license '" + serial + "'." );
                    return ErrorCode.err_activate_license.ToErrorString();
                }
            }
            finally
            {
                m_storeLock.ReleaseMutex();
            }
        }   // ActivateLicenseFile



        /// <summary>
        /// Deactivate license file
        /// </summary>
        /// <returns>Result of the operation</returns>
        private string DeactivateLicenseFile()
        {
            m_storeLock.WaitOne();
            try
            {
                string sParameter = GetParameters( m_CommandToProcess );

                try
                {
                    m_LicenseFileHandler.DeactivateLicense( sParameter );
                    return "Ok" + Envelope;
                }
                catch ( ErrorCodeException ece )
                {
                    m_publicLog.Log( ece.Code, "Deativate License: " + ece.Details );
                    return ece.Code.ToErrorString();
                }
                catch
                {
                    m_publicLog.Log( ErrorCode.err_deactivate_license, "Deativate License: " + "Unknown error. Couldn't deactivate license '" + sParameter + "'." );
                    return ErrorCode.err_deactivate_license.ToErrorString();
                }
            }
            finally
            {
                m_storeLock.ReleaseMutex();
            }
        }   // DeactivateLicenseFile



        /// <summary>
        /// Import license file in the OEM license store.
        /// </summary>
        /// <returns>Result of the operation</returns>
        private string ImportLicenseFile()
        {
            m_storeLock.WaitOne();
            try
            {
                string sParameter = GetParameters( m_CommandToProcess );

                try
                {
                    return m_LicenseFileHandler.ImportLicense( sParameter ).GetSerial() + Envelope;
                }
                catch (ErrorCodeException ece)
                {
                    m_publicLog.Log( ece.Code, "Import License: " + ece.Details );
                    return ece.Code.ToErrorString();
                }
                catch
                {
                    m_publicLog.Log( ErrorCode.err_import_license, "Import License: " + "Unknown error." );
                    return ErrorCode.err_import_license.ToErrorString();
                }
            }
            finally
            {
                m_storeLock.ReleaseMutex();
            }
        }   // ImportLicenseFile



        /// <summary>
        /// Get the serial numbers which are stored by the licensing service.
        /// </summary>
        /// <returns>License serials. Serial numbers are separated with '-'.</returns>
        private string GetSerials()
        {
            m_storeLock.WaitOne();  // IMPORTANT : This function initializes and does not use anything in parameters !!!
            try
            {
                string sResult = m_LicenseFileHandler.GetSerials() + Envelope;
                m_bLicenseFileSet = true;
                return sResult;
            }
            finally
            {
                m_storeLock.ReleaseMutex();
            }
        }   // GetSerials



        /// <summary>
        /// Get the information of the license given in the parameter.
        /// </summary>
        /// <returns>License information</returns>
        private string GetLicenseInfo()
        {
            string sParameter = GetParameters( m_CommandToProcess );

            return m_LicenseFileHandler.GetLicenseInfo( sParameter ) + Envelope;
        }   // GetLicenseInfo



        /// <summary>
        /// Get the customer information of the license given in the parameter.
        /// </summary>
        /// <returns>Customer information</returns>
        private string GetCustomerInfo()
        {
            string sParameter = GetParameters( m_CommandToProcess );

            return m_LicenseFileHandler.GetCustomerInfo( sParameter ) + Envelope;
        }   // GetCustomerInfo



        /// <summary>
        /// Get the features of the license given in the parameter.
        /// </summary>
        /// <returns>Features, or an empty result when no parameter is given.</returns>
        private string GetFeatures()
        {
            string sParameter = GetParameters( m_CommandToProcess );

            if ( sParameter.Length > 0 )
            {
                return m_LicenseFileHandler.GetFeatures( sParameter ) + Envelope;
            }
            else
            {
                return Envelope;
            }
        }   // GetFeatures



        /// <summary>
        /// Get the hardware fingerprint of this computer.
        /// </summary>
        /// <returns>Hardware fingerprint</returns>
        private string GetHardwarefingerprint()
        {
            return LicenseFileHandler.GetHardwareFingerprint() + Envelope;
        }   // GetHardwarefingerprint

        /// <summary>
        /// Set the license file.
        /// </summary>
        /// <returns>Command result</returns>
        private string SetLicenseFile()
        {
            if ( m_bLicenseFileSet )
            {
                InternalLog.Log( System.Diagnostics.TraceEventType.Error, "The licenses are already set." );
                m_publicLog.Log( ErrorCode.err_license_is_set, "Set License: " + "The licenses are already set." );
                return ErrorCode.err_license_is_set.ToErrorString();
            }

            m_storeLock.WaitOne();
            try
            {
                string sLicenses = GetParameters( m_CommandToProcess );

                try
                {
                    m_LicenseFileHandler.SetLicenseFile( sLicenses );
                    m_bLicenseFileSet = true;
                    return "OK" + Envelope;
                }
                catch ( ErrorCodeException ece )
                {
                    m_publicLog.Log( ece.Code, "Set License: " + ece.Details );
                    return ece.Code.ToErrorString();
                }
                catch
                {
                    m_publicLog.Log( ErrorCode.err_set_license, "Set License: " + "Unknown error." );
                    return ErrorCode.err_set_license.ToErrorString();
                }
            }
            finally
            {
                m_storeLock.ReleaseMutex();
            }
        }   // SetLicenseFile




        /// <summary>
        /// Gets the parameter string from the message
        /// </summary>
        /// <param name="commandMessage">The command message.</param>
        /// <returns>The parameter of the message</returns>
        private static string GetParameters( string commandMessage )
        {
            if ( commandMessage.Length <= 3 )
                return "";

            return commandMessage.Substring( 3 );
        }

    }   // Handler_1_1
}
