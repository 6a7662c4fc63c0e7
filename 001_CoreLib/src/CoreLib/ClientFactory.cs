/*
 * Pairs an object that reports progress and cancellation with a lazily started import task.
 * DeviceResolver fills in both, and the import runs only when ImportTask.Value is first read.
 */
using System;
using System.Threading.Tasks;
using Seldevel.Persistence;
using Seldevel.ViewModel;

namespace CoreLib
{
    public class ClientFactory
    {
        private FunctionFactory importOperation = null;
        public FunctionFactory ImportOperation { get => importOperation; set => importOperation = value; }

        // async state

        private Lazy<Task<DatabaseAttribute>> importTask = null;
        /// <summary>
        /// Lazy, so the import starts only on first access to Value, and every later read gets the
        /// same task.
        /// </summary>
        public Lazy<Task<DatabaseAttribute>> ImportTask { get => importTask; set => importTask = value; }
    }
}
