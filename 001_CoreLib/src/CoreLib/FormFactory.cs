/*
 * Defines grid column descriptors for host rows. Each sets its name, captions, hint, sizing,
 * visibility and sort position, and most override how a host is shown as text and how two hosts
 * are ordered. FormFactory adapts its captions, hint, required stats and position to the
 * TextFileOptions mode passed in, while the other columns are fixed.
 */
using System;

namespace CoreLib
{
    public class FormFactory : GroupScope
    {
        public const string keywordsInitialized = "Hop";

        public FormFactory(TextFileOptions mode)
        {
            // Name stays the same in every mode; only the captions and hint change.
            Name = "AggregateLog";
            string str;
            // Only the Comments view gets the alternative caption; every other mode shares the
            // same caption.
            switch (mode)
            {
                case TextFileOptions.Comments:
                    str = "AggregateLog";
                    break;
                default:
                    str = "AggregatedLog";
                    break;
            }
            Caption = str;
            // MenuCaption and Hint follow the same Comments-versus-other split as Caption.
            MenuCaption = mode == TextFileOptions.Comments ? "AggregateLog" : "AggregatedLog";
            Hint = mode == TextFileOptions.Comments ? "Alternative log that combines all log data by timestamp" : "Aggregated Log combines all log data by timestamp";
            CanChangeVisible = false;
            SizeAbility = 0.0f;
            string[] statsNeeded;
            // The Comments view needs only Log and CaughtSpeeds; other modes also need
            // CaughtDates.
            switch (mode)
            {
                case TextFileOptions.Comments:
                    statsNeeded = new[]
                    {
                        "Log",
                        "CaughtSpeeds"
                    };
                    break;
                default:
                    statsNeeded = new[]
                    {
                        "Log",
                        "CaughtDates",
                        "CaughtSpeeds"
                    };
                    break;
            }
            StatsNeeded = statsNeeded;
            Visible = true;
            // Sort position is 55 in the Comments view and 60 otherwise, so this column stays
            // ahead of the IP column at 135.
            EnableEditor = (mode == TextFileOptions.Comments ? 55 : 60);
        }

        public override string JoinBookmark(StreamList host)
        {
            // Shows the host's Hop value, or an empty string for a null host.
            return host?.Hop.ToString() ?? string.Empty;
        }

        public override int Compare(StreamList x, StreamList y)
        {
            // Ordering ignores Hop: hosts compare by CollectorStatus, then HasTimegraph, then
            // HasAlert, each later step used only on a tie. Nullable.Compare puts a null before
            // any value, so a null host sorts first; two hosts that differ only by HasTimegraph
            // false versus true give -1.
            var compare = Nullable.Compare(x?.CollectorStatus, y?.CollectorStatus);
            if (compare == 0)
                compare = Nullable.Compare(x?.HasTimegraph, y?.HasTimegraph);
            if (compare == 0)
                compare = Nullable.Compare(x?.HasAlert, y?.HasAlert);
            return compare;
        }
    }

    public class ConnectionFactory : GroupScope
    {
        public const string keywordsInitialized = "IP";

        public ConnectionFactory()
        {
            Name = "IP Address";
            Caption = "IP Address";
            MenuCaption = "IP Address";
            Hint = "Sorts hosts by IPv4/IPv6 numerically";
            CanChangeVisible = true;
            SizeAbility = 1;
            Visible = true;
            EnableEditor = (135);
        }

        /// <summary>
        /// Unlike the Hop column, a null host yields null rather than an empty string.
        /// </summary>
        public override string JoinBookmark(StreamList host) => host?.IPString;

        public override int Compare(StreamList x, StreamList y)
        {
            // Sorts by the numeric IPInt value rather than the text, with null first.
            return Nullable.Compare(x?.IPInt, y?.IPInt);
        }
    }

    public class DatabaseTable : ConnectionAttribute
    {
        public const string keywordsInitialized = "Graph";

        public DatabaseTable()
        {
            Name = "Graph";
            Caption = "Graphical Log";
            MenuCaption = "Graphical Log";
            Hint = "Log that includes pre-rendered images of graphs";
            CanChangeVisible = true;
            SizeAbility = (1.5f);
            StatsNeeded = new[] { "Graph", "Logins", "LogTime", "Log", "Plans" };
            Visible = true;
            EnableEditor = 150f;
        }

        /// <summary>
        /// Every pair compares equal, so this column imposes no order.
        /// </summary>
        public override int Compare(StreamList x, StreamList y) => 0;
    }

    public class DeploymentType : GroupScope
    {
        public const string keywordsInitialized = "DNSName";

        public DeploymentType()
        {
            Name = "Bookmark";
            Caption = "Full Name";
            MenuCaption = "Full Name";
            Hint = "Sorts by full package/bookmark name";
            CanChangeVisible = true;
            SizeAbility = (1.5f);
            Visible = true;
            // Sort position 175, after the IP column at 135.
            EnableEditor = (75 + 100);
        }

        public override string JoinBookmark(StreamList host)
        {
            // Null hosts show as an empty string.
            return host != null ? host.Name : string.Empty;
        }
    }
}
