/*
 * Works out how a program's automatic updates are going on this machine by combining several local
 * and remote sources. GetUpdateSummary first checks that one of the two updater services exists.
 * It then gathers the last day's updater event log entries, any problem report in an UpdateIssues
 * folder, the available version from the update endpoint and the installed file version, and picks
 * one status from them. The license file is read once and kept in a static field for the life of
 * the process, and the remote version query depends on it. Several readers swallow or convert
 * their own failures so that a summary can still be built.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Provider;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using Newtonsoft.Json;
using GalneRo.Models;

namespace GalneRo.Services
{
    public static class UpdateSummaryService
    {
        /// <summary>
        /// Cached license text. It stays null until a non-empty license file is found, so a failed
        /// search is repeated on every read.
        /// </summary>
        private static string _updaterLicense;

        public static string UpdaterLicense
        {
            get
            {
                try
                {
                    if (_updaterLicense != null)
                        return _updaterLicense;

                    // Every folder is checked even after a hit, so when both hold a non-empty
                    // license the later folder's text wins.
                    foreach (var folder in UpdaterFolders)
                    {
                        var licFile = folder + @"\license";

                        if(!File.Exists(licFile))
                            continue;

                        var license = File.ReadAllText(licFile);

                        if (!string.IsNullOrEmpty(license))
                            _updaterLicense = license;
                    }
                    return _updaterLicense;
                }
                catch (Exception e)
                {
                    // Any I/O failure is rewrapped as a ProviderException, which
                    // GetUpdateInformation catches like any other exception.
                    throw new ProviderException("Could not read updater license file.", e);
                }
            }
        }

        public static UpdateSummary GetUpdateSummary(string program, bool debug = false)
        {
            var summary = new UpdateSummary();

            // When neither updater service exists this is a default ServiceStatus with
            // ServiceInstalled false.
            var updaterService = UpdaterInstalled();

            if (updaterService.ServiceInstalled)
            {
                // All four sources are gathered before the running check, so a stopped service
                // still yields events, the issue report and both versions.
                summary.UpdateEvents = GetUpdateEventEntries(debug, out var incompleteUpdate);
                summary.UpdateIssueFile = GetUpdateIssueFile(program);
                summary.AvailableVersion = GetUpdateInformation(program)?.Version;
                // Throws for the second program name handled in GetCurrentVersion, and nothing in
                // this method catches it.
                summary.CurrentVersion = GetCurrentVersion(program);

                if (updaterService.Status != ServiceControllerStatus.Running)
                {
                    summary.Status = UpdateSummary.UpdateStatus.UpdateNotRunning;
                    return summary;

                }

                // Precedence: an issue report outranks any version comparison. After that,
                // differing versions mean Updating when the event log shows unfinished work and
                // ReadyToUpdate otherwise, and matching versions mean UpToDate. Two null versions
                // also compare equal and give UpToDate.
                if (summary.UpdateIssueFile != null)
                {
                    if (summary.UpdateIssueFile.StillAttempting)
                    {
                        summary.Status = UpdateSummary.UpdateStatus.UpdatingButError;
                    }
                    else
                    {
                        summary.Status = UpdateSummary.UpdateStatus.Error;
                    }
                }
                else if (summary.AvailableVersion != summary.CurrentVersion)
                {
                    if (incompleteUpdate)
                    {
                        summary.Status = UpdateSummary.UpdateStatus.Updating;
                    }
                    else
                    {
                        summary.Status = UpdateSummary.UpdateStatus.ReadyToUpdate;
                    }
                }
                else
                    summary.Status = UpdateSummary.UpdateStatus.UpToDate;
            }
            else
            {
                summary.Status = UpdateSummary.UpdateStatus.NoUpdater;
            }

            return summary;
        }


        /// <summary>
        /// Reads the file version of the executable for the one supported program name; any other
        /// name, or a missing file, gives null.
        /// </summary>
        private static string GetCurrentVersion(string program)
        {
            string file;
            string version = null;

            switch (program)
            {
                case "FuseDocsApp":
                    file = AppFile;
                    break;

                case "FuseDocsRibbon":
                    throw new Exception("FuseDocsRibbon is not supported.");
                default:
                    file = null;
                    break;
            }

            if (file != null && File.Exists(file))
            {
                var versionFile = FileVersionInfo.GetVersionInfo(file);
                version = versionFile.FileVersion;
            }

            return version;
        }


        public static UpdateInformation GetUpdateInformation(string program)
        {
            try
            {
                var clientFactory = new RestClientFactory();
                var endpointLocator = new EndpointLocator(clientFactory);
                // The license text comes from UpdaterLicense, and the reply body is expected to be
                // JSON with a version key.
                var response = new EndpointQuerier(clientFactory, endpointLocator).GetUpdateInfo(UpdaterLicense);

                var updateInformation = new JavaScriptSerializer().
                    Deserialize<UpdateInformation>(response.Content);

                // Whether the parse yields null or any step throws, the method still returns an
                // object, with an error message in Version instead of a version number.
                if (updateInformation == null)
                {
                    return new UpdateInformation { Version = "Error - Could not get the available product version information." };
                }

                return updateInformation;
            }
            catch (Exception e)
            {
                return new UpdateInformation { Version = "Error - " + e.Message };
            }
        }


        /// <summary>
        /// Picks the first of the two named services, in list order, whose Status can be read.
        /// Reading Status throws for a service that is not installed, and the lambda turns that
        /// into false. Returns null when neither service exists.
        /// </summary>
        public static ServiceController GetInstallerService()
        {
            var fuseServices = new List<ServiceController> { new ServiceController("DALTETECUpdater"), new ServiceController("CymeLor") };

            return fuseServices.FirstOrDefault(sc =>
            {
                try
                {
                    var status = sc.Status;
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            });

        }

        public static ServiceStatus UpdaterInstalled()
        {
            var fuseService = GetInstallerService();

            if (fuseService == null)
                return new ServiceStatus();

            return new ServiceStatus { Status = fuseService.Status, ServiceInstalled = true };
        }

        public class ServiceStatus
        {
            public bool ServiceInstalled { get; set; }
            public ServiceControllerStatus Status { get; set; }
        }

        /// <summary>
        /// Exit code strings in the form the parsing below produces, trailing period included, that
        /// lead to the restart message.
        /// </summary>
        static readonly List<string> RestartCodes = new List<string> { "1061.", "3010." };

        /// <summary>
        /// Fixed install paths, searched in this order for the license file and for the
        /// UpdateIssues folder.
        /// </summary>
        public static List<string> UpdaterFolders { get; } = new List<string>()
        {
            @"C:\Program Files (x86)\TaldeLor\DALTETECUpdater",
            @"C:\Program Files (x86)\FuseWorks\CymeLor"
        };

        static string AppFolder { get; } = @"C:\Program Files (x86)\TaldeLor\FuseDocsApp";
        static string AppFile { get; } = AppFolder + @"\FuseDocsApp.exe";

        private static UpdateIssueFile GetUpdateIssueFile(string program)
        {
            UpdateIssueFile updateIssueFile = null;

            // The report file is named after the program, so a program named X is read from
            // UpdateIssues\X.json; an unreadable or malformed file is treated as absent.
            var folder = GetUpdaterIssueFolder();
            
            if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
            {
                if (File.Exists(folder + "\\" + program + ".json"))
                {
                    try
                    {
                        var fileContents = File.ReadAllText(folder + "\\" + program + ".json");
                        updateIssueFile = JsonConvert.DeserializeObject<UpdateIssueFile>(fileContents);
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }

            return updateIssueFile;
        }

        /// <summary>
        /// Returns the UpdateIssues subfolder of the first updater folder where it exists, or null.
        /// </summary>
        private static string GetUpdaterIssueFolder()
        {
            foreach (var updaterFolder in UpdaterFolders)
            {
                var folder = updaterFolder + @"\UpdateIssues";

                if (!Directory.Exists(folder))
                    continue;

                return folder;
            }

            return null;
        }

        public static IEnumerable<UpdateEventEntry> GetUpdateEventEntries(bool debug, out bool incompleteUpdate)
        {
            // Entries from both updater sources are merged and sorted oldest first, and the
            // incomplete flag is true if either source sets it.
            var daltetecLines = GetUpdateEventEntries(debug, "DALTETECUpdater", out var daltetecIncompleteUpdate);
            var fwLines = GetUpdateEventEntries(debug, "CymeLor", out var fwIncompleteUpdate);

            incompleteUpdate = daltetecIncompleteUpdate | fwIncompleteUpdate;

            return daltetecLines.Union(fwLines).OrderBy(x => x.DateTime);
        }

        private static IEnumerable<UpdateEventEntry> GetUpdateEventEntries(bool debug, string updaterName, out bool incompleteUpdate)
        {
            var eventLinesList = new LinkedList<UpdateEventEntry>();
            incompleteUpdate = false;
            var updateCompleted = false;
            // XPath filter on the Application log that keeps events whose provider is the given
            // updater name and whose creation time falls within 86400000 ms, that is, the last 24
            // hours.
            var settings = "<QueryList>" +
                           "  <Query Id=\"0\" Path=\"Application\">" +
                           "    <Select Path=\"Application\">" +
                           "        *[System[Provider/@Name=\""+updaterName+"\" and" +
                           "        TimeCreated[timediff(@SystemTime) &lt;= 86400000]]]" +
                           "    </Select>" +
                           "  </Query>" +
                           "</QueryList>";
             // Newest events are read first, and the incomplete-update logic below depends on that
             // order.
             var query = new EventLogQuery("Application", PathType.LogName, settings)
             {
                 ReverseDirection = true
             };
             try
             {
                 using (var eventLogReader = new EventLogReader(query))
                 {
                     // Reads at most 100 events; ReadEvent returns null once results run out, and
                     // those iterations are skipped.
                     for (var i = 0; i < 100; i++)
                     {

                         var eventInstance = eventLogReader.ReadEvent();

                         if (eventInstance == null)
                             continue;
                        
                         // Because reading runs newest first, an "actions to process" event counts
                         // as unfinished work only if it is newer than the latest success event.
                         if (eventInstance.Properties[0].Value.ToString().Contains("actions to process "))
                         {
                             if (!updateCompleted)
                             {
                                 incompleteUpdate = true;
                             }
                         }

                         // Success events are always kept; outside debug mode their text is
                         // replaced by a short install message rated Good.
                         if (eventInstance.Properties[0].Value.ToString().StartsWith("Update command returned successful"))
                         {
                            if (!debug)
                            {
                                var entry = new UpdateEventEntry(eventInstance)
                                {
                                    Content = "FuseDocs successfully installed.",
                                    EntryType = EntryType.Good
                                };

                                eventLinesList.AddLast(entry);
                            }
                            else
                            {
                                eventLinesList.AddLast(new UpdateEventEntry(eventInstance));
                            }

                            updateCompleted = true;
                         }
                         else if (!debug && eventInstance.Properties[0].Value.ToString().StartsWith("Update command returned exit code "))
                         {
                             // Takes the first line after the fixed prefix and trims it, so
                             // "Update command returned exit code 3010." gives "3010.", which
                             // matches RestartCodes.
                             var errorCode = eventInstance.Properties[0].Value.ToString().Split('\n')[0]
                                 ?.Substring("Update command returned exit code ".Length).Trim();

                             // A restart code produces a message asking for a reboot, and any
                             // other code produces a message quoting the code for support.
                             if (RestartCodes.Contains(errorCode))
                             {

                                 var entry = new UpdateEventEntry(eventInstance)
                                 {
                                     Content =
                                         "FuseDocs could not install\n\nWindows error code = (Machine Restarted Required)\n\nPlease restart your machine and try again. (Code=" +
                                         errorCode + ")",
                                     EntryType = EntryType.Bad
                                 };

                                 eventLinesList.AddLast(entry);
                             }
                             else
                             {
                                 var entry = new UpdateEventEntry(eventInstance)
                                 {
                                     Content =
                                         "FuseDocs could not install - please contact support at support@updates.example and quote install error code " +
                                         errorCode,
                                     EntryType = EntryType.Bad
                                 };

                                 eventLinesList.AddLast(entry);
                             }
                         }
                         else if (debug || (!eventInstance.Properties[0].Value.ToString().StartsWith("DEBUG") && !eventInstance.Properties[0].Value.ToString().ToUpper().Contains("VERBOSE")))
                         {
                             // In debug mode this branch keeps all remaining events unchanged,
                             // exit code events included; otherwise it drops entries that start
                             // with DEBUG or contain VERBOSE in any letter case.
                             eventLinesList.AddLast(new UpdateEventEntry(eventInstance));
                         }

                     }
                 }
             }
             catch
             {
                 // ignored
             }

             // Any failure while querying or reading, such as a missing log or an event without
             // properties, ends reading quietly and returns the entries gathered so far.
             return eventLinesList;
        }
    }
}
