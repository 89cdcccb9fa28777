/*
 * Sink for messages tagged with sphere, source, title, detail and Priority.
 */
namespace Garvivo.Processing;

public interface IMessageLogger
{
    void AddMessage(string sphereId, string source, string title, string detail, Priority priority);
}
