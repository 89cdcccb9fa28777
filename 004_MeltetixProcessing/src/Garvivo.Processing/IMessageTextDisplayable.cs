/*
 * Contract for showing a titled message body and clearing it again.
 */
namespace Garvivo.Processing;

public interface IMessageTextDisplayable {
    void SetMessageText(string title, string body);

    void ClearMessageText();
}
