/*
 * Event data carrying one readonly ID for a create or delete.
 */
namespace Garvivo.Processing;

public class CreateDeleteEventArgs(string id) : EventArgs {
     public readonly string Id = id;
}
