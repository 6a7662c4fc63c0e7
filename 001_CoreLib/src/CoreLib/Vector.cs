/*
 * Holds a byte array, kept and returned as given, alongside a list of actions copied at
 * construction. HideDevice runs every action in order even after failures, then rethrows a lone
 * failure directly or wraps two or more in one AggregateException in run order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CoreLib
{
    public class Vector
    {
        private readonly byte[] zipData;
        private readonly List<Action> actions = new List<Action>();

        public Vector(byte[] zipData, IEnumerable<Action> actions)
        {
            this.zipData = zipData;
            this.actions.AddRange(actions);
        }

        public byte[] ZipData
        {
            get { return zipData; }
        }

        public void HideDevice()
        {
            var errors = new List<Exception>();
            foreach (Action action in actions)
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    errors.Add(ex);
                }
            }

            if (errors.Count == 1)
            {
                throw errors.First();
            }

            if (errors.Any())
            {
                throw new AggregateException(errors);
            }
        }
    }
}
