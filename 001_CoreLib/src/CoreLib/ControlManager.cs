using System;

namespace CoreLib
{
	public delegate void ControlManager(DriveLayout args);
}
