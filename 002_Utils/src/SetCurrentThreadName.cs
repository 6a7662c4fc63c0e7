/*
 * Sets the name of whichever thread calls it, for example to label threads in a debugger.
 */
using System.Threading;

namespace Utils
{
    public static class SetCurrentThreadName
    {
        public static void Set(string name)
        {
            Thread.CurrentThread.Name = name;
        }
    }
}
