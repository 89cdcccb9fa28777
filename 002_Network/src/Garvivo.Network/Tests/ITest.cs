namespace Garvivo.Network.Tests;

/// <summary>
/// Testing interface with a common event for notification of completion.
/// </summary>
public interface ITest
{
    event EventHandler<TestCompleteEventArgs> TestComplete;

    /// <summary>
    /// Results arrive through TestComplete rather than a return value.
    /// </summary>
    void Start();
}
