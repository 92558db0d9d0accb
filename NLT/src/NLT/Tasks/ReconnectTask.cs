/*
 * Tests the license service by opening a client, calling TestConnection and closing it, and asks
 * the main form to reinitialize its connection only when reachability changes between runs. The
 * last seen state is kept in a nullable flag, seeded on the first run from MainForm.CouldConnect,
 * so a result that matches that state triggers nothing.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using ZenriLio;
using ZenriLio.RepositoryService;

namespace NLT.Tasks
{
    /// <summary>
    /// Reconnect Task.
    /// </summary>
    public class ReconnectTask : Task
    {
        #region Private fields

        /// <summary>
        /// Main Form of the Application.
        /// </summary>
        private MainForm m_mainForm;

        /// <summary>
        /// Last recorded status of the connection.
        /// </summary>
        private bool? lastStatusWasConnected = null;

        #endregion

        #region Constructors
        /// <summary>
        /// Class Constructor.
        /// </summary>
        /// <param name="mainForm">Main Form of the Application</param>
        public ReconnectTask(MainForm mainForm) : base(TimeSpan.FromSeconds(30), 10, 5)
        {
            m_mainForm = mainForm;
        }

        /// <summary>
        /// Starts the task.
        /// </summary>
        public override void BeginTask()
        {
            this.BeginTask(TimeSpan.FromSeconds(30), false, TimeSpan.FromSeconds(10));
        }
        #endregion

        #region implementation

        protected override void DoTask()
        {
            // While this static flag is set, the run returns at once, so neither the service nor
            // the recorded state is touched.
            if (LicenseManagerClient.m_Reconfiguration)
                return;

            if (!this.lastStatusWasConnected.HasValue)
                this.lastStatusWasConnected = MainForm.CouldConnect;

            try
            {
                InternalLog.Log(TraceEventType.Information, "ReconnectTask");

                LicenseManagerClient client = new LicenseManagerClient(null);
                try
                {
                    try
                    {
                        client.TestConnection(null);
                        InternalLog.Log(TraceEventType.Information, "ReconnectTask connected.");

                        // InitializeConnection runs only on a transition: runs that fail, fail,
                        // then succeed call it once, on the third run. If it throws here, the
                        // inner catch logs it, the flag stays false and the next successful run
                        // tries again.
                        if (this.lastStatusWasConnected == false)
                        {
                            m_mainForm.InitializeConnection();
                            this.lastStatusWasConnected = true;
                        }
                    }
                    catch (Exception e)
                    {
                        InternalLog.Log(TraceEventType.Error, String.Format("ReconnectTask cannot connect to service, message:{0}", e.Message));

                        // If InitializeConnection throws here, the exception passes through the
                        // finally block to the outer catch with the flag still true, so the next
                        // failing run calls it again.
                        if (this.lastStatusWasConnected == true)
                        {
                            m_mainForm.InitializeConnection();
                            this.lastStatusWasConnected = false;
                        }
                    }
                }
                finally
                {
                    if (client != null)
                    {
                        InternalLog.Log(TraceEventType.Information, "ReconnectTask connection closed.");

                        try
                        {
                            // Close errors are swallowed so they neither replace an exception
                            // already in flight nor turn a good check into a failure.
                            client.EndConnection();
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception e)
            {
                InternalLog.Log(TraceEventType.Error, String.Format("Error in ReconnectTask Message:{0}\nStackTrace:{1}", e.Message, e.StackTrace));
                // Logged with its stack trace, then rethrown to the base task.
                throw;
            }
        }

        #endregion
    }
}
