namespace Garvivo.Processing;

public class SphereUpdateEventArgs(string sphereID) : EventArgs {
    public readonly string SphereID = sphereID;
}
