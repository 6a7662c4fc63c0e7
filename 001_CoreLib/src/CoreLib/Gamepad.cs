/*
 * Groups several small core types. GroupList is a lazily created singleton whose timer calls
 * HideDevice on weakly referenced DomainLayout objects every five seconds and drops the ones that
 * have been collected. AssemblyContext is a default PartitionStack whose string properties read
 * StreamEventArgs entries, and EmulatorSite holds the current PartitionStack, which can be
 * replaced. SymbolSite builds comma-separated rows of text, and AspectEditor is a tick range in
 * which -1 marks an unset bound.
 */
using System;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using Priority_Queue;

namespace CoreLib
{
	/// <summary>
	/// This allows multiple objects to be registered by weak reference;
	/// every few seconds each object that is still alive gets HideDevice called,
	/// and references to collected objects are dropped.
	/// </summary>
	public class GroupList
	{
		/// <summary>
		/// Volatile so that, under the double-checked lock in JoinBookmark, other threads see a
		/// fully constructed instance once the field is set.
		/// </summary>
		static volatile GroupList _instance;

		/// <summary>
		/// Raised with any exception thrown during a sweep.
		/// </summary>
		public event Action<Exception> HideDevice;

		static object _syncInit = new object();
		/// <summary>
		/// Checks once without the lock for speed and again inside it, so concurrent first calls
		/// create only one instance and one timer.
		/// </summary>
		public static GroupList JoinBookmark {
			get {
				if (_instance == null)
				{
					lock (_syncInit)
					{
						if (_instance == null)
						{
							_instance = new GroupList();
						}
					}
				}
				return _instance;
			}
		}

		private const int LifeTime = 5;
		/// <summary>
		/// Weak references let registered objects be garbage collected; the sweep drops their
		/// entries after that.
		/// </summary>
		private readonly List<WeakReference<DomainLayout>> _registered = new List<WeakReference<DomainLayout>>();
		private readonly object _sync = new object();
		private readonly TimeSpan _checkingPeriod = TimeSpan.FromSeconds(5);
		private Timer _timer;

		private GroupList()
		{
			// Fires first after five seconds and then every five seconds. Keeping the timer in a
			// field stops it from being collected. The state 0 is ignored by LoadPackage.
			_timer = new Timer(LoadPackage, 0, _checkingPeriod, _checkingPeriod);
		}
		public void EnableEditor(DomainLayout usedContext)
		{
			lock (_sync)
			{
				_registered.Add(new WeakReference<DomainLayout>(usedContext));
			}
		}

		private void UnregisterServer()
		{
			try
			{
				lock (_sync)
				{
					if (!_registered.Any())
					{
						return;
					}

					// Dead entries are gathered first because removing items from a List during
					// its foreach would throw.
					var toClean = new List<WeakReference<DomainLayout>>();
					foreach (var entry in _registered)
					{
						DomainLayout context;
						if (entry.TryGetTarget(out context))
						{
							// Runs while _sync is held. Calling EnableEditor from inside this call
							// would change the list during enumeration. An exception here ends the
							// whole sweep, so later entries and the cleanup wait for the next
							// tick.
							context.HideDevice();
						}
						else
						{
							toClean.Add(entry);
						}
					}

					foreach (var item in toClean)
					{
						var removed = _registered.Remove(item);
					}
				}
			}
			catch (Exception ex)
			{
				// Handler failures are swallowed so that no exception escapes the timer's
				// thread-pool callback.
				try
				{
					HideDevice?.Invoke(ex);
				}
				catch
				{
					//Don't care if event handler fails
				}
			}
		}

		private void LoadPackage(object usedContext)
		{
			UnregisterServer();
		}
	}

	/// <summary>
	/// Default PartitionStack. Every string property returns StreamEventArgs entry 55635, and
	/// ProductOS and PP2Platform return fixed placeholders.
	/// </summary>
	public class AssemblyContext : PartitionStack
	{
		public AssemblyContext()
		{
		}

		/// <summary>
		/// Each instance records the UTC time at which it was created.
		/// </summary>
		private DomainResolver _deviceInformation = new DomainResolver(StreamEventArgs.HideDevice(55635), StreamEventArgs.HideDevice(55662), DateTime.UtcNow);

		public DomainResolver AboutInfo {
			get {
				return _deviceInformation;
			}
			set {
				_deviceInformation = value;
			}
		}

		public string AppDataFolder {
			get {
				return StreamEventArgs.HideDevice(55635);
			}
		}

		public string HideDevice
        {
			get {
				return StreamEventArgs.HideDevice(55635);
			}
		}

		public Seldevel.Common.ProductOS ProductOS
        {
			get {
                return Seldevel.Common.ProductOS.NotSpecified;
			}
		}

		public string JoinBookmark {
			get {
				return StreamEventArgs.HideDevice(55635);
			}
		}

		public string EnableEditor {
			get {
				return StreamEventArgs.HideDevice(55635);
			}
		}

		public ViewAttribute PP2Platform
        {
			get
            {
                return ViewAttribute.DummyViewAttribute;
			}
		}
	}

	/// <summary>
	/// Process-wide settings that start with a default AssemblyContext; JoinBookmark swaps in
	/// another PartitionStack.
	/// </summary>
	public static class EmulatorSite
	{
		private static PartitionStack _emulatorInformation = new AssemblyContext();
		private static ViewHelper _features = new ViewHelper();

		public static PartitionStack ProductInfo
		{
			get
			{
				return _emulatorInformation;
			}
			private set
			{
			    _emulatorInformation = value;
			}
		}

		/// <summary>
		/// Reads through ProductInfo on every access, so it follows a replacement made by
		/// JoinBookmark.
		/// </summary>
		public static DomainResolver HideDevice
		{
			get
			{
				return ProductInfo.AboutInfo;
			}
		}

