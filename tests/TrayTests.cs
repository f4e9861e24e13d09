using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CVTray;
using Microsoft.Win32;
using Xunit;

namespace CV.Tests
{
    public class TrayTests
    {
        private const string ServiceRegKey = @"SYSTEM\CurrentControlSet\Services\UiPathComputerVision";
        private const string SettingsRegKey = @"SOFTWARE\UiPathComputerVision\Settings";

        // Items of the tray menu in the order ContextMenus.Create adds them.
        private const int ServerUrl = 0, StartStop = 2, Settings = 3, Licensing = 4, BrowseRequests = 5, Exit = 7;

        public TrayTests()
        {
            ServiceTests.ClearLicensing();
            Registry.LocalMachine.DeleteSubKeyTree(ServiceRegKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(SettingsRegKey, false);
        }

        private static void ListService(string status)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(ServiceRegKey))
            {
                key.SetValue("ServiceName", "UiPathComputerVision");
                key.SetValue("Status", status);
            }
        }

        private static object ServiceValue(string name)
        {
            return Registry.LocalMachine.OpenSubKey(ServiceRegKey).GetValue(name);
        }

        /// <summary>
        /// Opens the menu that Display gives the tray icon; its Opening handler runs.
        /// </summary>
        private static ToolStripItemCollection OpenMenu()
        {
            var icon = new CVTrayIcon();
            icon.Display();
            var ni = (NotifyIcon)typeof(CVTrayIcon).GetField("ni", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(icon);
            ni.ContextMenuStrip.Show(0, 0);
            ni.ContextMenuStrip.Close();
            return ni.ContextMenuStrip.Items;
        }

        /// <summary>
        /// Acts on the first open form that matches once a modal loop shows it.
        /// </summary>
        private static void WhenShown(Func<Form, bool> match, Action<Form> act)
        {
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault(match);
                if (form != null)
                {
                    timer.Dispose();
                    act(form);
                }
            };
            timer.Start();
        }

        [Fact]
        public void MenuShowsOnlyExitWhenServiceNotListed()
        {
            bool errorShown = false;
            WhenShown(f => f.Text == "Error", f => { errorShown = true; f.Close(); });
            var items = OpenMenu();

            Assert.True(errorShown);
            Assert.All(new[] { ServerUrl, StartStop, Settings, Licensing, BrowseRequests }, i => Assert.False(items[i].Available));
            Assert.True(items[Exit].Available);
        }

        [Fact]
        public void MenuOffersDisabledStartWhenStoppedWithoutLicense()
        {
            ListService("Stopped");
            var items = OpenMenu();

            Assert.False(items[ServerUrl].Available);
            Assert.Equal("Start Service", items[StartStop].Text);
            Assert.True(items[StartStop].Available);
            Assert.False(items[StartStop].Enabled);
        }

        [Fact]
        public void MenuShowsUrlWhenRunningAndStopServiceStopsIt()
        {
            ListService("Running");
            using (var key = Registry.LocalMachine.CreateSubKey(SettingsRegKey))
            {
                key.SetValue("Port", 9123);
            }
            var items = OpenMenu();

            Assert.True(items[ServerUrl].Available);
            Assert.Equal($"https://{System.Net.Dns.GetHostName()}:9123", items[ServerUrl].Text);
            Assert.Equal("Stop Service", items[StartStop].Text);

            items[StartStop].PerformClick();
            Assert.Equal("Stopped", ServiceValue("Status"));
        }

        [Theory]
        [InlineData("Running")]
        [InlineData("Stopped")]
        public void SettingsOkWritesSettingsAndRestartsOnlyRunningService(string status)
        {
            ListService(status);
            var items = OpenMenu();
            WhenShown(f => f is SettingsForm, f =>
            {
                f.Controls.OfType<NumericUpDown>().Single().Value = 9000;
                f.Controls.OfType<CheckBox>().Single().Checked = true;
                ((Button)f.AcceptButton).PerformClick();
            });
            items[Settings].PerformClick();

            var settings = Registry.LocalMachine.OpenSubKey(SettingsRegKey);
            Assert.Equal(9000, settings.GetValue("Port"));
            Assert.Equal("True", settings.GetValue("SaveRequest"));
            Assert.Equal(status == "Running" ? (object)222 : null, ServiceValue("LastCommand"));
        }

        [Theory]
        [InlineData(true, true, true)]
        [InlineData(true, false, false)]
        [InlineData(false, true, false)]
        public void BrowseSavedRequestsNeedsSavingAndAnExistingFolder(bool saveRequests, bool folderExists, bool visible)
        {
            ListService("Stopped");
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            if (folderExists)
            {
                Directory.CreateDirectory(folder);
            }
            using (var key = Registry.LocalMachine.CreateSubKey(SettingsRegKey))
            {
                key.SetValue("SaveRequest", saveRequests.ToString());
                key.SetValue("RequestDataDir", folder);
            }

            Assert.Equal(visible, OpenMenu()[BrowseRequests].Available);
        }
    }
}
