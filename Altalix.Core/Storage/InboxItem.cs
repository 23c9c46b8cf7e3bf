/*
 * One received message as kept in the inbox JSON; new instances get a fresh 32-hex-digit Id and
 * the local time.
 */
using System;

namespace Altalix.Core.Storage
{
    public class InboxItem
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("n");

        public string FromUser { get; set; } = "";
        public string FromEmail { get; set; } = "";

        public string SubjectHint { get; set; } = "";
        public string Body { get; set; } = "";

        public DateTime ReceivedAt { get; set; } = DateTime.Now;
        public string? AttachmentFilePath { get; set; }
        public string? AttachmentFileName { get; set; }
        /// <summary>
        /// Uses FromEmail, falling back to FromUser when it is blank, after the short culture
        /// date-time.
        /// </summary>
        public string DisplayLine =>
            $"{ReceivedAt:g} | {(!string.IsNullOrWhiteSpace(FromEmail) ? FromEmail : FromUser)} | {SubjectHint}";

        public override string ToString() => DisplayLine;
    }
}
