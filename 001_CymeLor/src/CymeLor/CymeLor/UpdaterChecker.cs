/*
 * Runs background update cycles. Each cycle gets the license key, which is cached after the first
 * retrieval, and fetches an XML online configuration. It then picks the products to query: either
 * those found in the registry or a forced list. For each product it asks the server for actions,
 * and runs each action by downloading a file, waiting for conflicting processes to exit and
 * executing the action's command. Results go to the remote result logger, the Windows event log
 * and a per-application JSON issue file. UpdateCycle locks the instance, so the timed loop and a
 * forced call never overlap.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Provider;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using CymeLor.Models;
using Microsoft.Win32;
using Newtonsoft.Json;
using RestSharp;
using GalneRo.Interfaces;
using GalneRo.LoggingEventViewer;
using GalneRo.Models;
using GalneRo.Services;

namespace CymeLor
{
    public class UpdaterChecker
    {

        /// <summary>
        /// Start launches the loop only from NotStarted. Loop leaves between cycles once Status is
        /// TryStop, and UpdateCycle sets Running while it holds the lock.
        /// </summary>
        public enum UpdaterCheckerStatus
        {
            NotStarted,
            Waiting,
            TryStop,
            Running
        }

        public UpdaterCheckerStatus Status { get; private set; }
        public TimeSpan CheckFrequency { get; set; }
        public DateTime? LastChecked { get; set; }
        public WindowsEventLogger Log { get; set; }
        public RestClientFactory ClientFactory { get; private set; }
        public ILicenseRetriever LicenseRetriever { get; private set; }
        public UpdateResultLogger UpdateResultLogger { get; private set; }
        public UpdateCommandsMapper CommandMapper { get; }
        public UpdateShareServer ShareServer { get; }
        public DownloadManager DownloadManager { get; }

        /// <summary>
        /// Limits: an action's command gets 30 minutes to exit, conflicting processes get 10
        /// minutes in total, and processes are re-checked every 30 seconds.
        /// </summary>
        private static readonly TimeSpan WAIT_FOR_COMMAND = new TimeSpan(0, 30, 0);
        private static readonly TimeSpan WAIT_FOR_PROCESS_EXIT = new TimeSpan(0, 10, 0);
        private static readonly TimeSpan PROCESS_RETRY_TIME = new TimeSpan(0, 0, 30);


        public UpdaterChecker(
            TimeSpan checkFrequency,
            WindowsEventLogger log,
            RestClientFactory clientFactory,
            ILicenseRetriever licenseRetriever,
            UpdateResultLogger updateResultLogger,
            UpdateCommandsMapper commandMapper,
            UpdateShareServer shareServer,
            DownloadManager downloadManager)
        {
            CheckFrequency = checkFrequency;
            Status = UpdaterCheckerStatus.NotStarted;
            Log = log;
            ClientFactory = clientFactory;
            LicenseRetriever = licenseRetriever;
            UpdateResultLogger = updateResultLogger;
            CommandMapper = commandMapper;
            ShareServer = shareServer;
            DownloadManager = downloadManager;
        }


        public void Start()
        {
            // Only a checker still in NotStarted launches the loop on a thread-pool task; once
            // Loop has set Waiting, a second call only logs an error.
            if (Status == UpdaterCheckerStatus.NotStarted)
            {
                Task.Run(() => Loop());
            }
            else
            {
                this.Log.Log(EventLogEntryType.Error, "Attempted to start a new update checker, but we are already running one.");
                return;
            }
        }
        /// <summary>
        /// Each pass runs a full cycle with no forced products and then sleeps CheckFrequency, so
        /// the gap between cycle starts is the frequency plus the cycle's own duration. The stop
        /// status is tested only between passes.
        /// </summary>
        public void Loop()
        {
            this.Status = UpdaterCheckerStatus.Waiting;
            while (this.Status != UpdaterCheckerStatus.TryStop)
            {
                this.UpdateCycle(null);
                Thread.Sleep(this.CheckFrequency);
            }
        }


        /// <summary>
        /// Cached after the first retrieval and reused by later cycles; while it is still null the
        /// retriever is asked again on every cycle.
        /// </summary>
        private String licenseKey = null;

        /// <summary>
        /// Caculate a cycle. This is public to allow you to force the updater to go out and check for updates.
        /// </summary>
        public void UpdateCycle(IEnumerable<string> forceProducts)
        {
            // The loop and an outside forced call on the same instance run one after the other,
            // never at the same time.
            lock (this)
            {
                this.Status = UpdaterCheckerStatus.Running;
                try
                {
                    // Step 1: retrieve license key and online settings.
                    if (licenseKey == null)
                    {
                        licenseKey = this.GetLicenseKey();
                    }

                    // Fetched every cycle, so the server can change the product list, share server
                    // and file store without a restart. A failure throws and ends the cycle in the
                    // outer catch.
                    var onlineConfig = this.GetOnlineConfig(licenseKey);

                    // legacy support.
                    this.ShareServer.UpdateFromConfig(onlineConfig?.UpdateShareServer);
                    this.DownloadManager.SetStoreLocation(onlineConfig.SharedFileStore);
                    

                    // Step 2: Find what the are NOT up to date.
                    IDictionary<string, ProductDetails> clientProducts;
                    // A forced list bypasses the registry scan. Each name must appear in the
                    // configuration's UpdateApps, otherwise it is only warned about, and it is
                    // sent with an empty version. A duplicate name makes Add throw, which aborts
                    // the cycle in the outer catch.
                    if (forceProducts != null && forceProducts.Any())
                    {
                        clientProducts = new Dictionary<string, ProductDetails>();
                        foreach (var product in forceProducts)
                        {
                            if (onlineConfig.UpdateApps.Contains(product))
                            {
                                clientProducts.Add(product, new ProductDetails(product, "", licenseKey));
                            }
                            else
                            {
                                this.Log.Log(EventLogEntryType.Warning, $"We have been asked to install or update {product} but it is not on the application list for {licenseKey}");
                            }
                        }
                    }
                    else
                    {
                        clientProducts = this.GetInstalledProducts(onlineConfig.UpdateApps, licenseKey);
                    }

                    // Step 3: Send it out to receive a set of actions to do.
                    foreach (var product in clientProducts.Values)
                    {
                        // A null or empty action list only produces a debug log for that product.
                        var actions = GetUpdaterActions(product);
                        if (actions != null && actions.Count() > 0)
                        {
                            Log.Log(EventLogEntryType.Information, $"Found {actions.Count()} actions to process for {product.Product}");
                            for (int i = 0; i < actions.Count(); i++)
                            {
                                UpdaterAction updaterAction = actions[i];
                                // Each action has its own try, so one failing action does not stop
                                // the remaining actions or products.
                                try
                                {
                                    this.ProcessAction(product.Product, updaterAction, onlineConfig);
                                }
                                catch (UpdaterException e)
                                {
                                    this.UpdateResultLogger.LogResult(e);
                                    Log.Log(EventLogEntryType.Error, "Could not process update. Error: " + e.Message + " \nStack trace: \n" + PrintStackTrace(e.StackTrace));
                                    // A ProcessWaitError has already written its own issue file
                                    // listing the conflicting processes, and a generic file here
                                    // would overwrite it.
                                    if (e.Summary != "ProcessWaitError")
                                    {
                                        CreateUpdateIssueFile(product.Product, "There was an error updating: " + e.Message, updaterAction, null, false, DateTime.Now + CheckFrequency);
                                    }
                                }
                                catch (Exception e)
                                {
                                    // Unexpected exceptions are reported with summary Error and a
                                    // truncated stack trace, but they leave no issue file.
                                    this.UpdateResultLogger.LogResult(updaterAction.SubscriptionId, updaterAction.UpdateVersionId, "Error", e.Message + " \nStack Trace: \n" + PrintStackTrace(e.StackTrace));
                                    Log.Log(EventLogEntryType.Error, "Could not process update. Error: " + e.Message + " \nStack trace: \n" + PrintStackTrace(e.StackTrace));
                                }
                            }
                        }
                        else
                        {
                            Log.DebugLog(EventLogEntryType.Information, $"No actions found for {product.Product}");
                        }
                    }

                }
                catch (Exception e)
                {
                    // Reached when the license, configuration or product lookup fails; no action
                    // is processed in that cycle.
                    Log.Log(EventLogEntryType.Error, "Error checking for updates: \n" + e.Message + " \n" + e.StackTrace);
                }
                // Runs after the outer catch, so a failed cycle also returns to Waiting.
                this.Status = UpdaterCheckerStatus.Waiting;
            }
        }

        private string PrintStackTrace(string stackTrace)
        {
            if (string.IsNullOrEmpty(stackTrace))
            {
                return "";
            }

            // Caps the text at 20000 characters: a 25000-character trace becomes its first 20000
            // characters plus "...", and null or empty input gives an empty string.
            return stackTrace.Length > 20000 ? stackTrace.Substring(0, 20000) + "..." : stackTrace;
        }

        /// <summary>
        /// Builds its own factory, locator and querier instead of using ClientFactory. The response
        /// must be successful and contain a fixed marker string before it is parsed; otherwise a
        /// ProviderException carries the status and body up to UpdateCycle.
        /// </summary>
        private OnlineConfig GetOnlineConfig(string licenseKey)
        {
            OnlineConfig outConfig;
            var clientFactory = new RestClientFactory();
            var locator = new EndpointLocator(clientFactory);
            var querier = new EndpointQuerier(clientFactory, locator);
            IRestResponse res = querier.UpdaterConfig(licenseKey);
            this.Log.DebugLog(EventLogEntryType.Information, "Queried UpdaterConfig\\" + licenseKey + " and got back \n" + res.Content);

            if (res.IsSuccessful)
            {
                if (res.Content.Contains("DALTETECUpdaterConfig"))
                {
                    outConfig = DeserialiseConfig(res.Content);
                    if (outConfig == null)
                        throw new ProviderException("Could not deserialise updater config with content " + res.Content);
                }
                else
                {
                    throw new ProviderException("Could not get an updater configuration back. Response:\n $" + res.Content);
                }
            }
            else
            {
                throw new ProviderException($"Error connecting to the DALTETEC server. Response Code:\n{res.StatusCode}\nResponse:\n{res.Content}");
            }

            var b = new StringBuilder();
            foreach(var product in outConfig.UpdateApps) b.AppendLine(product);
            Log.DebugLog(EventLogEntryType.Information, $"Found products in configuration: \n{b}");

            return outConfig;
        }

        private OnlineConfig DeserialiseConfig(string content)
        {
            OnlineConfig outConfig;
            // XmlSerializer reads from a stream, so the response text is first written into a
            // memory stream.
            XmlSerializer ser = new XmlSerializer(typeof(OnlineConfig));
            using (var memoryStream = new MemoryStream())
            using (var writer = new StreamWriter(memoryStream))
            {
                writer.Write(content);
                // Flush pushes the buffered text into the stream, and rewinding to 0 lets the
                // reader start at the beginning; without either step the reader would see no
                // content.
                writer.Flush();
                memoryStream.Position = 0;
                using (var reader = XmlReader.Create(memoryStream))
                {
                    // XmlSerializer throws InvalidOperationException on content it cannot map, and
                    // that exception propagates to UpdateCycle.
                    outConfig = (OnlineConfig)ser.Deserialize(reader);
                }
            }
            return outConfig;
        }

        private IDictionary<string, ProductDetails> GetInstalledProducts(IEnumerable<string> productsToCheck, string license)
        {
            var clientProducts = new Dictionary<string, ProductDetails>();
            // Both the native and the Wow6432Node Uninstall keys under HKLM are read, so 64-bit
            // and 32-bit installs are both found. Every step uses ?., so a missing key level
            // leaves that view null instead of throwing.
            RegistryKey addRemove64key = Registry.LocalMachine?.OpenSubKey("Software")?.OpenSubKey("Microsoft")?.OpenSubKey("Windows")?.OpenSubKey("CurrentVersion")?.OpenSubKey("Uninstall");
            RegistryKey addRemove32key = Registry.LocalMachine?.OpenSubKey("Software")?.OpenSubKey("Wow6432Node")?.OpenSubKey("Microsoft")?.OpenSubKey("Windows")?.OpenSubKey("CurrentVersion")?.OpenSubKey("Uninstall");

            IEnumerable<RegistryKey> addremove64subkeys = addRemove64key?.GetSubKeyNames().Select(subkey => addRemove64key?.OpenSubKey(subkey));
            IEnumerable<RegistryKey> addremove32subkeys = addRemove32key?.GetSubKeyNames().Select(subkey => addRemove32key?.OpenSubKey(subkey));
            IEnumerable<RegistryKey> allSubkeys = null;
            // Combines whichever views exist; if neither exists, no registry products are
            // reported.
            if (addremove64subkeys != null)
            {
                if (addremove32subkeys != null)
                {
                    allSubkeys = addremove64subkeys.Union(addremove32subkeys);
                }
                else
                {
                    allSubkeys = addremove64subkeys;
                }
            }
            else
            {
                allSubkeys = addremove32subkeys;
            }

            if (allSubkeys != null)
            {
                foreach (RegistryKey subkey in allSubkeys)
                {
                    // A subkey matches only when its DisplayName equals a configured product name
                    // exactly. Because the entry is written by indexer, a product present in both
                    // views keeps the one enumerated last, the Wow6432Node entry, since Union
                    // yields the first sequence before the second.
                    if (subkey.GetValue("DisplayName") != null && productsToCheck.Contains(subkey.GetValue("DisplayName")))
                    {
                        string productName = (string)subkey.GetValue("DisplayName");
                        // A missing DisplayVersion is sent as an empty string.
                        string productVersion = (string)subkey.GetValue("DisplayVersion") ?? "";
                        clientProducts[productName] = new ProductDetails(productName, productVersion, license);
                    }
                }
            }

            // This hard-coded self entry is not looked up in the registry. When the configuration
            // lists it, its version comes from the executing assembly and replaces any registry
            // match.
            if (productsToCheck.Contains("DALTETECUpdater"))
            {
                var daltetecUpdaterVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                clientProducts["DALTETECUpdater"] = new ProductDetails("DALTETECUpdater", daltetecUpdaterVersion, license);
            }

            var builder = new StringBuilder();
            foreach(var pd in clientProducts.Values) builder.AppendLine(pd.Product + " " + pd.Version);


            Log.DebugLog(EventLogEntryType.Information, $"Found products installed or to be installed: \n{builder}");

            return clientProducts;
        }

        private IList<UpdaterAction> GetUpdaterActions(ProductDetails product)
        {

            // A null product gives an empty array without any request.
            if (product != null)
            {
                var endpointLocator = new EndpointLocator(new RestClientFactory());
                var endpoints = endpointLocator.GetEndpoints();
                var url = endpoints.melnenia.updater.action_url;
                // The action URL is looked up on each call; the injected ClientFactory builds the
                // client for it.
                var client = this.ClientFactory.GetRestClient(url ?? "");
                var req = new RestRequest();
                req.AddParameter("text/json", JsonConvert.SerializeObject(product), ParameterType.RequestBody);
                Log.DebugLog(EventLogEntryType.Information, "Getting update information for " + product.Product + " " + product.Version + ".");
                var response = client.Post(req);
                Log.DebugLog(EventLogEntryType.Information, "Received response back: \n" + response.Content);
                // Only a 200 response is parsed; any other code logs an error and falls through to
                // the empty array.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var resObj = JsonConvert.DeserializeObject<ActionResponse>(response.Content);
                    // A nonzero Error only adds a warning. Whatever Actions the server sent,
                    // possibly null, is still returned, and UpdateCycle treats null as no actions.
                    if (resObj.Error != 0)
                    {
                        Log.Log(EventLogEntryType.Warning, $"There was an issue getting the actions for product {product.Product}: {resObj.Description}");
                    }

                    return resObj.Actions;
                }
                else
                {
                    Log.Log(EventLogEntryType.Error, $"Error getting actions from server. Respose code: {response.StatusCode}. \nResponse: \n{response.Content}");
                }
            }

            return new UpdaterAction[] { };
        }


        private bool IsExcluded(string productName, string version)
        {
            // Returns true for one hard-coded product name and version pair only; every other
            // combination is processed.
            if (productName == "FuseDocsApp" && version == "100.1.1.1")
            {
                return true;
            }

            return false;
        }
        private void ProcessAction(string application, UpdaterAction action, OnlineConfig config)
        {
            // The stale issue file and older downloads are cleared before the exclusion check, so
            // this happens even for excluded versions. After that the file is downloaded,
            // conflicting processes are awaited, and only then is the command run.
            this.RemoveUpdateIssuesFile(application, action);
            DownloadManager.DeleteOlderVersions(action.NewVersion);

            if (IsExcluded(application, action.NewVersion))
            {
                Log.Log(EventLogEntryType.Information, application + " " + action.NewVersion + " is excluded -- skipping.");
                return;
            }

            string tempFile = DownloadManager.DownloadFile(action, config);

            // Throws a ProcessWaitError UpdaterException if conflicts are still running after the
            // wait limit, so the command is never started in that case.
            WaitOnProcesses(application, action);

            using (var process = new Process())
            {
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                // GetTempFileName creates an empty file, so the log path normally exists
                // afterwards even if the command writes nothing to it.
                string logfile = Path.GetTempFileName();
                // In the action's command template, {{PATH}} becomes the downloaded file and
                // {{LOGPATH}} becomes the temp log path.
                string wholecommand = action.Command.Replace("{{PATH}}", tempFile).Replace("{{LOGPATH}}", logfile);

                // The first space separates the executable from its arguments, so the executable
                // part must contain no spaces. For example, "msiexec /i C:\x.msi /qn" gives
                // FileName "msiexec" and Arguments "/i C:\x.msi /qn".
                int firstSpace = wholecommand.IndexOf(' ');
                if (firstSpace == -1)
                {
                    process.StartInfo.FileName = wholecommand;
                }
                else
                {
                    process.StartInfo.FileName = wholecommand.Substring(0, firstSpace);
                    process.StartInfo.Arguments = wholecommand.Substring(firstSpace + 1);
                }
                Log.Log(EventLogEntryType.Information, $"Running command {process.StartInfo.FileName} with args {process.StartInfo.Arguments}");

                process.Start();

                // wait for it to exit but if not then cancel it
                DateTime endProcessTime = DateTime.Now + WAIT_FOR_COMMAND;
                // Polls every 5 seconds for up to 30 minutes; a command still running at the
                // deadline is killed below.
                while (!process.HasExited && DateTime.Now < endProcessTime)
                {
                    Thread.Sleep(5000);
                }

                // Output is read only after the process has exited, so a command that gets killed
                // contributes empty stdout and stderr.
                string stdout = process.HasExited ? process.StandardOutput.ReadToEnd() : "";
                string stderr = process.HasExited ? process.StandardError.ReadToEnd() : "";

                string resultLogPath = File.Exists(logfile) ? logfile : "None created";



                string fullData = $"Logfile path: {resultLogPath} \nstdout: \n{stdout} \nstderr \n{stderr}";

                bool isSuccess = false;
                String errorSummary;
                // Still running means kill and failure; exit code 0 means success; any other exit
                // code means failure.
                if (!process.HasExited)
                {
                    process.Kill();
                    errorSummary = "MsiDidNotExit";
                    Log.Log(EventLogEntryType.Error, $"Update command has not exited after a reasonable time. \n{fullData}");
                }
                else
                {
                    if (process.ExitCode == 0)
                    {
                        Log.Log(EventLogEntryType.Information, $"Update command returned successful exit code. \n{fullData}");
                        isSuccess = true;
                    }
                    else
                    {
                        errorSummary = $"MsiError{process.ExitCode}";
                        Log.Log(EventLogEntryType.Error, $"Update command returned exit code {process.ExitCode}. \n{fullData}");
                    }
                }

                // The server receives the command's own log file text, while the stdout and stderr
                // summary goes only to the event log.
                string agentLogData = "No log information available";
                if (File.Exists(logfile))
                    agentLogData = File.ReadAllText(logfile);

                if (isSuccess)
                {
                    this.UpdateResultLogger.LogResult(action.SubscriptionId, action.UpdateVersionId, "Okay", "Successful install.");
                }
                else
                {
                    // Every failure is thrown with summary MsiError and caught in UpdateCycle,
                    // which reports it, logs it and writes an issue file.
                    throw new UpdaterException(action.SubscriptionId, action.UpdateVersionId, "MsiError", agentLogData);
                }

            }
        }

        private void WaitOnProcesses(string application, UpdaterAction action)
        {
            // Each pass rebuilds the list of running processes that match the action's conflicting
            // processes. The first pass checks at once; later passes first warn and sleep 30
            // seconds. While conflicts remain, an issue file marked as still attempting is kept,
            // and the loop stops after the 10-minute limit.
            IEnumerable<ConflictingProcess> processesToWaitFor = action.ConflictingProcesses;
            bool anyConflictingProcesses = false;
            DateTime failTime = DateTime.Now + WAIT_FOR_PROCESS_EXIT;
            var processList = new LinkedList<Process>();
            do
            {
                if (anyConflictingProcesses)
                {
                    Log.Log(EventLogEntryType.Warning, "Cannot begin update due to conflicting processes running. Waiting for processes to exit...");
                    Thread.Sleep(PROCESS_RETRY_TIME);
                }
                anyConflictingProcesses = false;

                // Cleared on each pass, so the issue file disappears once the conflicts are gone.
                RemoveUpdateIssuesFile(application, action);

                processList.Clear();
                foreach (ConflictingProcess process in processesToWaitFor)
                {
                    // GetProcessesByName takes a name without extension, so "editor.exe" is
                    // searched as "editor"; everything after the first dot is dropped.
                    string processName = process.Process.Split('.')[0];
                    Log.DebugLog(EventLogEntryType.Information, "Checking for process " + processName);
                    foreach (Process p in Process.GetProcessesByName(processName))
                    {
                        processList.AddLast(p);
                    }
                }

                if (processList.Any())
                {
                    anyConflictingProcesses = true;
                    // Marked as still attempting, with the next check 30 seconds away.
                    CreateUpdateIssueFile(application, "Could not update because programs are in use.", action, processList, true, DateTime.Now + PROCESS_RETRY_TIME);
                }

            } while (anyConflictingProcesses && DateTime.Now < failTime);

            if (anyConflictingProcesses)
            {
                // The final issue file is no longer attempting and sets the next attempt one
                // CheckFrequency later; UpdateCycle leaves it in place for this summary.
                CreateUpdateIssueFile(application, "Could not update because programs are in use.", action, processList, false, DateTime.Now + CheckFrequency);
                var sb = new StringBuilder("Could not install update due to the following conflicting processes running:");
                foreach (ConflictingProcess process in processesToWaitFor)
                {
                    string processName = process.Process.Split('.')[0];
                    // Processes are queried again here, so the report lists what is running when
                    // the wait gives up, with PID, owner and start time.
                    Process[] processes = Process.GetProcessesByName(processName);
                    if (processes.Any())
                    {
                        sb.AppendLine("\n\n" + process.Process);
                        sb.AppendLine("=================");
                        foreach (Process p in processes)
                        {
                            string user = ProcessHelper.GetProcessUser(p);
                            sb.AppendLine($"PID: {p.Id}, OWNER: {user}, STARTED: {p.StartTime}");
                        }
                    }
                }
                throw new UpdaterException(action.SubscriptionId, action.UpdateVersionId, "ProcessWaitError", $"Conflicting processes found.\n{sb}");
            }
        }

        /// <summary>
        /// Issue files sit under the program's base directory, one file named after each
        /// application, so a new file replaces that application's previous one.
        /// </summary>
        private string UpdateIssueFolder => AppDomain.CurrentDomain.BaseDirectory + "\\UpdateIssues";

        private void RemoveUpdateIssuesFile(string application, UpdaterAction action)
        {
            string issuePath = UpdateIssueFolder + "\\" + application + ".json";
            if (File.Exists(issuePath))
            {
                try
                {
                    File.Delete(issuePath);
                }
                catch (Exception e)
                {
                    // A failed delete is logged and swallowed, so the update continues with the
                    // old file still in place.
                    Log.Log(EventLogEntryType.Warning, "Could not remove update issue file " + issuePath + ".\n" + e.Message + "\nStack Trace:\n" + e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Writes a JSON snapshot of why an application's update is blocked, including when it was
        /// attempted and when the next attempt is due. Conflicting processes are grouped by process
        /// name, with name, start time, pid and owner for each. Any failure, including IO, is
        /// logged as a warning and never thrown.
        /// </summary>
        private void CreateUpdateIssueFile(string application, string problemDescription, UpdaterAction action, IEnumerable<Process> conflictingProcesses, bool stillAttempting, DateTime nextAttemptTime)
        {
            string issuePath = UpdateIssueFolder + "\\" + application + ".json";
            try
            {
                // Create the directory if it does not exist.
                Directory.CreateDirectory(UpdateIssueFolder);
                var issue = new UpdateIssueFile
                {
                    Application = application,
                    DateTimeAttempted = DateTime.Now,
                    NextAttemptTime = nextAttemptTime,
                    StillAttempting = stillAttempting,
                    ProblemDescription = problemDescription
                };
                if (conflictingProcesses != null)
                {
                    foreach (Process proc in conflictingProcesses)
                    {
                        if (!issue.ConflictingProcesses.ContainsKey(proc.ProcessName))
                        {
                            issue.ConflictingProcesses[proc.ProcessName] = new List<IDictionary<string, string>>();
                        }
                        var procDict = new Dictionary<string, string>
                        {
                            ["name"] = proc.ProcessName,
                            ["start_time"] = proc.StartTime.ToString("yyyy-MM-ddTHH\\:mm\\:ss.fffffffzzz"),
                            ["pid"] = proc.Id.ToString(),
                            ["user"] = ProcessHelper.GetProcessUser(proc)
                        };
                        issue.ConflictingProcesses[proc.ProcessName].Add(procDict);
                    }
                }

                string contents = JsonConvert.SerializeObject(issue);
                File.WriteAllText(issuePath, contents);
            }
            catch (Exception e)
            {
                Log.Log(EventLogEntryType.Warning, "Could not create update issue file " + issuePath + ".\n" + e.Message + "\nStack Trace:\n" + e.StackTrace);
            }
        }

        private String GetLicenseKey()
        {
            // UpdateCycle caches this result in licenseKey.
            return LicenseRetriever.GetKey();
        }
    }
}
