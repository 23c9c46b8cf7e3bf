/*
 * One sent message in the history file; new instances get a 32-hex-digit Id and local time.
 */
using System;

namespace Altalix.Core.Storage
{
    public class SentItem
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("n");

        public string ToEmail { get; set; } = "";
        public string Subject { get; set; } = "";
        public string Body { get; set; } = "";

        public DateTime SentAt { get; set; } = DateTime.Now;
        public string? AttachmentFilePath { get; set; }
        public string? AttachmentFileName { get; set; }
        /// <summary>
        /// Time in the culture's short date-time form, then recipient and subject.
        /// </summary>
        public string DisplayLine => $"{SentAt:g} | {ToEmail} | {Subject}";

        public override string ToString() => DisplayLine;
    }
}
