/*
 * Signals LocalDB configuration errors, with a message and optionally the exception that caused
 * them.
 */
using System;

using Quest.Toad.Exceptions;


namespace Quest.Toad.LocalDB.Settings
{
   public class LocalDBConfigException : BaseException
	{
		public LocalDBConfigException(string message)
			: base(message)
		{
		}

		public LocalDBConfigException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
