using System;

namespace CoreLib
{
	public delegate void BookmarkSite(Exception exception, string collectorID);
}