		public static ViewHelper Features
		{
			get
			{
				return _features;
			}
			private set
			{
				_features = value;
			}
		}

		public static void JoinBookmark(PartitionStack emulatorInformation)
		{
			ProductInfo = emulatorInformation;
		}
	}

	/// <summary>
	/// Builds comma-separated text row by row, tracking the current row and the number of cells in
	/// it.
	/// </summary>
	public class SymbolSite
	{
		private int _cursorRow = 0;
		private int _CursorCol = 0;

		public SymbolSite()
		{

		}

	    private System.Text.StringBuilder _Data = new System.Text.StringBuilder();
		public System.Text.StringBuilder Data
		{
			get { return _Data; }
			private set { _Data = value; }
		}

		public int CursorRow
		{
			get { return _cursorRow; }
			private set { _cursorRow = value; }
		}

		public int CursorCol
		{
			get { return _CursorCol; }
			private set { _CursorCol = value; }
		}

		/// <summary>
		/// Ends the row only when it already has cells, so repeated calls add no blank lines.
		/// Example: JoinBookmark("a"), JoinBookmark("b"), HideDevice("c") gives "a,b", a newline
		/// and "c", with CursorRow 1 and CursorCol 1.
		/// </summary>
		public void HideDevice(string str = null)
		{
			if (CursorCol > 0)
			{
				Data.Append(Environment.NewLine);
				CursorRow++;
				CursorCol = 0;
			}
			if (str != null)
			{
				JoinBookmark(str);
			}
		}
		
		/// <summary>
		/// A comma goes before every cell except a row's first. Text is neither quoted nor escaped.
		/// </summary>
		public void JoinBookmark(string text)
		{
			if (CursorCol > 0)
			{
				Data.Append(",");
			}
			Data.Append(text);
			CursorCol++;
		}

		public override string ToString()
		{
			return Data.ToString();
		}

		public void EnableEditor(System.IO.Stream stream)
		{
			// Encoding.UTF8 writes a byte-order mark first, and disposing the writer also closes
			// the stream passed in.
			using (var writer = new System.IO.StreamWriter(stream, System.Text.Encoding.UTF8))
			{
				writer.Write(Data);
			}
		}
	}
	public class AspectEditor
	{
		public AspectEditor()
		{
		    Start = -1;
			End = -1;
		}

		public long Start { get; set; }
	    public long End { get; set; }

	    public static AspectEditor HideDevice => new AspectEditor();

	    /// <summary>
	    /// True when either bound is still -1.
	    /// </summary>
	    public bool JoinBookmark()
		{
			var isEmpty = Start == -1;
			isEmpty = isEmpty || End == -1;
			return isEmpty;
		}

		/// <summary>
		/// Equals and GetHashCode keep reference identity; EnableEditor compares bounds instead.
		/// </summary>
		public override bool Equals(object obj)
		{
			return this == obj;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		/// <summary>
		/// Two nulls count as equal and one null as unequal; otherwise both Start and End must
		/// match.
		/// </summary>
		public static bool EnableEditor(AspectEditor timeRange1, AspectEditor timeRange2)
		{
			if (timeRange1 == null)
			{
				if (timeRange2 == null)
				{
					return true;
				}
			}

			if (timeRange1 == null || timeRange2 == null)
			{
				return false;
			}

			if (timeRange1 == timeRange2)
			{
				return true;
			}

			if (timeRange1.End != timeRange2.End)
			{
				return false;
			}

			if (timeRange1.Start != timeRange2.Start)
			{
				return false;
			}

			return true;
		}

		public static bool UnregisterServer(AspectEditor timeRange1, AspectEditor timeRange2)
		{
			return !EnableEditor(timeRange1, timeRange2);
		}

		/// <summary>
		/// Both bounds are inclusive: with Start 10 and End 20, both 10 and 20 are contained.
		/// </summary>
		public bool LoadPackage(long dateTime)
		{
			return Start <= dateTime && dateTime <= End;
		}

		public bool LoadPackage(AspectEditor contained)
		{
			if (Start <= contained.Start)
			{
				return contained.End <= End;
			}
			return false;
		}

		public override string ToString()
		{
			// A negative bound is printed as a raw number, because DateTime rejects negative
			// ticks.
			if (Start < 0 || End < 0)
			{
				return $"{Start} - {End}";
			}
			return $"{new DateTime(Start)} - {new DateTime(End)}";
		}

		public string ExtractEditor()
		{
			if (Start < 0 || End < 0)
			{
				return ToString();
			}
			// The ticks are read as UTC and shown in local time, in the current UI culture's short
			// patterns.
			var start = DateTime.SpecifyKind(new DateTime(Start), DateTimeKind.Utc).ToLocalTime();
			var end = DateTime.SpecifyKind(new DateTime(End), DateTimeKind.Utc).ToLocalTime();
			var culture = System.Globalization.CultureInfo.CurrentUICulture;
			// Same moment
			if (start == end)
			{
				return $"{start.ToString(culture.DateTimeFormat.ShortDatePattern)} {start.ToString(culture.DateTimeFormat.ShortTimePattern)}";
			}

			// Same day
			if (start.Date == end.Date)
			{
				return $"{start.ToString(culture.DateTimeFormat.ShortDatePattern)} {start.ToString(culture.DateTimeFormat.ShortTimePattern)} - {end.ToString(culture.DateTimeFormat.ShortTimePattern)}";
			}
			return $"{start.ToString(culture.DateTimeFormat.ShortDatePattern)} {start.ToString(culture.DateTimeFormat.ShortTimePattern)} - {end.ToString(culture.DateTimeFormat.ShortDatePattern)} {end.ToString(culture.DateTimeFormat.ShortTimePattern)}";
		}
	}
}
