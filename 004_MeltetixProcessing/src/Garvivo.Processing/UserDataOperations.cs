/*
 * Pushes the user's changed single-org-mode option to the cloud with UserHelper.SetOptions. It
 * runs when asked directly and again on each ConnectionRetryTime event once StartSyncRetries has
 * subscribed. A static flag keeps a second request from starting while one is pending. The changed
 * flag is cleared and saved only after a successful reply in the same session.
 */
using Garvivo.CloudClient;

namespace Garvivo.Processing;

using System.Net;

internal static class UserDataOperations {
    private static bool _syncingUserOptions;

    internal static void StartSyncRetries() {
        ConnectivityNotifier.ConnectionRetryTime += HandleConnectionRetryTime;
    }

    private static void HandleConnectionRetryTime(object sender, EventArgs e) {
        SyncRetry();
    }

    internal static void UserOptionsSync() {
        if (_syncingUserOptions) {
            return;
        }

        if (!UserOptionsNeedSync) {
            return;
        }

        var options = new UserOptions();

        if (MetadataManager.UserInfo.OptionSingleOrgModeChanged) {
            // The option is sent as 2 for on and 1 for off.
            options.SingleOrgMode = MetadataManager.UserInfo.OptionSingleOrgMode ? 2 : 1;
        }

        var ourSessionGuid = MetadataManager.SessionGuid;
        _syncingUserOptions = true;
        UserHelper.SetOptions(options, (code, unused) => {
            _syncingUserOptions = false;

            // The session GUID captured before the request makes a reply that arrives after a
            // session change be ignored.
            if (ourSessionGuid != MetadataManager.SessionGuid) {
                return;
            }

            if (code == HttpStatusCode.OK) {
                // The flag is cleared only if the current value still equals the one sent. A
                // toggle made while the request was in flight therefore stays pending for the next
                // sync.
                if (MetadataManager.UserInfo.OptionSingleOrgModeChanged &&
                    MetadataManager.UserInfo.OptionSingleOrgMode == (options.SingleOrgMode == 2)) {
                    MetadataManager.UserInfo.OptionSingleOrgModeChanged = false;
                    MetadataManager.Save();
                }
            }
        });
    }

    internal static bool UserOptionsNeedSync => MetadataManager.UserInfo.OptionSingleOrgModeChanged;

    private static void SyncRetry() {
        UserOptionsSync();
    }
}
