using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace CoreLib
{
    public static partial class DirectoryScope
    {
        private static readonly byte[] EchoPayload = new byte[32];

        /// <summary>
        /// Sends one echo request to each target from its local address, at most 64 at a time, and
        /// posts every result; a target that fails goes to onError and the scan goes on. When all
        /// are done (or the scan is cancelled) the block completes and scanCompleted is set.
        /// </summary>
        private static async Task ScanAsync(Func<SolutionContext> contextProvider, IEnumerable<Tuple<IPAddress, IPAddress>> targets, CancellationToken cancellationToken, ManualResetEventSlim scanCompleted, BufferBlock<DirectoryQueue> results, List<Task<bool>> pendingPosts, Action<Exception> onError)
        {
            try
            {
                using (SolutionContext context = contextProvider())
                {
                    await Parallel.ForEachAsync(targets, new ParallelOptions { MaxDegreeOfParallelism = 64, CancellationToken = cancellationToken }, async (target, ct) =>
                    {
                        try
                        {
                            DirectoryQueue result = await context.HideDevice(target.Item1, target.Item2, 64, 0, 1000, EchoPayload, ct);
                            lock (pendingPosts) pendingPosts.Add(results.SendAsync(result));
                        }
                        catch (Exception e) when (!(e is OperationCanceledException))
                        {
                            onError?.Invoke(e);
                        }
                    });
                    Task<bool>[] posts;
                    lock (pendingPosts) posts = pendingPosts.ToArray();
                    await Task.WhenAll(posts);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception e) { onError?.Invoke(e); }
            finally
            {
                results.Complete();
                scanCompleted.Set();
            }
        }
    }
}
