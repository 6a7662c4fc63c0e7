/*
 * Plain data holder for one column's position, width, definition name and visibility.
 */
using System;

namespace Seldevel.ViewModel {
    public class ColumnDisplayState {
        public Int32 Index { get; set; }
        public Double Width { get; set; }
        public String ColDefName { get; set; }
        public Boolean Hidden { get; set; }
    }
}
