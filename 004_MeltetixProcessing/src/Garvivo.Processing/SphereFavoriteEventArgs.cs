/*
 * Event data with a sphere ID and its prior favorite flag.
 */
namespace Garvivo.Processing;

public class SphereFavoriteEventArgs(string sphereId, bool oldStatus) : EventArgs {
    public bool OldStatus = oldStatus;
    public string SphereId = sphereId;
}
