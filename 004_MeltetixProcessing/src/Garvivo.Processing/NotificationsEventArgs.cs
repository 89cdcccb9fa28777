/*
 * Event data carrying a list of notifications and a cursor string stored as ContinueCursor.
 */
using Garvivo.CloudClient;

namespace Garvivo.Processing;

public class NotificationsEventArgs(List<Notification> notifications, string cursor) : EventArgs {
    public string ContinueCursor = cursor;
    public List<Notification> Notifications = notifications;
}
