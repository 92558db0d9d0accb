/*
 * The main window: it connects to the licence service when it opens and shows whether it could.
 * The reconnect task calls InitializeConnection again, from its own thread, when that changes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using NLT.Properties;

namespace NLT
{
    public class MainForm : Form
    {
        /// <summary>
        /// Whether the last connection attempt reached the service.
        /// </summary>
        public static bool CouldConnect;

        private readonly Label m_status = new Label() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };

        public MainForm()
        {
            Text = Resources.IDS_WND_CAPTION;
            ClientSize = new Size(420, 120);
            Controls.Add(m_status);
            InitializeConnection();
        }

        public void InitializeConnection()
        {
            LicenseManagerClient client = new LicenseManagerClient(null);
            string error;
            CouldConnect = client.Init(out error);
            client.EndConnection();

            string status = CouldConnect ? Resources.IDS_STS_CONNECTION_DONE : Resources.IDS_STS_CONNECTION_FAILED;
            if (m_status.InvokeRequired)
                m_status.BeginInvoke((Action)(() => m_status.Text = status));
            else
                m_status.Text = status;
        }
    }
}
