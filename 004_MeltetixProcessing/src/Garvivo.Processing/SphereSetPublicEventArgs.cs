namespace Garvivo.Processing;

public class SphereSetPublicEventArgs(string sphereId, bool oldPublicStatus) : EventArgs {
    public bool OldPublicStatus = oldPublicStatus;
    public string SphereId = sphereId;
}
