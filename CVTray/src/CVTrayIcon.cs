/*
 * Puts a notification-area icon and menu in front of the Windows service named
 * "UiPathComputerVision". CVTrayIcon owns the NotifyIcon, sets its tooltip from the live service
 * status and attaches the menu that ContextMenus builds. Each time the menu opens, Menu_Opening
 * queries the service again and reads the port and request-saving settings from HKLM into fields.
 * The click handlers then reuse those fields: Settings seeds its dialog from them and writes
 * changes back, start/stop acts on the service, and browse opens the saved-request folder. Create
 * must run before any menu event, because the handlers use the items it builds.
 */
using System.Linq;
using System.Windows.Forms;

namespace CVTray
{
    /// <summary>
    /// Holds the menu items plus a snapshot of service state and settings that is refreshed on
    /// every menu opening and read by the click handlers.
    /// </summary>
    internal class ContextMenus
    {
        private ToolStripMenuItem _serverUrlItem;

        private ToolStripMenuItem _startStopItem;
        private ToolStripMenuItem _settingsItem;
        private ToolStripMenuItem _licensingItem;
        private ToolStripMenuItem _browseRequestItem;

        /// <summary>
        /// Set by Menu_Opening and read by ApplyChange to decide whether to send the restart
        /// command, so it reflects the status at the last opening.
        /// </summary>
        private bool _running;
        /// <summary>
        /// These three keep their defaults (CVConstants.Port, false, empty) until a Settings key is
        /// found in the registry.
        /// </summary>
        private int _port;
        private bool _saveRequests;
        private string _reqDataFolder;

        public ContextMenuStrip Create()
        {
            var m = new ContextMenuStrip();

            _serverUrlItem = new ToolStripMenuItem();
            _serverUrlItem.Enabled = true;
            // Copies on release of any mouse button, not only on a left click.
            _serverUrlItem.MouseUp += _serverUrlItem_MouseUp;
            _serverUrlItem.ToolTipText = "Click to copy server URL";
            m.Items.Add(_serverUrlItem);

            m.Items.Add(new ToolStripSeparator());

            _startStopItem = new ToolStripMenuItem();
            _startStopItem.Click += StartStop_Click;
            m.Items.Add(_startStopItem);

            _settingsItem = new ToolStripMenuItem();
            _settingsItem.Text = "Settings";
            _settingsItem.Click += Settings_Click;
            m.Items.Add(_settingsItem);

            _licensingItem = new ToolStripMenuItem();
            _licensingItem.Text = "Licensing";
            _licensingItem.Click += Licensing_Click;
            m.Items.Add(_licensingItem);

            _browseRequestItem = new ToolStripMenuItem();
            _browseRequestItem.Text = "Browse Saved Requests";
            _browseRequestItem.Click += BrowseLog_Click;
            // Stays hidden until Menu_Opening finds request saving enabled and the folder present.
            _browseRequestItem.Visible = false;
            m.Items.Add(_browseRequestItem);

            m.Items.Add(new ToolStripSeparator());

            var exit = new ToolStripMenuItem();
            exit.Text = "Exit";
            exit.Click += Exit_Click;
            m.Items.Add(exit);

            // Refreshes visibility, text and cached settings on every opening, before the menu is
            // shown.
            m.Opening += Menu_Opening;

            return m;
        }

        private void _serverUrlItem_MouseUp(object sender, MouseEventArgs e)
        {
            Clipboard.SetText(_serverUrlItem.Text);
        }

        private void Menu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            var services = System.ServiceProcess.ServiceController.GetServices();
            // Null when the service is not installed.
            var cv = services.Where(a => a.ServiceName == "UiPathComputerVision").FirstOrDefault();
            if (cv == null)
            {
                ShowError("UiPath Computer Vision Service Not Found. Please reinstall.");

                // Leaves only Exit usable; the early return skips the registry read, so the cached
                // fields keep their earlier values.
                _serverUrlItem.Visible = false;
                _startStopItem.Visible = false;
                _settingsItem.Visible = false;
                _licensingItem.Visible = false;
                _browseRequestItem.Visible = false;
                return;
            }

