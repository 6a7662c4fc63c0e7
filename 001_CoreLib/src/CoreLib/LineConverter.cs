/*
 * Holds a StreamSet paired with a SummaryChangeType through two plain read-write properties with
 * no logic of their own; both keep their default values until set.
 */
using Seldevel.Model;

namespace CoreLib
{
    public class LineConverter
    {
        private StreamSet _streamInfo;
        private SummaryChangeType _changeType;

        public LineConverter()
        {

        }

        public StreamSet TargetItem
        {
            get { return _streamInfo; }
            set { _streamInfo = value; }
        }
        public SummaryChangeType Change
        {
            get { return _changeType; }
            set { _changeType = value; }
        }
    }
}
