/*
 * Carries the duration and round count of an automatic move to event handlers.
 */
namespace Garvivo.Concepts;

public class AutoMoveEventArgs : System.EventArgs
{
	public readonly double Duration;
	public readonly int Rounds;

	internal AutoMoveEventArgs(double duration, int rounds)
	{
		Duration = duration;
		Rounds = rounds;
	}
}
