/*
 * Signals invalid trip data, prefixing the message and breaking into an attached debugger.
 */
using System.Diagnostics;

namespace Garvivo.Concepts
{
	public class BadTripException : Exception
	{
		public BadTripException(string message) : base($"Trips data is invalid: {message}")
		{
			if (Debugger.IsAttached) 
				Debugger.Break();
		}

    }
}
