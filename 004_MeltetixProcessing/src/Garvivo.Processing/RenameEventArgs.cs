/*
 * Event data holding an item's ID and its previous name.
 */
namespace Garvivo.Processing;

public class RenameEventArgs(string id, string oldName ) : EventArgs {
    public string Id = id;
    public string OldName = oldName;
}