            // Check if configuration exists
            _port = CVApp.CVConstants.Port;
            _saveRequests = false;
            _reqDataFolder = string.Empty;
            var registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\UiPathComputerVision\Settings");
            if (registryKey != null)
            {
                // The unboxing cast needs a DWORD value; ApplyChange writes an int, which SetValue
                // stores as a DWORD.
                _port = (int)(registryKey.GetValue("Port") ?? _port);
                // ApplyChange stores the bool as the string "True" or "False", which bool.Parse
                // reads back; a missing or non-string value falls back to "False".
                _saveRequests = bool.Parse((registryKey.GetValue("SaveRequest") as string) ?? false.ToString());
                // Null when absent, which the IsNullOrEmpty check further down handles.
                _reqDataFolder = registryKey.GetValue("RequestDataDir") as string;
                registryKey.Close();
            }

            // Paused and pending states also count as stopped here, so the menu offers Start for
            // them.
            if (IsServiceStopped(cv))
            {
                _running = false;

                _serverUrlItem.Visible = false;

                _startStopItem.Text = "Start Service";
                _startStopItem.Visible = true;

                // Does activation check here...
                if (!HasLicensed())
                    _startStopItem.Enabled = false;
                else
                    _startStopItem.Enabled = true;
            }
            else
            {
                _running = true;

                _serverUrlItem.Visible = true;
                _serverUrlItem.Text = $"https://{System.Net.Dns.GetHostName()}:{_port}";

                _startStopItem.Text = "Stop Service";
                _startStopItem.Visible = true;
            }

            _settingsItem.Visible = true;
            _licensingItem.Visible = true;
            _browseRequestItem.Visible = _saveRequests && !string.IsNullOrEmpty(_reqDataFolder) && System.IO.Directory.Exists(_reqDataFolder);
        }

        /// <summary>
        /// Running, StartPending and ContinuePending return false, so the menu offers Stop for
        /// those states.
        /// </summary>
        private bool IsServiceStopped(System.ServiceProcess.ServiceController cv)
        {
            return cv.Status == System.ServiceProcess.ServiceControllerStatus.Stopped ||
                        cv.Status == System.ServiceProcess.ServiceControllerStatus.StopPending ||
                        cv.Status == System.ServiceProcess.ServiceControllerStatus.Paused ||
                        cv.Status == System.ServiceProcess.ServiceControllerStatus.PausePending;
        }

