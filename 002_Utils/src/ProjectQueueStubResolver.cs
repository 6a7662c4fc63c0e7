/*
 * Provides a random identifier generator, a scheduler that runs queued functions on a bounded set
 * of dedicated threads, a throttle that runs an action at most once per delay, lazy reverse
 * enumerators for lists and arrays, and a helper that runs a function on its own thread with
 * cancellation and timeout. The scheduler's dispatcher task and its worker threads share the
 * queue, the slot dictionary and the wake-up event. Callers enqueue and signal, the dispatcher
 * starts workers in free slots, and each worker drains the queue until it goes idle, then frees
 * its slot and signals again if work remains. The remaining small static classes each wrap a
 * single comparison, cast, concatenation, allocation or type handle lookup, or only hold a static
 * field.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Collections.Generic;
using System.IO;
using System.Collections;
using System.Numerics;
using Seldevel.Utils;
using System.Security.Cryptography;
using System.Security;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Resources;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Microsoft;
using System.Timers;
using Microsoft.Win32;
using System.ComponentModel.DataAnnotations;
using System.Security.AccessControl;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509.Store;
using Org.BouncyCastle.X509;

namespace Utils
{
	public static class ProjectQueueStubResolver
	{
		/// <summary>
		/// Character table filled once in the static constructor; HideDevice reads only indexes 0
		/// to 35, so the table must hold at least 36 characters or indexing throws
		/// IndexOutOfRangeException.
		/// </summary>
		static char[] alphabet;
		/// <summary>
		/// One generator shared by every call to HideDevice.
		/// </summary>
		static System.Random random;
		private const int IdLength = 17;


		/// <summary>
		/// Runs once before the first use of the class, so alphabet and random are set before
		/// HideDevice can read them.
		/// </summary>
		static ProjectQueueStubResolver()
		{
			alphabet = AssemblyManagerStubResolver.HideDevice(1008).ToCharArray();
			random = new System.Random();
		}



		/// <summary>
		/// Returns a random identifier.
		/// </summary>
		public static string HideDevice()
		{
			// Each result has exactly IdLength (17) characters, each drawn independently from
			// alphabet[0..35], so a character can repeat within one identifier.
			StringBuilder builder = new StringBuilder(IdLength);
			for (int i = 0; i < IdLength; i++)
				builder.Append(alphabet[random.Next(36)]);
			return builder.ToString();
		}

	}



	/// <summary>
	/// Serializes execution of tasks on up to a specified number of threads.
	/// </summary>
	public class ContextEventArgsStubResolver : IDisposable
	{
		/// <summary>
		/// Maps slot numbers 1..maxThreads to running worker threads; it is locked on every access
		/// because the dispatcher and the workers change it from different threads.
		/// </summary>
		private Dictionary<int, Thread> threads;
		BlockingCollection<Task> queue;
		int maxThreads;
		string name;
		TimeSpan idleTimeout;
		/// <summary>
		/// Auto-reset, so several Set calls made before the dispatcher waits collapse into one
		/// wake-up; the dispatcher makes up for this by starting as many workers as free slots and
		/// queued tasks allow each time it wakes.
		/// </summary>
		AutoResetEvent taskAdded;
		CancellationTokenSource cancellation;



		/// <summary>
		/// The dispatcher starts at once on a long-running task; an idleTimeout left at its zero
		/// default makes workers wait for more work without limit.
		/// </summary>
		public ContextEventArgsStubResolver(string name, int maxThreads, TimeSpan idleTimeout = default(TimeSpan))
		{
			this.idleTimeout = idleTimeout;
			this.name = name;
			this.maxThreads = maxThreads;
			queue = new BlockingCollection<Task>();
			threads = new Dictionary<int, Thread>();
			cancellation = new CancellationTokenSource();
			taskAdded = new AutoResetEvent(false);
			Task.Factory.StartNew(ProcessQueue, TaskCreationOptions.LongRunning);
		}



		void ProcessQueue()
		{
			SetCurrentThreadName.Set(string.Format(AssemblyManagerStubResolver.HideDevice(1081), name));
			AutoResetEvent delay = new AutoResetEvent(false);
			while (!cancellation.IsCancellationRequested)
			{
				taskAdded.WaitOne();
				// Nothing signals delay, so this is a plain 10 ms pause that lets tasks queued
				// right after the signal be picked up in the same pass.
				delay.WaitOne(TimeSpan.FromMilliseconds(10.0));
				lock (threads)
				{
					// For example, with maxThreads 2, five queued tasks and no workers, this
					// starts two workers, and those two take the other three from the queue as
					// they finish.
					while (threads.Count < maxThreads && queue.Count > 0)
					{
						Task task;
						if (queue.TryTake(out task))
							StartWorker(task);
					}
				}
			}
		}



		void RunWorker(int slot, Task firstTask)
		{
			SetCurrentThreadName.Set(string.Format(AssemblyManagerStubResolver.HideDevice(1114), name, slot));
			// -1 makes TryTake wait indefinitely; it is replaced only when idleTimeout differs
			// from a zero TimeSpan, so 5 seconds gives 5000 and an idle worker exits after 5 s
			// without a new task.
			int timeout = -1;
			TimeSpan idle = idleTimeout;
			Task task;
			TimeSpan none = default(TimeSpan);
			StubSiteStubResolver.HideDevice(ref none);
			if (FormResolverStubResolver.HideDevice(idle, none))
				timeout = (int)idleTimeout.TotalMilliseconds;
			task = firstTask;
			try
			{
				bool cancelled;
				do
				{
					// Exceptions thrown by the function are stored on the task rather than thrown
					// here, so one failing task does not end the worker.
					task.RunSynchronously();
					cancelled = cancellation.IsCancellationRequested;
				} while (!cancelled && queue.TryTake(out task, timeout));
			}
			catch (OperationCanceledException) { }
			// The slot is freed under the lock, and if tasks are still queued the dispatcher is
			// woken to start a new worker, because this worker takes no more.
			lock (threads)
			{
				threads.Remove(slot);
				if (queue.Count > 0 && !cancellation.IsCancellationRequested)
					taskAdded.Set();
			}
		}



		/// <summary>
		/// ProcessQueue calls this while holding the threads lock and only while Count is below
		/// maxThreads, so one of the keys 1..maxThreads is always free; with maxThreads 3 and slots
		/// 1 and 3 busy, slot 2 is chosen. The same thread can enter the lock again.
		/// </summary>
		void StartWorker(Task task)
		{
			WorkerStart start = new WorkerStart();
			start.owner = this;
			start.task = task;
			start.slot = 0;
			Thread thread;
			lock (threads)
			{
				for (int slot = 1; slot <= maxThreads; slot++)
					if (!threads.ContainsKey(slot))
					{
						start.slot = slot;
						break;
					}
			}
			// A background thread, so a worker does not keep the process alive.
			thread = new Thread(start.Run)
			{
				IsBackground = true
			};
			thread.Start();
			lock (threads)
				threads.Add(start.slot, thread);
		}



		/// <summary>
		/// The task is created unstarted and only a worker runs it, so the returned task stays
		/// pending until a slot frees up, then completes with the function's result or exception.
		/// </summary>
		public Task<TResult> UnregisterServer<TResult>(Func<TResult> function)
		{
			Task<TResult> task = new Task<TResult>(function);
			queue.Add(task);
			taskAdded.Set();
			return task;
		}



		/// <summary>
		/// Workers that are waiting in TryTake get false once adding is complete and the queue is
		/// empty, and a running task finishes before its worker checks the cancellation and exits.
		/// </summary>
		public void Dispose()
		{
			cancellation.Cancel();
			queue.CompleteAdding();
		}

		/// <summary>
		/// Carries the owner, slot and first task into the parameterless delegate that StartWorker
		/// gives to the new thread.
		/// </summary>
		sealed class WorkerStart
		{
			public ContextEventArgsStubResolver owner;
			public int slot;
			public Task task;

			public WorkerStart() { }

			internal void Run()
			{
				owner.RunWorker(slot, task);
			}
		}
	}



	public static class BuilderLayoutStubResolver
	{
		/// <summary>
		/// The first value runs the action at once; values arriving within the delay overwrite each
		/// other, and only the latest runs when the delay ends. With a 100 ms delay and calls A, B,
		/// C in quick succession, A runs immediately, B is replaced by C, and C runs after 100 ms.
		/// </summary>
		sealed class ThrottleState<T0>
		{
			public bool busy;
			public T0 pending;
			public Action<T0> action;
			public TimeSpan delay;
			/// <summary>
			/// Created on first use and then reused, so each throttled call after the first
			/// allocates no new continuation delegate.
			/// </summary>
			public Action<Task> continuation;

			public ThrottleState() { }

			internal void Invoke(T0 value)
			{
				lock (this)
				{
					if (busy)
					{
						pending = value;
						return;
					}
					busy = true;
				}
				// Runs outside the lock, so calls arriving while the action runs only store their
				// value as pending.
				action(value);
				Task wait = Task.Delay(delay);
				Action<Task> next = continuation;
				if (next == null)
					next = continuation = OnDelayElapsed;
				wait.ContinueWith(next);
			}
			internal void OnDelayElapsed(Task task)
			{
				T0 value;
				lock (this)
				{
					busy = false;
					value = pending;
					pending = default(T0);
				}
				// A pending value equal to default(T0), such as null, 0 or false, counts as no
				// pending call and is not run.
				if (!object.Equals(value, default(T0)))
				{
					action(value);
				}
			}
		}
	}



	public static class OptionsTableStubResolver
	{
		/// <summary>
		/// Enumerates the list from last to first, lazily.
		/// </summary>
		public static IEnumerable<T> HideDevice<T>(IList<T> list)
		{
			// State -2 marks an enumerable that has not been enumerated yet; the list is read only
			// once enumeration begins.
			return new ReverseListIterator<T>(-2) { source = list };
		}
		/// <summary>
		/// Same behaviour for arrays; elements are read through Array.GetValue.
		/// </summary>
		public static IEnumerable<T> HideDevice<T>(T[] array)
		{
			return new ReverseArrayIterator<T>(-2) { source = array };
		}
		/// <summary>
		/// State -2 means not yet enumerated, 0 means before the first element, 1 means an element
		/// was just yielded, and -1 means in progress or done; after MoveNext returns false the
		/// state stays -1, so later calls also return false.
		/// </summary>
		sealed class ReverseListIterator<T0> : IEnumerable<T0>, IEnumerable, IEnumerator<T0>, IDisposable, IEnumerator
		{
			int state;
			T0 current;
			int initialThreadId;
			IList<T0> list;
			public IList<T0> source;
			int index;

			[DebuggerHidden]
			public ReverseListIterator(int state)
			{
				this.state = state;
				initialThreadId = Environment.CurrentManagedThreadId;
			}

			[DebuggerHidden]
			void IDisposable.Dispose() { }
			bool IEnumerator.MoveNext()
			{
				switch (state)
				{
					case 0:
						state = -1;
						// Count is read once at the first MoveNext, so elements appended during
						// enumeration are not visited.
						index = list.Count - 1;
						break;
					case 1:
						state = -1;
						index--;
						break;
					default:
						return false;
				}
				// For the list [a, b, c], index goes 2, 1, 0 yielding c, b, a, then reaches -1 and
				// enumeration ends.
				if (index < 0)
					return false;
				current = list[index];
				state = 1;
				return true;
			}
			T0 IEnumerator<T0>.Current
			{
				[DebuggerHidden]
				get
				{
					return current;
				}
			}
			[DebuggerHidden]
			void IEnumerator.Reset()
			{
				// Enumerating again needs a new call to GetEnumerator.
				throw new NotSupportedException();
			}
			object IEnumerator.Current
			{
				[DebuggerHidden]
				get
				{
					return current;
				}
			}
			[DebuggerHidden]
			IEnumerator<T0> IEnumerable<T0>.GetEnumerator()
			{
				ReverseListIterator<T0> iterator;
				// The first GetEnumerator on the creating thread reuses this object; other calls
				// or threads get a fresh iterator in state 0, so repeated enumerations are
				// independent.
				if (state == -2 && initialThreadId == Environment.CurrentManagedThreadId)
				{
					state = 0;
					iterator = this;
				}
				else
					iterator = new ReverseListIterator<T0>(0);
				iterator.list = source;
				return iterator;
			}
			[DebuggerHidden]
			IEnumerator IEnumerable.GetEnumerator()
			{
				return ((IEnumerable<T0>)this).GetEnumerator();
			}
		}
		/// <summary>
		/// Same state machine as ReverseListIterator, over an Array.
		/// </summary>
		sealed class ReverseArrayIterator<T0> : IEnumerable<T0>, IEnumerable, IEnumerator<T0>, IDisposable, IEnumerator
		{
			int state;
			T0 current;
			int initialThreadId;
			Array array;
			public Array source;
			int index;

			[DebuggerHidden]
			public ReverseArrayIterator(int state)
			{
				this.state = state;
				initialThreadId = Environment.CurrentManagedThreadId;
			}

			[DebuggerHidden]
			void IDisposable.Dispose() { }
			bool IEnumerator.MoveNext()
			{
				switch (state)
				{
					case 0:
						state = -1;
						index = array.Length - 1;
						break;
					case 1:
						state = -1;
						index--;
						break;
					default:
						return false;
				}
				if (index < 0)
					return false;
				// GetValue returns object, so value-type elements are boxed and then unboxed by
				// this cast.
				current = (T0)array.GetValue(index);
				state = 1;
				return true;
			}
			T0 IEnumerator<T0>.Current
			{
				[DebuggerHidden]
				get
				{
					return current;
				}
			}
			[DebuggerHidden]
			void IEnumerator.Reset()
			{
				throw new NotSupportedException();
			}
			object IEnumerator.Current
			{
				[DebuggerHidden]
				get
				{
					return current;
				}
			}
			[DebuggerHidden]
			IEnumerator<T0> IEnumerable<T0>.GetEnumerator()
			{
				ReverseArrayIterator<T0> iterator;
				if (state == -2 && initialThreadId == Environment.CurrentManagedThreadId)
				{
					state = 0;
					iterator = this;
				}
				else
					iterator = new ReverseArrayIterator<T0>(0);
				iterator.array = source;
				return iterator;
			}
			[DebuggerHidden]
			IEnumerator IEnumerable.GetEnumerator()
			{
				return ((IEnumerable<T0>)this).GetEnumerator();
			}
		}
	}



	public static class MemoryTableStubResolver
	{
		/// <summary>
		/// Like SplitList, but the task is also cancelled once the timeout has passed, so awaiting
		/// it throws OperationCanceledException on timeout as on cancellation.
		/// </summary>
		public static Task<TResult> HideDevice<TResult>(Func<TResult> function, TimeSpan timeout, CancellationToken cancellationToken)
		{
			// The linked source is cancelled by the caller's token or by CancelAfter, whichever
			// comes first; with a 2 s timeout and no caller cancellation, the task is canceled
			// after 2 s unless the function returned earlier.
			CancellationTokenSource source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
			source.CancelAfter(timeout);
			Task<TResult> task = function.SplitList(source.Token);
			// Disposes the linked source once the task has finished in any state.
			task.ContinueWith(t => source.Dispose());
			return task;
		}
		/// <summary>
		/// Runs the function on its own background thread rather than on the thread pool, so that
		/// thread can be aborted on cancellation.
		/// </summary>
		public static Task<TResult> SplitList<TResult>(this Func<TResult> function, CancellationToken cancellationToken)
		{
			TaskCompletionSource<TResult> completion = new TaskCompletionSource<TResult>();
			Thread thread = new Thread(() =>
			{
				try
				{
					TResult result = function();
					// TrySet is used because the cancellation callback may already have completed
					// the task; whichever completion comes first wins and later ones are ignored.
					completion.TrySetResult(result);
				}
				catch (Exception ex)
				{
					completion.TrySetException(ex);
				}
			}); thread.IsBackground = true;
			thread.Start();
			// If the token is already cancelled, the callback runs at once on the calling thread;
			// any exception from Abort is swallowed so the task is still marked canceled.
			cancellationToken.Register(() =>
			{
				try
				{
					thread.Abort();
				}
				catch { }
				completion.TrySetCanceled();
			});
			return completion.Task;
		}
	}



	internal sealed class ActivatorTokenStubResolver
	{
		internal static bool HideDevice(string left, string right)
		{
			return left == right;
		}
	}


	internal sealed class ActivityServiceStubResolver
	{
		internal static void HideDevice(ref TaskAwaiter awaiter)
		{
			// The caller's awaiter is replaced with a default one that has no task attached.
			awaiter = default(TaskAwaiter);
		}
	}


	internal sealed class AssemblySetStubResolver
	{
		internal static RuntimeTypeHandle HideDevice()
		{
			return typeof(char).TypeHandle;
		}
	}


	internal sealed class BitmapHelperStubResolver
	{
		internal static bool HideDevice(TimeSpan left, TimeSpan right)
		{
			return left >= right;
		}
	}


	internal sealed class BookmarkScopeStubResolver
	{
		internal static RuntimeTypeHandle HideDevice()
		{
			return typeof(DateTime).TypeHandle;
		}
	}


	internal sealed class ClientProviderStubResolver
	{
		internal static bool HideDevice(IntPtr left, IntPtr right)
		{
			return left == right;
		}
	}


	internal sealed class CommandResolverStubResolver
	{
		internal static RuntimeTypeHandle HideDevice()
		{
			return typeof(sbyte).TypeHandle;
		}
	}


	internal sealed class ComponentCollectionStubResolver
	{
		internal static string HideDevice(object first, object second, object third)
		{
			return string.Concat(first, second, third);
		}
	}


	internal sealed class ComponentInvokerStubResolver
	{
		internal static RuntimeTypeHandle HideDevice()
		{
			return typeof(bool).TypeHandle;
		}
	}


	internal sealed class ConnectionStackStubResolver
	{
		internal static Enumeration HideDevice(object value)
		{
			// Returns null when value is not an Enumeration; the cast in MenuTokenStubResolver
			// throws InvalidCastException instead.
			return value as Enumeration;
		}
	}


	internal sealed class ContextQueueStubResolver
	{
		internal static string HideDevice(object value)
		{
			return value as string;
		}
	}


	internal sealed class ControlServiceStubResolver
	{
		internal static UIntPtr HideDevice(string[] array)
		{
			// The length is converted through uint to UIntPtr; a null array throws
			// NullReferenceException.
			return (UIntPtr)(uint)array.Length;
		}
	}


	internal sealed class DiskAttributeStubResolver
	{
		internal static RuntimeTypeHandle HideDevice()
		{
			return typeof(decimal).TypeHandle;
		}
	}


	internal sealed class DockingPaneEventArgsStubResolver
	{
		internal static BigInteger HideDevice(BigInteger left, BigInteger right)
		{
			return left + right;
		}
	}


	internal sealed class EmulatorCollectionStubResolver
	{
		internal static object[] HideDevice(int length)
		{
			return new object[length];
		}
	}


	internal sealed class FormDesignerStubResolver
	{
		internal static RuntimeTypeHandle HideDevice()
		{
			return typeof(ProcessQueueList).TypeHandle;
		}
	}


	internal sealed class FormResolverStubResolver
	{
		/// <summary>
		/// RunWorker uses this to check idleTimeout against a zero TimeSpan.
		/// </summary>
		internal static bool HideDevice(TimeSpan left, TimeSpan right)
		{
			return left != right;
		}
	}


	internal sealed class FormStubResolver
	{
		internal static string HideDevice(object value)
		{
			return (string)value;
		}
	}


	internal sealed class LineAttributeStubResolver
	{
		internal static string HideDevice(string first, string second, string third)
		{
			return first + second + third;
		}
	}


	internal sealed class MenuLayoutStubResolver
	{
		internal static char[] HideDevice(int length)
		{
			return new char[length];
		}
	}


	internal sealed class MenuStubResolver
	{
		internal static bool HideDevice(TimeSpan left, TimeSpan right)
		{
			return left == right;
		}
	}


	internal sealed class MenuTokenStubResolver
	{
		internal static Enumeration HideDevice(object value)
		{
			return (Enumeration)value;
		}
	}


	internal sealed class MethodConverterStubResolver
	{
		internal static RuntimeTypeHandle HideDevice()
		{
			return typeof(short).TypeHandle;
		}
	}


	internal sealed class NetworkDictionaryStubResolver
	{
		internal static string[] HideDevice(int length)
		{
			return new string[length];
		}
	}


	internal sealed class NodeEventArgsStubResolver
	{
		internal static RuntimeTypeHandle HideDevice()
		{
			return typeof(string).TypeHandle;
		}
	}


	internal sealed class OptionsFactoryStubResolver
	{
		internal static bool HideDevice(TimeSpan left, TimeSpan right)
		{
			return left > right;
		}
	}


	internal sealed class OptionsInfoStubResolver
	{
		internal static UIntPtr HideDevice(byte[] array)
		{
			return (UIntPtr)(uint)array.Length;
		}
	}


	internal sealed class OptionsStubResolver
	{
		internal static string HideDevice(object first, object second)
		{
			return string.Concat(first, second);
		}
	}


	internal sealed class OptionsTreeStubResolver
	{
		internal static byte[] HideDevice(int length)
		{
			return new byte[length];
		}
	}


	internal sealed class OutlineAttributeStubResolver
	{
		internal static RuntimeTypeHandle HideDevice()
		{
			return typeof(object).TypeHandle;
		}
	}


	internal sealed class OutlineContextStubResolver
	{
		internal static string HideDevice(string[] values)
		{
			return string.Concat(values);
		}
	}


	internal sealed class PackageDesignerStubResolver
	{
		internal static IpMask HideDevice(object value)
		{
			return value as IpMask;
		}
	}


	internal sealed class PageDesignerStubResolver
	{
		internal static UIntPtr HideDevice(FieldInfo[] array)
		{
			return (UIntPtr)(uint)array.Length;
		}
	}


	internal sealed class PaneCollectionStubResolver
	{
		internal static RuntimeTypeHandle HideDevice()
		{
			return typeof(long).TypeHandle;
		}
	}


	internal sealed class PathCollectionStubResolver
	{
		internal static RuntimeTypeHandle HideDevice()
		{
			return typeof(uint).TypeHandle;
		}
	}


	internal sealed class PathSetStubResolver
	{
		internal static UIntPtr HideDevice(char[] array)
		{
			return (UIntPtr)(uint)array.Length;
		}
	}


	internal sealed class PathTableStubResolver
	{
		internal static string HideDevice(string first, string second)
		{
			return first + second;
		}
	}


	internal sealed class PcitureTokenStubResolver
	{
		internal static TimeSpan HideDevice(DateTime left, DateTime right)
		{
			// Negative when left is earlier than right.
			return left - right;
		}
	}


	internal sealed class ProcessTypeStubResolver
	{
		internal static BigInteger HideDevice(uint value)
		{
			return (BigInteger)value;
		}
	}


	internal sealed class RegistryTokenStubResolver
	{
		internal static uint[] HideDevice(int length)
		{
			return new uint[length];
		}
	}


	internal sealed class ResourceEditorStubResolver
	{
		internal static RuntimeTypeHandle HideDevice()
		{
			return typeof(double).TypeHandle;
		}
	}


	internal sealed class SelectionListStubResolver
	{
		internal static RuntimeTypeHandle HideDevice()
		{
			return typeof(float).TypeHandle;
		}
	}


	internal sealed class ServerEditorStubResolver
	{
		internal static RsaKeyParameters HideDevice(object value)
		{
			return (RsaKeyParameters)value;
		}
	}


	internal sealed class StoreTreeStubResolver
	{
		internal static CSharpArgumentInfo[] HideDevice(int length)
		{
			return new CSharpArgumentInfo[length];
		}
	}


	internal sealed class StubSiteStubResolver
	{
		internal static void HideDevice(ref TimeSpan value)
		{
			// RunWorker uses this to get the zero TimeSpan it compares idleTimeout against.
			value = default(TimeSpan);
		}
	}


	internal sealed class TemplateServiceStubResolver
	{
		internal static RuntimeTypeHandle HideDevice()
		{
			return typeof(int).TypeHandle;
		}
	}


	internal sealed class ToolboxQueueStubResolver
	{
		internal static RuntimeTypeHandle HideDevice()
		{
			return typeof(byte).TypeHandle;
		}
	}


	internal sealed class VectorServiceStubResolver
	{
		internal static AsymmetricCipherKeyPair HideDevice(object value)
		{
			return (AsymmetricCipherKeyPair)value;
		}
	}


	internal sealed class VectorTreeStubResolver
	{
		internal static BigInteger HideDevice(BigInteger value)
		{
			// Only the copy passed in is incremented, so the caller's value is unchanged; 41
			// returns 42.
			return ++value;
		}
	}


	internal sealed class ViewDictionaryStubResolver
	{
		internal static RuntimeTypeHandle HideDevice()
		{
			return typeof(ulong).TypeHandle;
		}
	}


	internal sealed class WindowTypeStubResolver
	{
		internal static RuntimeTypeHandle HideDevice()
		{
			return typeof(ushort).TypeHandle;
		}
	}


	internal sealed class AssistantScopeStubResolver
	{
		internal static string keywordsInitialized;
	}


	internal sealed class MenuItemConverterStubResolver
	{
		internal static object keywordsInitialized;
	}


	internal sealed class MethodSiteStubResolver
	{
		internal static byte[] keywordsInitialized;
	}


	internal sealed class PackageQueueStubResolver
	{
		internal static FieldInfo[] keywordsInitialized;
	}


	internal sealed class WindowStreamStubResolver
	{
		internal static MemoryStream keywordsInitialized;
	}
}
