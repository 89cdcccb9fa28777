namespace Garvivo.Processing;

public class SyncEventArgs(string id) : EventArgs {
    public readonly string Id = id;
}
