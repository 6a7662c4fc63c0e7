/*
 * Exception type that carries a message and an optional inner cause.
 */
using System;

namespace CoreLib
{
	public class FormStack : Exception
	{
		public FormStack(string message) : base (message){}
		public FormStack(string message, Exception innerException):base(message, innerException){}
	}
}
