using System;

namespace CoreLib
{
	public delegate void PaneEventArgs(Exception exception);
}
