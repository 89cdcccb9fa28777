/*
 * Event data naming the two sphere IDs of a link, both set by the constructor.
 */
namespace Garvivo.Processing;

internal class LinkCreateDeleteEventArgs : EventArgs {
    
    internal string FirstSphereId;
    internal string SecondSphereId;
    public LinkCreateDeleteEventArgs(string firstSphereId, string secondSphereId) {
        FirstSphereId = firstSphereId;
        SecondSphereId = secondSphereId;
    }
}
