using System;
namespace Plugin.JmContacts.Abstractions
{
	/// <summary>
	/// Very simple extension of an exception class
	/// </summary>
	public class EContactsException : Exception
	{
		/// <summary>
		/// Parameterless, message-only and message-plus-inner overloads follow the usual Exception
		/// constructor set, so callers can wrap a platform error.
		/// </summary>
		public EContactsException()
		{
		}

		public EContactsException(string message) : base(message)
		{
		}

        public EContactsException(string message, System.Exception innerException) : base(message, innerException)
		{
		}
		 
	}
}
