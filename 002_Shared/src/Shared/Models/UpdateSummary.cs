/*
 * Snapshot of an updater's state for one program: an overall status plus the event entries, issue
 * report and available and installed version strings it was derived from.
 */
using System.Collections.Generic;

namespace GalneRo.Models
{
    public class UpdateSummary
    {
        public enum UpdateStatus
        {
            NoUpdater,
            UpToDate,
            ReadyToUpdate,
            Updating,
            UpdatingButError,
            Error,
            UpdateNotRunning
        }

        public UpdateStatus Status { get; set; }
        public IEnumerable<UpdateEventEntry> UpdateEvents { get; set; }
        public UpdateIssueFile UpdateIssueFile { get; set; }
        public string AvailableVersion { get; set; }
        public string CurrentVersion { get; set; }
    }
}
