/*
 * Runs the licence tool either as a single command-line action or as a windowed session. Main adds
 * a trace listener and takes a named mutex so that only one instance goes on. It then parses the
 * arguments into a command and its parameters, which are kept in static fields. If a command was
 * given, ProcessCommand initialises a shared licence client and passes control to a handler. Each
 * handler checks its parameters, calls the client and reports any failure by throwing
 * CommandException, whose code Main returns. With no arguments the main window opens instead, with
 * background tasks started before the message loop and stopped after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NLT.Tasks;
using System.Security.Principal;
using System.Diagnostics;
using ZenriLio;
using AssemblyResolver;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace NLT
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class SDKVersionAttribute : Attribute
    {
        public SDKVersionAttribute(string sdkVersion)
        {
            SDKVersion = sdkVersion;
        }

        public string SDKVersion { get; private set; }
    }
    
    static class Program
    {
        /// <summary>
        /// Runs before Main, so the resolver is already registered when code that needs other
        /// assemblies first runs.
        /// </summary>
        static Program()
        {
            AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.AssemblyResolver.CurrentDomain_AssemblyResolve;
        }
        
        /// <summary>
        /// No means that no verb was given on the command line, and Main then opens the window.
        /// </summary>
        enum Command { No, Download, Load, Activate, Deactivate, Remove, Proxy, Hwfp }

        /// <summary>
        /// Set by ProcessCommandLine and read by Main; m_params holds the arguments after the verb,
        /// or an empty array when there are none.
        /// </summary>
        static Command m_command;
        static string[] m_params;
        /// <summary>
        /// Kept in a static field for the whole life of the process.
        /// </summary>
        static Mutex m_mutex;

        /// <summary>
        /// Created by ProcessCommand, and every command handler relies on it having been
        /// initialised first.
        /// </summary>
        static LicenseManagerClient m_client;

        /// <summary>
        /// Exit codes returned from Main. Success returns 0, and 100 is also used for any
        /// unexpected exception.
        /// </summary>
        const int LICENSING_CORRUPTED        = 100;
        const int INITIALIZATION_FAILED      = 101;
        const int MULTIPLE_INSTANCES         = 102;
        const int INVALID_COMMAND            = 103;
        const int INVALID_PARAMETER          = 104;
        const int INVALID_SERIAL             = 105;
        const int INVALID_PATH               = 106;
        const int LICENSE_FILE_NOT_FOUND     = 107;
        const int ACTIVATION_FAILED          = 108;
        const int DOWNLOAD_FAILED            = 109;
        const int DEACTIVATION_FAILED        = 110;
        const int LOADING_FAILED             = 111;
        const int REMOVE_FAILED              = 112;
        const int SET_PROXY_FAILED           = 113;
        const int CORRUPT_PACKAGE            = 114;

        /// <summary>
        /// The client is initialised before the command is examined, so an initialisation failure
        /// gives 101 whatever the command.
        /// </summary>
        static void ProcessCommand(Command command, string[] parameters)
        {
            m_client = new LicenseManagerClient(null);
            string error;
            if (!m_client.Init(out error))
                throw new CommandException(INITIALIZATION_FAILED);
                        
            switch (command)
            {
                case Command.Load:
                    LoadLicense(parameters);
                    break;
                case Command.Deactivate:
                    DeactivateLicense(parameters);
                    break;
                case Command.Download:
                    DownloadLicense(parameters);
                    break;
                case Command.Activate:
                    ActivateLicense(parameters);
                    break;
                case Command.Remove:
                    RemoveLicense(parameters);
                    break;
                case Command.Proxy:
                    SetProxyInformation(parameters);
                    break;
                case Command.Hwfp:
                    GetHwfp(parameters);
                    break;
                default:
                    throw new CommandException(INVALID_COMMAND);
            }
        }

        /// <summary>
        /// The proxy is tested before it is stored, so a proxy that fails the test is never saved.
        /// An exception from either call becomes 113.
        /// </summary>
        static void SetProxyInformation(string[] parameters)
        {
            ProxyInformation info = GetProxyInformationFromCommandLineParameters(parameters);
            
            try
            {
                m_client.TestProxy(info);
                m_client.ChangeProxyInfo(info);
            }
            catch
            {
                throw new CommandException(SET_PROXY_FAILED);
            }
        }

        /// <summary>
        /// Accepts three forms: disable; address and port; or address, port, user name and
        /// password. For example, "host 8080" gives an unauthenticated proxy on port 8080, while
        /// "host 70000" fails the range check with 104.
        /// </summary>
        static ProxyInformation GetProxyInformationFromCommandLineParameters(string[] parameters)
        {
            if (parameters.Length != 1 && parameters.Length != 2 && parameters.Length != 4)
                throw new CommandException(INVALID_PARAMETER);

            if(parameters.Length == 1)
            {
                // The word disable is matched without regard to case.
                if(parameters[0].ToLower() != "disable")
                    throw new CommandException(INVALID_PARAMETER);

                return new ProxyInformation() { UseProxy = false, UseAuthentication = false, Address = null, Password = null, Port = 0, UserName = null };
            }

            int port = -1;

            // The port is the second parameter in both the two-parameter and four-parameter forms,
            // and text that is not a number gives 104.
            if (!int.TryParse(parameters[1], out port))
                throw new CommandException(INVALID_PARAMETER);

            if (port < 0 || port > 65535)
                throw new CommandException(INVALID_PARAMETER);

            if(parameters.Length == 2)
            {
                return new ProxyInformation()
                {
                    UseProxy            = true,
                    Address             = parameters[0],
                    Port                = port,
                    UseAuthentication   = false,
                    UserName            = null,
                    Password            = null
                };
            }

            // Only the four-parameter form gets this far, so authentication is on.
            return new ProxyInformation()
            {
                UseProxy            = true,
                Address             = parameters[0],
                Port                = port,
                UseAuthentication   = true,
                UserName            = parameters[2],
                Password            = parameters[3]
            };
        }

        static void CheckSerialParameter(string serial)
        {
            if (string.IsNullOrEmpty(serial))
                throw new CommandException(INVALID_SERIAL);
        }

        /// <summary>
        /// An empty path gives 106 and a missing file gives 107, both before any attempt to read
        /// the file.
        /// </summary>
        static void CheckPathParameter(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new CommandException(INVALID_PATH);
            if (!File.Exists(path))
                throw new CommandException(LICENSE_FILE_NOT_FOUND);
        }

        /// <summary>
        /// Takes a serial and an optional second value, which is passed to the client as it is, or
        /// as null when absent. A wrong parameter count is reported as 105.
        /// </summary>
        static void ActivateLicense(string[] parameters)
        {
            if (parameters.Length != 2 && parameters.Length != 1)
                throw new CommandException(INVALID_SERIAL);
            string serial = parameters[0];
            string hardwareFingerprint = parameters.Length == 1 ? null : parameters[1];
            CheckSerialParameter(serial);
            if (!m_client.ActivateLicense(serial, hardwareFingerprint))
                throw new CommandException(ACTIVATION_FAILED);
        }

        static void DownloadLicense(string[] parameters)
        {
            if (parameters.Length != 1)
                throw new CommandException(INVALID_PARAMETER);
            string serial = parameters[0];
            CheckSerialParameter(serial);
            // A null or empty string returned by the client counts as a failed download.
            if (string.IsNullOrEmpty(m_client.DownloadLicense(serial)))
                throw new CommandException(DOWNLOAD_FAILED);
        }

        static void DeactivateLicense(string[] parameters)
        {
            if (parameters.Length != 1)
                throw new CommandException(INVALID_PARAMETER);
            string serial = parameters[0];
            CheckSerialParameter(serial);
            if (!m_client.DeactivateLicense(serial))
                throw new CommandException(DEACTIVATION_FAILED);
        }

        /// <summary>
        /// Reads the whole file into memory and parses it as a package, then acts on its content
        /// type. Any failure while reading or parsing gives 114. Later failures keep their own code
        /// if they are CommandExceptions and otherwise become 111.
        /// </summary>
        static void LoadLicense(string[] parameters)
        {
            if (parameters.Length != 1)
                throw new CommandException(INVALID_PARAMETER);
            string path = parameters[0];
            CheckPathParameter(path);
            
            MemoryStream ms;
            PackageContents package = null;

            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    ms = new MemoryStream();
                    fs.CopyTo(ms);
                }
                package = new PackageContents();
                package.Import(ms);
            }
            catch (Exception)
            {
                throw new  CommandException(CORRUPT_PACKAGE);
            }
            
            try
            {
                switch (package.ContentType)
                {
                    case PackageContentType.Licenses:
                        // Only the first licence in the package is passed to the client.
                        if (string.IsNullOrEmpty(m_client.LoadLicense(package.Licenses.Values.FirstOrDefault())))
                            throw new CommandException(LOADING_FAILED);
                        break;
                    case PackageContentType.Packages:
                        bool closeDialog;
                        List<string> failedLicenses = m_client.ImportPackage(package, out closeDialog);
                        if(!closeDialog || failedLicenses == null || failedLicenses.Count != 0)
                            throw new CommandException(LOADING_FAILED);
                        break;
                    case PackageContentType.ReactivationInfo:
                        ErrorCode errorCode;
                        m_client.ImportLicensesFromMoving(package, out errorCode);

                        // If the licence file is not found, a manual activation package is written
                        // next to the input and the command still succeeds. For example,
                        // C:\lic\move.lcxp produces C:\lic\move.for_manual_activation.lcxp.
                        if(errorCode == ErrorCode.LICENSE_FILE_NOT_FOUND)
                        {
                            string manualActivationPackage = Path.ChangeExtension(path, "for_manual_activation.lcxp");
                            ErrorCode code;
                            m_client.CreateReactivationPackage(package, manualActivationPackage, out code);
                        }
                        else if(errorCode != ErrorCode.SUCCESS)
                        {
                            throw new CommandException(LOADING_FAILED);
                        }
                        break;
                    default:
                        throw new CommandException(CORRUPT_PACKAGE);
                }
            }
            catch (CommandException)
            {
                throw;
            }
            catch
            {
                throw new CommandException(LOADING_FAILED);
            }
        }

        static void RemoveLicense(string[] parameters)
        {
            if (parameters.Length != 1)
                throw new CommandException(INVALID_PARAMETER);
            string serial = parameters[0];
            CheckSerialParameter(serial);
            if (!m_client.RemoveLicense(serial))
                throw new CommandException(REMOVE_FAILED);
        }

        /// <summary>
        /// Takes no parameters. It writes the fingerprint and a newline to csdk_hwfp.txt in the
        /// user's Personal folder, replacing any file already there.
        /// </summary>
        static void GetHwfp(string[] parameters)
        {
            if (parameters.Length != 0)
                throw new CommandException(INVALID_PARAMETER);

            string hwfp = m_client.GetHardwarefingerprint();
            StreamWriter sw = File.CreateText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "csdk_hwfp.txt"));
            sw.WriteLine(hwfp);
            sw.Close();
        }

        /// <summary>
        /// The verb is matched against the first argument without regard to case, and an unknown
        /// verb throws 103 before the client is created. For example, "Load pkg.lcxp" sets Load
        /// with the parameters ["pkg.lcxp"].
        /// </summary>
        static void ProcessCommandLine(string[] args)
        {
            m_command = Command.No;
            m_params = null;
            if (args.Length == 0)
                return;

            if (string.Compare(args[0], "activate", true) == 0)
                m_command = Command.Activate;
            else if (string.Compare(args[0], "deactivate", true) == 0)
                m_command = Command.Deactivate;
            else if (string.Compare(args[0], "load", true) == 0)
                m_command = Command.Load;
            else if (string.Compare(args[0], "download", true) == 0)
                m_command = Command.Download;
            else if (string.Compare(args[0], "remove", true) == 0)
                m_command = Command.Remove;
            else if (string.Compare(args[0], "proxy", true) == 0)
                m_command = Command.Proxy;
            else if (string.Compare(args[0], "hwfp", true) == 0)
                m_command = Command.Hwfp;
            else
                throw new CommandException(INVALID_COMMAND);

            if (args.Length > 1)
            {
                m_params = new string[args.Length - 1];
                Array.Copy(args, 1, m_params, 0, args.Length - 1);
            }
            else
                m_params = new string[0];
        }

        /// <summary>
        /// The windowed path of Windows Forms requires a single-threaded apartment.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                ConfigureTraceListener();

                ZenriLio.InternalLog.Log(TraceEventType.Error, "RenvaVo is started.");

                bool createdNew;
                m_mutex = new Mutex(true, "RenvaVo", out createdNew);

                // A second instance that finds the named mutex already taken returns 102 at once.
                if (!createdNew)
                    return MULTIPLE_INSTANCES;

                ProcessCommandLine(args);
                
                if (m_command != Command.No)
                    ProcessCommand(m_command, m_params);
                else
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);

                    MainForm mainForm = new MainForm();

                    CreateTasks(mainForm);
                    BeginTasks();
                    
                    // Blocks until the main form closes. The tasks are then told to stop and
                    // waited on, so the process does not exit while they are still running.
                    Application.Run(mainForm);

                    SignalTasksToStop();
                    WaitTasksToStop();
                }
            }
            catch (CorruptionException)
            {
                // The message box appears only in window mode, so a command-line run stays silent
                // and reports through its exit code.
                if (m_command == Command.No)
                    MessageBox.Show("Normenex Licensing is corrupted. Please reinstall the application.");
                return LICENSING_CORRUPTED;
            }
            catch (CommandException ex)
            {
                return ex.ExitCode;
            }
            catch(Exception)
            {
                // Any other exception, including one from trace setup or from a handler, also ends
                // with 100.
                return LICENSING_CORRUPTED;
            }

            return 0;
        }

        public static bool RunAsAdministrator()
        {
            // True when the owner SID of the current identity is the built-in Administrators
            // group.
            return WindowsIdentity.GetCurrent().Owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid);
        }

        #region Tasks

        /// <summary>
        /// The background tasks for the window, filled only by CreateTasks.
        /// </summary>
        static List<ZenriLio.Task> mTasks = new List<ZenriLio.Task>();

        static void ConfigureTraceListener()
        {
            Trace.Listeners.Add(new ZenriLio.Log4netTraceListener());
        }

        static void CreateTasks(MainForm mainForm)
        {
            mTasks.Add(new ReconnectTask(mainForm));
        }

        static void BeginTasks()
        {
            foreach (var task in mTasks)
                task.BeginTask();
        }

        static void SignalTasksToStop()
        {
            foreach (var task in mTasks)
                task.SignalShutdownRequest();
        }

        static void WaitTasksToStop()
        {
            // WaitAll is skipped when the list is empty, because it rejects an empty array.
            if(mTasks.Any())
                WaitHandle.WaitAll(mTasks.Select(t => t.ReadyToShutdownHandle).ToArray());
        }

        #endregion
    }
}
