namespace CoreLib
{
    using System.Threading.Tasks;

    internal sealed class FunctionStream
    {
        /// <summary>
        /// Allocates a Task array of the given length with every slot null.
        /// </summary>
        internal static Task[] HideDevice(int length)
        {
            return new Task[length];
        }
    }
}
