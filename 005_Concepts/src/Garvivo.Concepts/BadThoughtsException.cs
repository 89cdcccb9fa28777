/*
 * Signals invalid thoughts data by prefixing the message, and breaks into an attached debugger
 * when constructed.
 */
using System;
using System.Diagnostics;

namespace Garvivo.Concepts;

public class BadThoughtsException : Exception
{
	public BadThoughtsException(string message) : base("Thoughts data is invalid: " + message)
	{
		if (Debugger.IsAttached)
			Debugger.Break();
	}
}
