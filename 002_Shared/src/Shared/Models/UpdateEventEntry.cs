/*
 * Turns an event log record into a display entry holding the record's first property text, its
 * creation time and a Good, Info or Bad rating.
 */
using System;
using System.Diagnostics.Eventing.Reader;

namespace GalneRo.Models
{
    public class UpdateEventEntry
    {
        public DateTime DateTime { get; set; }
        public string Content { get; set; }
        public EntryType EntryType { get; set; }

        public UpdateEventEntry(EventRecord e)
        {
            Content = e.Properties[0].Value.ToString();
            DateTime = e.TimeCreated.Value;

            // Only Warning level maps to Bad; every other level, errors included, becomes Info.
            // Callers may overwrite Content and EntryType afterwards.
            switch (e.Level)
            {
                case (byte)StandardEventLevel.Warning:
                   EntryType = EntryType.Bad;
                    break;
                default:
                   EntryType = EntryType.Info;
                    break;
            }
        }
    }
}
