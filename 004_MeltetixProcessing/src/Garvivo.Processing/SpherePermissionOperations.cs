/*
 * Builds query-string requests for a sphere's sharing permissions and sends them through
 * Auth.Request, reporting each outcome through a CompletionCallback. Every method first maps the
 * local sphere ID to a cloud ID, and a cloud ID of 0 ends the call early with callback(default,
 * null). GetSharingUsers fills two static caches keyed by sphere ID, and SetSharingCodePermissions
 * updates the sharing-code cache after a successful change. Most results are handed back by
 * wrapping the callback in MetadataManager.InvokeDelegate, so the caches are written and read
 * inside those delegates. Failures report null data, and a deserialisation failure also reports
 * the default status code.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using Garvivo.CloudClient;

namespace Garvivo.Processing;

public static class SpherePermissionOperations {
    /// <summary>
    /// Cache of per-user permission lists per sphere ID, filled by GetSharingUsers and served by it
    /// unless a refresh is requested.
    /// </summary>
    public static Dictionary<string, List<UserPermissions>> SpherePermissions { get; } = new();
    /// <summary>
    /// Cache of sharing-code state per sphere ID. GetSharingUsers replaces an entry, and
    /// SetSharingCodePermissions creates one if needed and edits it in place.
    /// </summary>
    public static Dictionary<string, SharingCodePermissions> SphereSharingCodes { get; } = new();

    public static void ChangeUserPerm(string sphereId, string userId, string email, List<string> permList,
        CompletionCallback callback) {
        var cloudId = MetadataManager.GetCloudIdFromSphereId(sphereId);

        // A cloud ID of 0 means the sphere has no cloud counterpart, so no request is sent and the
        // callback gets a default status code.
        if (cloudId == 0) {
            MetadataManager.InvokeDelegate
                .Invoke(() => { callback?.Invoke(default, null); });
            return;
        }

        var linkBuilder = new StringBuilder();
        linkBuilder.Append("sphere/perm/change_user?sphere=" + cloudId.ToString(CultureInfo.InvariantCulture));

        // The user ID and the email are each optional and added only when they are non-null, so a
        // caller can target a user by either one.
        if (userId != null) {
            linkBuilder.Append("&id=" + Uri.EscapeDataString(userId));
        }

        if (email != null) {
            linkBuilder.Append("&email=" + Uri.EscapeDataString(email));
        }

        // Permissions are joined with an escaped comma while each name is appended as given. For
        // example, ["read","edit"] produces "&permissions=read%2Cedit", and an empty list produces
        // "&permissions=".
        linkBuilder.Append("&permissions=");
        var first = true;
        foreach (var perm in permList) {
            if (!first) {
                linkBuilder.Append(Uri.EscapeDataString(","));
            }

            first = false;
            linkBuilder.Append(perm);
        }

        var attemptCount = 1;
        Auth.Request(HttpMethod.Post, linkBuilder.ToString(), null, attemptCount, (code, data, newAttemptCount) => {
            string responseUserId;
            if (code == HttpStatusCode.OK) {
                // On success, the response body is read as plain text and passed on as the
                // affected user's ID.
                responseUserId = new StreamReader(data).ReadToEnd();
            }
            else {
                responseUserId = null;
            }

            // The status and user ID are read on the request's callback and only delivered inside
            // the InvokeDelegate wrapper.
            MetadataManager.InvokeDelegate.Invoke(() => {
                attemptCount = newAttemptCount;

                if (code != HttpStatusCode.OK) {
                    callback?.Invoke(code, null);
                    return;
                }

                callback?.Invoke(code, responseUserId);
            });
        }, true, false);
    }


    public static void GetSharingUsers(string sphereId, bool fetchUpdate, CompletionCallback callback) {
        // The network is used when a refresh is forced or the sphere has no cached entry yet.
        // Otherwise the cached list is returned at once.
        if (fetchUpdate || !SpherePermissions.ContainsKey(sphereId)) {
            var cloudId = MetadataManager.GetCloudIdFromSphereId(sphereId);

            if (cloudId == 0) {
                MetadataManager.InvokeDelegate
                    .Invoke(() => { callback?.Invoke(default, null); });
                return;
            }

            var linkBuilder = new StringBuilder();
            linkBuilder.Append("sphere/perm/get_sharing_users?sphere=" +
                               cloudId.ToString(CultureInfo.InvariantCulture));

            var attemptCount = 1;
            Auth.Request(HttpMethod.Post, linkBuilder.ToString(), null, attemptCount,
                (code, data, newAttemptCount) => {
                    attemptCount = newAttemptCount;

                    if (code != HttpStatusCode.OK) {
                        MetadataManager.InvokeDelegate.Invoke(() => { callback?.Invoke(code, null); });
                        return;
                    }

                    PermissionListResponse permList;
                    try {
                        // The body must deserialise as a PermissionListResponse. If it fails, the
                        // error is traced and the callback gets (default, null) rather than the
                        // HTTP code.
                        permList = CloudSerializationManager.Deserialize<PermissionListResponse>(data);
                    }
                    catch (Exception ex) {
                        System.Diagnostics.Trace.WriteLine("Error deserialising PermissionListResponse: " +
                                                           ex.ToString());
                        MetadataManager.InvokeDelegate.Invoke(() => { callback?.Invoke(default, null); });
                        return;
                    }

                    MetadataManager.InvokeDelegate.Invoke(() => {
                        // Both caches are overwritten from the same response before the callback
                        // runs, so a callback sees the fresh entries.
                        SpherePermissions[sphereId] = UserPermissions.ConvertListPermissions(permList.Sharings);

                        SphereSharingCodes[sphereId] = SharingCodePermissions.ExtractSharingCodePermissions(permList);

                        callback?.Invoke(code, SpherePermissions[sphereId]);
                    });
                }, true, false);
        }
        else {
            // The cache-hit path calls back synchronously with OK, not through InvokeDelegate.
            callback?.Invoke(HttpStatusCode.OK, SpherePermissions[sphereId]);
        }
    }

    public static void SetSharingCodePermissions(string sphereId, bool enabled, bool canEdit, bool canCopy,
        CompletionCallback callback) {
        var cloudId = MetadataManager.GetCloudIdFromSphereId(sphereId);

        if (cloudId == 0) {
            MetadataManager.InvokeDelegate
                .Invoke(() => { callback?.Invoke(default, null); });
            return;
        }

        var linkBuilder = new StringBuilder();
        linkBuilder.Append("sphere/set_sharing_code_perm?sphere=" + cloudId.ToString(CultureInfo.InvariantCulture));
        // Disabled sharing sends an empty permission string. When enabled, "read" is always
        // present and edit and copy are added as asked. For example, canEdit true and canCopy
        // false gives "read,edit", sent as "read%2Cedit".
        linkBuilder.Append("&permissions=" + Uri.EscapeDataString(enabled
            ? "read" + (canEdit ? ",edit" : "") + (canCopy ? ",copy" : "")
            : ""));

        var attemptCount = 1;
        Auth.Request(HttpMethod.Post, linkBuilder.ToString(), null, attemptCount,
            (code, data, newAttemptCount) => {
                attemptCount = newAttemptCount;

                // A non-OK status is reported directly and leaves the sharing-code cache
                // unchanged.
                if (code != HttpStatusCode.OK) {
                    callback?.Invoke(code, null);
                    return;
                }

                SharingCodeResponse codeResponse;
                try {
                    codeResponse = CloudSerializationManager.Deserialize<SharingCodeResponse>(data);
                }
                catch (Exception ex) {
                    System.Diagnostics.Trace.WriteLine("Error deserialising SharingCodeResponse: " + ex.ToString());
                    MetadataManager.InvokeDelegate.Invoke(() => { callback?.Invoke(default, null); });
                    return;
                }

                // A cache entry is created on demand, so this works even if GetSharingUsers has
                // never run for the sphere.
                if (!SphereSharingCodes.ContainsKey(sphereId)) {
                    SphereSharingCodes.Add(sphereId, new SharingCodePermissions());
                }

                SphereSharingCodes[sphereId].Code = codeResponse.Code;
                // CanRead comes from whether the server returned a non-empty code. CanEdit and
                // CanCopy echo the requested values, not anything in the response.
                SphereSharingCodes[sphereId].CanRead = !string.IsNullOrEmpty(codeResponse.Code);
                SphereSharingCodes[sphereId].CanEdit = canEdit;
                SphereSharingCodes[sphereId].CanCopy = canCopy;

                callback?.Invoke(code, null);
            }, true, true);
    }
}
