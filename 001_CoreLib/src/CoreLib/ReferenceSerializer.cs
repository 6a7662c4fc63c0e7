using System;

namespace CoreLib
{
	public delegate void ReferenceSerializer(Action action);
}
