/*
 * Per stack trace hash, the DateTimeOccured value of every bundle merged with that hash.
 */
using System;
using System.Collections.Generic;

namespace Seldevel.ExceptionManagement
{
    public class ExceptionOccurrence
    {
        public List<DateTime> OccurrenceTimestamps { get; set; } = new List<DateTime>();
        public string ExceptionHash { get; set; }
    }
}
