/*
 * Runs as a Windows service that hands start, stop and a custom restart command to the CVApp
 * singleton, and writes its own messages to the Application event log. The constructor registers
 * the event source before InitializeComponent binds the log to it. The model paths are relative,
 * so they resolve against the working directory that Program sets at process start.
 */
using System.Configuration.Install;
using System.Diagnostics;
using System.ServiceProcess;

using Microsoft.Win32;

namespace CVService
{
    public class CVService : ServiceBase
    {
        private System.ComponentModel.IContainer components;
        private EventLog cvEventLog;

        public CVService()
        {
            if (!EventLog.SourceExists("UiPathComputerVision")) EventLog.CreateEventSource("UiPathComputerVision", "Application");
            this.AutoLog = true;
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            CVApp.CVApp.Instance.Start(@".\model", @".\table_model");
        }

        protected override void OnStop()
        {
            CVApp.CVApp.Instance.Stop();
        }

        protected override void OnCustomCommand(int command)
        {
            // Restart calls Start again with the same paths, without calling Stop first.
            if (command == CVApp.CVConstants.RestartCmd)
            {
                CVApp.CVApp.Instance.Start(@".\model", @".\table_model");
                cvEventLog.WriteEntry("Computer Vision Service restarted");
                return;
            }
            // Any other command is only logged.
            cvEventLog.WriteEntry($"Unrecognized command {command}");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.cvEventLog = new EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.cvEventLog)).BeginInit();
            this.cvEventLog.Log = "Application";
            this.cvEventLog.Source = "UiPathComputerVision";
            this.ServiceName = "UiPathComputerVision";
            ((System.ComponentModel.ISupportInitialize)(this.cvEventLog)).EndInit();
        }
    }
}
