/*
 * Wraps a list of column display states in a read-only view that reflects later changes to the
 * underlying list.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Seldevel.ViewModel;

namespace CoreLib
{
    public class CommandList : ReadOnlyCollection<ColumnDisplayState>
    {
        public CommandList(IList<ColumnDisplayState> list) : base(list) { }
    }
}
