/*
 * Event data with a sphere ID and its prior archive flag.
 */
namespace Garvivo.Processing;

public class SphereArchiveEventArgs(string sphereId, bool oldStatus) : EventArgs {
    public bool OldStatus = oldStatus;
    public string SphereId = sphereId;
}
