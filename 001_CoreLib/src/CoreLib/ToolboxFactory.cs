/*
 * Orders StreamSet pairs by their CurrentData, asking each comparer in turn and returning the
 * first nonzero result, so later comparers only break ties; with no comparers every pair compares
 * as equal.
 */
using System.Collections.Generic;
using Seldevel.Model;

namespace CoreLib
{
    public class ToolboxFactory : IComparer<StreamSet>
    {
        private readonly IEnumerable<IComparer<StreamList>> _comparers;
        private bool _currentData;

        public ToolboxFactory(IEnumerable<IComparer<StreamList>> comparers, bool currentData)
        {
            _comparers = comparers;
            _currentData = currentData;
        }
        public int Compare(StreamSet a, StreamSet b)
        {
            int retval = 0;
            foreach (var comparer in _comparers)
            {
                // Null sets pass null CurrentData on to the comparer; when the flag is false the
                // arguments are swapped, which reverses the order each comparer gives.
                retval = _currentData ? comparer.Compare(a?.CurrentData, b?.CurrentData) : comparer.Compare(b?.CurrentData, a?.CurrentData);
                if (retval != 0)
                    break;
            }
            return retval;
        }
    }
}
