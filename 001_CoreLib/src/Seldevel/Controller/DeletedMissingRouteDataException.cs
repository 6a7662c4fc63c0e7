/*
 * Exception type whose constructor takes both a message and an inner cause.
 */
using System;

namespace Seldevel.Controller
{
	public class DeletedMissingRouteDataException : Exception
	{
		public DeletedMissingRouteDataException(string msg, Exception inner) : base(msg, inner) { }
	}
}
