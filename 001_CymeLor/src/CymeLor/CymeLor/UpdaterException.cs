/*
 * Exception for a failed update. Its data becomes Message and is the log text uploaded for it;
 * Summary classifies the failure and defaults to Error.
 */
using System;

namespace CymeLor
{
    public class UpdaterException : Exception
    {
        public string SubscriptionId { get; set; }
        public string UpdateVersionId { get; set; }
        public string Summary { get; set; }
        public UpdaterException(string subscriptionId, string updateVersionId, string summary = "Error", string data = "Unknown error") : base(data)
        {
            this.SubscriptionId = subscriptionId;
            this.UpdateVersionId = updateVersionId;
            this.Summary = summary;
        }
    }
}
