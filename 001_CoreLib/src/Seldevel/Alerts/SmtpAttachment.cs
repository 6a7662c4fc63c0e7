/*
 * Pairs an attachment file name with the stream that holds its data.
 */
using System.IO;

namespace Seldevel.Alerts
{
    public class SmtpAttachment
    {
        public string FileName { get; set; }

        public Stream DataStream { get; set; }
    }
}
