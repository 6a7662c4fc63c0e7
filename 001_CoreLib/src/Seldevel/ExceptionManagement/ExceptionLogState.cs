/*
 * Root JSON object of the log: one bundle per stack trace hash plus occurrence records.
 */
using System.Collections.Generic;

namespace Seldevel.ExceptionManagement
{
    public class ExceptionLogState
    {
        public List<ExceptionBundle> Bundles { get; set; } = new List<ExceptionBundle>();
        public List<ExceptionOccurrence> Occurrences { get; set; } = new List<ExceptionOccurrence>();
    }
}
