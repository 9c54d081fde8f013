using System;

namespace GARDAREN
{
	/// <summary>
	/// Exception thrown to signal process that it should close down and terminate.
	/// </summary>
	public class AppExitException : ApplicationException
	{
		/// <summary>
		/// Carries no message or data; its type alone signals that the process should exit.
		/// </summary>
		public AppExitException()
		{
		}
	}
}