        private void StartStop_Click(object sender, System.EventArgs e)
        {
            try
            {
                var services = System.ServiceProcess.ServiceController.GetServices();
                // Looked up again because the service may have changed since the menu opened; a
                // null here ends in the general catch below.
                var cv = services.Where(a => a.ServiceName == "UiPathComputerVision").FirstOrDefault();

                if (IsServiceStopped(cv))
                {
                    // Start
                    // A service that is still stopping can only be started once it has stopped.
                    if (cv.Status == System.ServiceProcess.ServiceControllerStatus.StopPending)
                        cv.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, System.TimeSpan.FromSeconds(15));
                    // WaitForStatus throws System.ServiceProcess.TimeoutException after 15
                    // seconds, which the first catch reports as a start timeout.
                    cv.Start();
                    cv.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, System.TimeSpan.FromSeconds(15));
                }
                else
                {
                    // Stop
                    cv.Stop();
                }
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                ShowError("UiPath Computer Vision Service didn't start in time. Check Eventlog for causes, e.g. port conflict, etc.");
            }
            catch (System.Exception ex)
            {
                ShowError($"Failed to start/stop service: {ex}");
            }
        }

        private void Settings_Click(object sender, System.EventArgs e)
        {
            // An open instance is reused, and its ApplyChange flag is still checked below.
            var form = IsFormAlreadyOpened(typeof(SettingsForm)) as SettingsForm;
            if (form != null)
            {
                form.BringToFront();
            }
            else
            {
                form = new SettingsForm();
                // Seeds the dialog with the values cached at the last menu opening.
                form.Port = _port;
                form.SaveRequests = _saveRequests;
                form.ShowDialog();
                // A dialog shown modally is not disposed on close. Port, SaveRequests and
                // ApplyChange are plain properties, still read below.
                form.Dispose();
            }

            // ApplyChange is set by the form itself; settings are written only when it is true.
            if (form.ApplyChange)
            {
                ApplyChange(form.Port, form.SaveRequests);
            }
        }

        private void ApplyChange(int port, bool saveRequests)
        {
            try
            {
                // Writing under HKLM needs write access to the key; a failure ends in the catch
                // and shows an error box.
                var registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\UiPathComputerVision\Settings", writable: true);
                if (registryKey == null)
                {
                    registryKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\UiPathComputerVision\Settings", writable: true);
                }

                registryKey.SetValue("Port", port);
                // A bool is stored as the string "True" or "False", which is the format
                // Menu_Opening parses.
                registryKey.SetValue("SaveRequest", saveRequests);

                registryKey.Close();

                // Trigger restart
                if (_running)
                {
                    // Sends the custom RestartCmd code to the service only if it was running at
                    // the last menu opening.
                    var controller = new System.ServiceProcess.ServiceController("UiPathComputerVision");
                    controller.ExecuteCommand(CVApp.CVConstants.RestartCmd);
                }


            }
            catch(System.Exception ex)
            {
                ShowError($"Failed to apply setting change: {ex}");
            }
        }

        private void Licensing_Click(object sender, System.EventArgs e)
        {
            // Keeps a single Licensing dialog: an open one is brought forward and no new one is
            // created.
            var form = IsFormAlreadyOpened(typeof(LicensingForm)) as LicensingForm;
            if (form != null)
            {
                form.BringToFront();
                return;
            }

            form = new LicensingForm();
            form.ShowDialog();
            form.Dispose();
        }

        private void BrowseLog_Click(object sender, System.EventArgs e)
        {
            // The quotes keep a folder path with spaces as one argument to Explorer.
            System.Diagnostics.Process.Start("explorer", $"\"{_reqDataFolder}\"");
        }

        private void Exit_Click(object sender, System.EventArgs e)
        {
            // Closes all forms and ends the message loop.
            Application.Exit();
        }

        private void ShowError(string message)
        {
            MessageBox.Show(message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Returns the first open form whose exact type matches, or null; a subclass of formType
        /// does not match.
        /// </summary>
        private static System.Windows.Forms.Form IsFormAlreadyOpened(System.Type formType)
        {
            return Application.OpenForms.Cast<Form>().FirstOrDefault(openForm => openForm.GetType() == formType);
        }

        /// <summary>
        /// Returns true only when a License value exists and its end date is at or after the
        /// current time; a missing key or missing value gives false.
        /// </summary>
        private static bool HasLicensed()
        {
            var registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\UiPathComputerVision\Licensing", writable: true);
            if (registryKey == null)
            {
                return false;
            }

            var licenseBase64 = (string)registryKey.GetValue("License");
            registryKey.Close();
            if (licenseBase64 != null)
            { 
                var license = CVLicense.LicenseModel.Deserialize(licenseBase64);
                // EndDate is a Unix timestamp that the helper converts before the comparison with
                // DateTime.Now.
                if (CVLicense.Helpers.DateTimeHelper
                    .UnixTimestampToDateTime(license.EndDate) >= System.DateTime.Now)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Owns the tray NotifyIcon; it stays hidden until Display is called, and Dispose releases it.
    /// </summary>
    public class CVTrayIcon : System.IDisposable
    {
        private System.Windows.Forms.NotifyIcon ni;

        public CVTrayIcon()
        {
            ni = new System.Windows.Forms.NotifyIcon();
            ni.MouseMove += Ni_MouseMove;
        }

        /// <summary>
        /// Recomputes the tooltip on each mouse move, reading the registry fresh instead of the
        /// cached menu fields.
        /// </summary>
        private void Ni_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            var services = System.ServiceProcess.ServiceController.GetServices();
            var cv = services.Where(a => a.ServiceName == "UiPathComputerVision").FirstOrDefault();
            if (cv != null && cv.Status == System.ServiceProcess.ServiceControllerStatus.Running)
            {
                var registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\UiPathComputerVision\Settings");
                // Falls back to CVConstants.Port when the key or value is missing; a stored value
                // must be a DWORD for the cast.
                var port = (int)(registryKey?.GetValue("Port") ?? CVApp.CVConstants.Port);
                registryKey?.Close();
                
                ni.Text = $"https://{System.Net.Dns.GetHostName()}:{port}";
            }
            else
            {
                ni.Text = "Service is not running";
            }
            // Disposes every controller that GetServices returned, including the one that was
            // examined.
            System.Array.ForEach(services, s => s.Dispose());
        }

        public void Display()
        {
            ni.Icon = CVTray.Properties.Resources.cv;
            ni.Text = "UiPath CV Service";
            ni.Visible = true;
            // Each Display call builds and attaches a new menu.
            ni.ContextMenuStrip = new ContextMenus().Create();
        }

        public void Dispose()
        {
            // Disposing the NotifyIcon also removes it from the notification area.
            this.ni.Dispose();
        }

    }
}
