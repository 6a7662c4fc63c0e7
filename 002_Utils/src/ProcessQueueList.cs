using System;
using System.Threading.Tasks;

namespace Utils
{
    public static class ProcessQueueList
    {
        /// <summary>
        /// sets result/exception of TaskCompletionSource based on Task results
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="inputTask"></param>
        /// <param name="tcs"></param>
        public static void CopyResultTo<T>(this Task<T> inputTask, TaskCompletionSource<T> tcs)
        {
            // The continuation runs only after inputTask has finished, so its status is normally
            // one of the three final states. Any other status is only logged and tcs is left
            // incomplete.
            inputTask.ContinueWith(tsk =>
                {
                    switch (tsk.Status)
                    {
                        case TaskStatus.Canceled:
                            // The Try methods are used so that a tcs already completed elsewhere
                            // does not throw.
                            tcs.TrySetCanceled();
                            break;
                        case TaskStatus.Faulted:
                            // Only the first inner exception is passed on; any others in the
                            // aggregate are dropped.
                            tcs.TrySetException(tsk.Exception.InnerException);
                            break;
                        case TaskStatus.RanToCompletion:
                            tcs.TrySetResult(tsk.Result);
                            break;
                        default:
                            Console.WriteLine(
                                    "ProcessQueueList.ExecuteSafelyWrapper.TryExecuteTask.ContinueWithStatus isn't supported: " +
                                    tsk.Status);
                            break;
                    }
                });
        }

        /// <summary>
        /// extension method to allow caller provide function to call on task fault. any exception will never be unhandled.
        /// </summary>
        /// <param name="task"></param>
        /// <param name="onErrorAction"></param>
        public static void LogExceptionIfFaulted(this Task task, Action<Exception> onErrorAction)
        {
            // Runs only when the task faults. Reading t.Exception marks the fault as observed even
            // when onErrorAction is null.
            task.ContinueWith(t =>
            {
                if (onErrorAction != null)
                    onErrorAction(t.Exception.InnerException);
            }, TaskContinuationOptions.OnlyOnFaulted);
        }
        /// <summary>
        /// Because of NotOnCanceled, the returned task is canceled when the input task is canceled,
        /// so awaiting it then throws.
        /// </summary>
        public static Task LogExceptionIfFaultedAndReturnTask(this Task task, Action<Exception> onErrorAction)
        {
            return task.ContinueWith(t =>
            {
                if (t.IsFaulted && onErrorAction != null)
                    onErrorAction(t.Exception.InnerException);
            }, TaskContinuationOptions.NotOnCanceled);
        }

        /// <summary>
        /// return task instead of just void method.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="task"></param>
        /// <param name="onErrorAction"></param>
        /// <returns></returns>
        public static async Task<T> HandleExceptionAndReturnTask<T>(this Task<T> task, Action<Exception> onErrorAction)
        {
            try
            {
                // Awaiting rethrows the first inner exception rather than an AggregateException.
                // Cancellation also lands in the catch.
                return await task;
            }
            catch (Exception e)
            {
                if (onErrorAction != null)
                    onErrorAction(e);
            }
            // Returned after any failure, so callers cannot tell a failure from a genuine default
            // result.
            return default(T);
        }

        /// <summary>
        /// sets result/exception of TaskCompletionSource based on results of an untyped Task
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="task"></param>
        /// <param name="tcs"></param>
        public static void ToQueryHeader<T>(this Task task, TaskCompletionSource<T> tcs)
        {
            // Forwards the outcome of an untyped task. A result is read only when the task's
            // runtime type exposes Result.
            task.ContinueWith(tsk =>
                {
                    switch (tsk.Status)
                    {
                        case TaskStatus.Canceled:
                            tcs.TrySetCanceled();
                            break;
                        case TaskStatus.Faulted:
                            tcs.TrySetException(tsk.Exception.InnerException);
                            break;
                        case TaskStatus.RanToCompletion:
                            try
                            {
                                // dynamic binds Result on the task's runtime type. If none is
                                // accessible, binding throws and default(T) is set instead.
                                dynamic dynResult = tsk;
                                object result = dynResult.Result;
                                
                                // A null result or one of another type yields default(T).
                                if (result is T)
                                    tcs.TrySetResult((T)result);
                                else
                                    tcs.TrySetResult(default(T));
                            }
                            catch {
                                tcs.TrySetResult(default(T));
                            }

                            break;
                        default:
                            Console.WriteLine(
                                    "ProcessQueueList.ExecuteSafelyWrapper.TryExecuteTask.ContinueWithStatus isn't supported: " +
                                    tsk.Status);
                            break;
                    }
                });
        }
    } 
}
