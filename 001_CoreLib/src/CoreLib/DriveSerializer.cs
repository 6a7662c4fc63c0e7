using System;

namespace CoreLib
{
	/// <summary>
	/// Thrown when a template names a source that the registry does not hold.
	/// </summary>
	public class DriveSerializer : Exception
	{
		public DriveSerializer(string message) : base(message)
		{
		}
	}
}
