/*
 * Runs a single HTTPS prediction service inside this process. Start checks the license and reads
 * the port and save flags from the registry. It may then launch a background thread that keeps an
 * external post-processing server alive on the next port. Last, it loads the models, opens the
 * firewall port and begins listening. Stop and the failure path in Start tear these parts down
 * again, and both use EndPostProcessing for the helper thread. The helper thread and Start share
 * only a stop event, and the model reaches the post-processing server over loopback at port + 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Owin.Hosting;
using Microsoft.Win32;
using NLog;
using WindowsFirewallHelper;

namespace CVApp
{
    public class CVApp
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created eagerly with the class; together with the private constructor this makes
        /// Instance the only object of this type.
        /// </summary>
        private static CVApp _instance = new CVApp();
        /// <summary>
        /// Handle returned by WebApp.Start; Start and Stop treat a null value as "not listening".
        /// </summary>
        private IDisposable _app;
        private CVModel _model;
        /// <summary>
        /// Overwritten by ReadSettings on every Start; the listener uses this port and the
        /// post-processing server uses the one above it.
        /// </summary>
        private int _port = CVConstants.Port;
        /// <summary>
        /// Manual-reset, so once set it stays set; Start replaces it before each new helper thread
        /// so the new thread does not see a stop meant for an earlier run.
        /// </summary>
        private ManualResetEvent _ppStopSignal = new ManualResetEvent(false);
        private Thread _ppThread;

        private CVApp()
        {
            // The path is relative to the current directory; CVController.Save writes saved
            // requests under it, and ReadSettings publishes its absolute path in the registry.
            if (!Directory.Exists("requests"))
            {
                Directory.CreateDirectory("requests");
            }
        }

        public static CVApp Instance
        {
            get
            {
                return _instance;
            }
        }

        public void Start(string modelDir, string tableModelDir)
        {
            // Checked before anything else, so an unlicensed start leaves no thread, model or
            // listener behind.
            if (!CVLicense.IsValid())
            {
                _logger.Error("Starting computer vision service: Missing, invalid or expired license");
                throw new Exception("Missing, invalid or expired license");
            }

            // Calling Start a second time restarts the service instead of opening another listener
            // on the same port.
            if (_app != null)
            {
                Stop();
            }

            _logger.Info("Starting computer vision service");
            ReadSettings(out _port);
            string url = $"https://+:{_port}";

            try
            {
                // An empty table model directory means no table model and no post-processing
                // server; CVModel then skips all table work.
                if (!string.IsNullOrEmpty(tableModelDir))
                {
                    // post-processing
                    EndPostProcessing();

                    // Any earlier helper thread that was still alive has just been ended, so at
                    // most one thread manages the server.
                    _logger.Info("Starting post-processing thread");
                    _ppStopSignal = new ManualResetEvent(false);
                    // The thread owns the server process; Start and Stop reach it only through the
                    // stop event passed here.
                    _ppThread = new Thread(() => RunPostProcessingServer(tableModelDir, _ppStopSignal));
                    _ppThread.Start();
                }

                // Model loading can take a while and throws on failure. In that case the helper
                // thread has already started, and the catch below ends it.
                _model = new CVModel(_port + 1, modelDir, tableModelDir);
                // Published before the listener starts, so the first request already finds a
                // loaded model.
                CVController.Model = _model;

                // update firewall
                UpdateFirewall();

                // Listening begins last, after the model is published and the firewall rule
                // exists; Startup maps the root path to CVController.Post.
                _app = WebApp.Start<Startup>(url);
                _logger.Info($"Computer vision service started at {url}");
            }
            catch(Exception e)
            {
                _logger.Error(e, $"Computer vision service failed to start at {url}");
                // Stop() does nothing while _app is null, so what this start began ends here.
                EndPostProcessing();
                // _model is still null if the CVModel constructor threw, and then there is nothing
                // to unload.
                _model?.Stop();
                // Rethrown so the caller sees the original failure once cleanup is done.
                throw;
            }
        }

        public void Stop()
        {
            // Returning early makes Stop harmless when the service never started or has already
            // stopped.
            if (_app == null)
            {
                return;
            }
            _logger.Info("Stopping computer vision service");
            _model.Stop();
            _app.Dispose();
            _app = null;

            // The helper thread is ended last; on its way out it kills the post-processing
            // server's process tree.
            EndPostProcessing();

            _logger.Info("Computer vision service stopped");
        }

        private void EndPostProcessing()
        {
            // Does nothing when no thread was started or it has already ended, so Start, its
            // failure path and Stop can all call it.
            if ((_ppThread != null) && _ppThread.IsAlive)
            {
                _ppStopSignal.Set();
                _logger.Info("Waiting for post-processing thread to quit");
                // Waits at most one minute; the field is cleared either way, so a later Start
                // creates a new thread and a new event.
                if (!_ppThread.Join(TimeSpan.FromMinutes(1)))
                {
                    _logger.Error("Post-processing thread didn't exit after 1 minute.");
                }
                else
                {
                    _logger.Info("Post-processing thread ended");
                }
                _ppThread = null;
            }
        }

        private void RunPostProcessingServer(string tableModelDir, ManualResetEvent stopSignal)
        {
            // Both belong to the current server instance; they are null while none runs and are
            // recreated on each restart.
            AutoResetEvent ppExitSignal = null;
            Process ppServerProcess = null;
            // Loops until the stop event is seen; a server exit or any exception leads to a
            // restart after a three-second pause.
            while (true)
            {
                try
                {
                    // make sure pp server process is alive
                    if (ppServerProcess == null)
                    {
                        FileInfo fileInfo = new FileInfo(Path.Combine(tableModelDir, "post_processing.bat"));
                        DirectoryInfo dirInfo = new DirectoryInfo(tableModelDir);
                        _logger.Info("Starting post-processing server " + fileInfo.FullName + " in directory " + dirInfo.FullName);
                        // The server gets port + 1 as its only argument, which is the port CVModel
                        // posts to; output is redirected so it can be logged line by line.
                        ppServerProcess = Process.Start(new ProcessStartInfo() {WorkingDirectory = dirInfo.FullName,
                                FileName = fileInfo.FullName, Arguments = $"{_port + 1}",
                                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true});

                        ppExitSignal = new AutoResetEvent(false);
                        // Exited fires only with this flag set; the handler just sets the event
                        // that WaitAny watches.
                        ppServerProcess.EnableRaisingEvents = true;
                        ppServerProcess.Exited += (s, e) => {
                                ppExitSignal.Set();
                            };

                        ppServerProcess.OutputDataReceived += Process_OutputDataReceived;
                        ppServerProcess.ErrorDataReceived += Process_ErrorDataReceived;

                        // The data events below fire only once these asynchronous reads have
                        // begun.
                        ppServerProcess.BeginOutputReadLine();
                        ppServerProcess.BeginErrorReadLine();

                        _logger.Info($"Post-processing server process started: pid = {ppServerProcess.Id}");
                    }


                    _logger.Info("Post-processing thread waits for stop signal");
                    // Returns the index of the signalled handle: 0 for the stop event, 1 for the
                    // server exit. If both are set, the lowest index is returned, so a stop is not
                    // taken for a crash.
                    int signal = WaitHandle.WaitAny(new WaitHandle[]{stopSignal, ppExitSignal});

                    if (signal == 0)
                    {
                        // close process
                        try
                        {
                            _logger.Info($"Kill post-processing server, pid = {ppServerProcess.Id}");
                            // taskkill /T ends the batch file host together with the processes
                            // it spawned, so the server does not keep holding the port.
                            Process.Start(new ProcessStartInfo("taskkill", $"/PID {ppServerProcess.Id} /T /F") { UseShellExecute = false }).WaitForExit();
                            _logger.Info("Post-processing server killed");
                        }
                        catch(Exception e)
                        {
                            _logger.Error(e, $"Failed to kill post-procesing server, pid = {ppServerProcess.Id}");
                        }
                        // Leaves the loop and ends the thread whether or not the kill succeeded.
                        break;
                    }
                    // Reached only when the server exited by itself; the handles are released and
                    // nulled so the next pass starts a fresh process.
                    _logger.Error($"Post-processing server exited, code = {ppServerProcess.ExitCode}. Restart in 3 seconds");
                    ppServerProcess.Dispose();
                    ppExitSignal.Dispose();
                    ppServerProcess = null;

                }
                catch(Exception e)
                {
                    _logger.Error(e, "Post-processing thread failure");
                }
                // Also reached after an exception, so a server that fails to start is retried
                // every three seconds rather than in a tight loop.
                Thread.Sleep(TimeSpan.FromSeconds(3));
            }
        }

        private void Process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Lines from the server's standard error are logged as errors and its standard output
            // as info; a final call with null Data when a stream closes logs only the prefix.
            _logger.Error("Post-processing server: " + e.Data);
        }

        private void Process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            _logger.Info("Post-processing server: " + e.Data);
        }

        private void ReadSettings(out int port)
        {
            try
            {
                // Opened writable because the request folder value is written back on every call.
                RegistryKey key = Registry.LocalMachine.OpenSubKey(CVConstants.CVServiceSettingsRegKey, true);
                if (key != null)
                {
                    // The port is stored as an integer by SetValue below, so the cast matches; a
                    // missing value falls back to the default 8051.
                    port = (int)(key.GetValue(CVConstants.PortSubKey) ?? CVConstants.Port);
                    // The flags are read as strings because SetValue with a bool stores its text,
                    // such as False, rather than a number. bool.Parse turns that text back into a
                    // bool, and any value other than true or false in some letter case makes it
                    // throw, which fails Start.
                    string saveRequest = key.GetValue(CVConstants.SaveRequestSubKey) as string;
                    if (saveRequest == null)
                    {
                        saveRequest = CVConstants.SaveRequests.ToString();
                    }
                    CVController.SaveRequest = bool.Parse(saveRequest);

                    string saveFailure = key.GetValue(CVConstants.SaveFailureSubKey) as string;
                    if (saveFailure == null)
                    {
                        saveFailure = CVConstants.SaveFailures.ToString();
                    }
                    CVController.SaveFailure = bool.Parse(saveFailure);
                }
                else
                {
                    // default settings
                    port = CVConstants.Port;
                    CVController.SaveRequest = CVConstants.SaveRequests;
                    CVController.SaveFailure = CVConstants.SaveFailures;

                    // On first run the key is created and filled with the defaults, so they can be
                    // edited there later.
                    key = Registry.LocalMachine.CreateSubKey(CVConstants.CVServiceSettingsRegKey, true);
                    key.SetValue(CVConstants.PortSubKey, CVConstants.Port);
                    key.SetValue(CVConstants.SaveRequestSubKey, CVConstants.SaveRequests);
                    key.SetValue(CVConstants.SaveFailureSubKey, CVConstants.SaveFailures);
                }
                // Written on every start with the absolute path of the folder that the constructor
                // created.
                key.SetValue(CVConstants.RequestDataFolderSubKey, Path.Combine(Directory.GetCurrentDirectory(), "requests"));
                key.Close();
            }
            catch (Exception e)
            {
                _logger.Error(e, $"Failed to read settings from Registry ({CVConstants.CVServiceSettingsRegKey})");
                // Rethrown so Start fails instead of running without settings.
                throw;
            }
        }

        private void UpdateFirewall()
        {
            // The rule is found by name only; a rule with that name but other settings is replaced
            // below.
            IRule rule = FirewallManager.Instance.Rules.Where((a) => a.Name == "UiPathComputerVisionInBound").FirstOrDefault();
            // Reused only when it is enabled, inbound, allows TCP and opens exactly one local port
            // equal to the current port. For example, if the registry port changes from 8051 to
            // 9000, the old rule fails the last test and is rebuilt. Only the listener port is
            // opened here; the post-processing server is reached over loopback.
            if (rule != null && rule.IsEnable && rule.Direction == FirewallDirection.Inbound && rule.Action == FirewallAction.Allow && 
                rule.Protocol == FirewallProtocol.TCP && rule.LocalPorts.Count() == 1 && rule.LocalPorts[0] == _port)
            {
                _logger.Info("Use existing UiPathComputerVisionInBound firewall rule");
                return;
            }

            try
            {
                if (rule != null)
                {
                    FirewallManager.Instance.Rules.Remove(rule);
                }
                // Created for the current firewall profile type, with the listener port narrowed
                // to ushort.
                rule = FirewallManager.Instance.CreatePortRule(FirewallManager.Instance.GetProfile().Type, "UiPathComputerVisionInBound", FirewallAction.Allow, (ushort)_port, FirewallProtocol.TCP);
                FirewallManager.Instance.Rules.Add(rule);
                _logger.Info("Created firewall rule UiPathComputerVisionInBound");
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failed to open firewall for service");
                // A firewall failure stops Start; its catch block then ends the helper thread and
                // unloads the model.
                throw;
            }
        }
    }
}
