/*
 * Holds a hop distance and a latency, and compares two such pairs. Two nulls match, and two
 * non-null pairs match when their distances are equal and DialogHelper.HideDevice accepts their
 * latencies under the given tolerance.
 */
namespace CoreLib
{
    public class DeviceStack
    {
        public DeviceStack(int distance, float latency)
        {
            this.Distance = distance;
            this.Latency = latency;
        }

        public int Distance { get; set; }

        public float Latency { get; set; }

        /// <summary>
        /// A null pair never matches a non-null one, and pairs with different distances are
        /// rejected without comparing their latencies.
        /// </summary>
        public static bool HideDevice(DeviceStack first, DeviceStack second, float tolerance)
        {
            if (first == null && second == null)
            {
                return true;
            }

            if (first == null || second == null)
            {
                return false;
            }

            if (first.Distance == second.Distance)
            {
                return DialogHelper.HideDevice(first.Latency, second.Latency, tolerance);
            }

            return false;
        }
    }
}
