/*
 * Drives a sphere's cloud edit session through HTTP requests: starting it, saving data into it,
 * checking connection keys, publishing collaboration codes and stopping it. Callers pass a
 * CompletionCallback, and each of those operations hands its result to that callback through
 * MetadataManager.InvokeDelegate. Shared state is the _keepalives list of cloud id and editing id
 * pairs. StartEditing adds a pair only when the server answers Start. A save with a stop editing
 * id, StopEditing and FatalEditingError remove every pair for a cloud id. The list is never
 * changed in place: each writer builds a new list and swaps the reference. Once
 * StartKeepaliveTimer has run, HandleKeepaliveTimer pings every pair on each tick and raises
 * EditingError through FatalEditingError when the server rejects one.
 */
namespace Garvivo.Processing;

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Timers;
using System.Globalization;
using System.IO;
using System.Text;

using Garvivo.CloudClient;
using static Garvivo.CloudClient.Auth;
using Garvivo.Concepts;

using Timer = System.Timers.Timer;

internal static class SphereEditingOperations
{
    // Set GARVIVO_VERBOSE_SYNC=1 in the environment to enable the detailed sync trace
    // written by SyncLog.
    private static readonly bool VerboseSyncLog =
        Environment.GetEnvironmentVariable("GARVIVO_VERBOSE_SYNC") == "1";

    /// <summary>
    /// VerboseSyncLog is read once, when the type is initialised, so setting the environment
    /// variable later has no effect.
    /// </summary>
    private static void SyncLog(string message)
    {
        if (VerboseSyncLog)
        {
            System.Diagnostics.Trace.WriteLine(message);
        }
    }

    // Long to string
    private static volatile List<KeyValuePair<long, string>> _keepalives = new();

    /// <summary>
    /// 60000 * 2 ms gives two minutes; HandleKeepaliveTimer later switches the interval between
    /// this value and 30000 ms depending on network errors.
    /// </summary>
    private static readonly Timer KeepaliveTimer = new(60000 * 2);

    /// <summary>
    /// Raised only by FatalEditingError, with a null sender, and only for a cloud id that still had
    /// a keepalive entry.
    /// </summary>
    public static event EventHandler<EditErrorEventArgs>? EditingError;

    /// <summary>
    /// Guards StartKeepaliveTimer so HandleKeepaliveTimer is subscribed once; a second subscription
    /// would send every keepalive twice per tick.
    /// </summary>
    private static bool _keepaliveTimerTicking;

    /// <summary>
    /// Until this has been called, sessions added by StartEditing are tracked but never pinged.
    /// </summary>
    public static void StartKeepaliveTimer()
    {
        if (_keepaliveTimerTicking)
        {
            return;
        }

        KeepaliveTimer.Elapsed += HandleKeepaliveTimer;
        KeepaliveTimer.Enabled = true;
        _keepaliveTimerTicking = true;
    }

    /// <summary>
    /// The callback receives the HTTP code and the EditResponse, or 0 and null when the sphere is
    /// unknown or the response cannot be deserialised.
    /// </summary>
    internal static void StartEditing(
        string id,
        string version,
        X509Certificate? tlsCertificate,
        CompletionCallback callback)
    {
        long cloudId = MetadataManager.GetCloudIdFromSphereId(id);
        // The cloud id is looked up before this check, but it is only used once the sphere is
        // known to MetadataManager.
        if (!MetadataManager.Has(id))
        {
            MetadataManager.InvokeDelegate(() => callback?.Invoke(0, null));
            return;
        }
        // This is a factory rather than one HttpContent, so each request, including the delayed
        // resends, builds its own body with a fresh GUID boundary.
        Func<System.Net.Http.HttpContent?> postData;
        if (tlsCertificate is null)
        {
            // Without a certificate, a one-byte placeholder goes under the same "certificate"
            // field, so the form has the same shape in both branches.
            byte[] placeholder = new byte[1];
            postData = () => new MultipartFormDataContent(Guid.NewGuid().ToString())
            {
                {
                    new ByteArrayContent(placeholder)
                    {
                        Headers =
                        {
                            ContentType = MediaTypeHeaderValue.Parse("application/octet-stream"),
                            ContentLength = placeholder.Length,
                        },
                    },
                    "certificate",
                    "certificate"
                },
            };
        }
        else
        {
            // X509ContentType.Cert exports only the public certificate, not a private key; the
            // bytes are exported once and reused by every body the factory builds.
            byte[] innerData = tlsCertificate.Export(X509ContentType.Cert);

            postData = () => new MultipartFormDataContent(Guid.NewGuid().ToString())
            {
                {
                    new ByteArrayContent(innerData)
                    {
                        Headers =
                        {
                            ContentType = MediaTypeHeaderValue.Parse("application/octet-stream"),
                            ContentLength = innerData.Length,
                        },
                    },
                    "certificate",
                    "certificate"
                },
            };
        }

        // Captured by the closure and overwritten from each response, so the delayed resend passes
        // the count it was handed plus one.
        int attemptCount = 1;
        // Created once, so every resend carries the same editing_id.
        Guid editingId = Guid.NewGuid();
        // Declared as null first so the lambda can pass itself to the delayed resend.
        RequestCallback? startEditingCallback = null;
        startEditingCallback = (code, data, newAttemptCount) =>
        {
            attemptCount = newAttemptCount;

            // Any non-OK code goes straight to the callback with a null response; no resend is
            // tried.
            if (code != HttpStatusCode.OK)
            {
                MetadataManager.InvokeDelegate(() => callback?.Invoke(code, null));
                return;
            }

            EditResponse editResponse;
            try
            {
                editResponse = CloudSerializationManager.Deserialize<EditResponse>(data);
            }
            catch (Exception exception)
            {
                System.Diagnostics.Trace.WriteLine($"Error deserialising EditResponse: {exception.ToString()}");
                MetadataManager.InvokeDelegate(() => callback?.Invoke(0, null));
                return;
            }

            MetadataManager.InvokeDelegate(() =>
            {
                // The request is resent only for an Xlarge response that lacks both IPv4 and IPv6
                // connection codes or lacks a TLS certificate, while fewer than three attempts
                // have been made. If each response hands back the count that was sent, the first
                // request at 1 can be followed by resends at 2 and 3. After that the Xlarge
                // response reaches the callback unchanged.
                if (attemptCount < 3 &&
                    editResponse.ResponseType == ResponseType.Xlarge &&
                    (
                        (editResponse.ConnectionCodesIPv4s.Count == 0 && editResponse.ConnectionCodesIPv6s.Count == 0) || 
                        editResponse.TlsCertificate == null
                    ))
                {
                    // The delay is DelayUntilStable, but never below 5000 ms: 1200 becomes 5000,
                    // and 8000 stays 8000. AutoReset false makes the timer fire once.
                    Timer delayTimer = new Timer(editResponse.DelayUntilStable >= 5000 ? editResponse.DelayUntilStable : 5000)
                    {
                        AutoReset = false
                    };
                    delayTimer.Elapsed += (_, __) =>
                    {
                        // The resend repeats the original URL, body factory and editing id. The
                        // callback is only invoked again once that response arrives.
                        CloudClient.Auth.Request(HttpMethod.Post, $"sphere/edit/start-v2?sphere={cloudId.ToString(CultureInfo.InvariantCulture)}&version={version}&editing_id={editingId}", postData, attemptCount + 1, (RequestCallback)startEditingCallback, true);
                    };

                    delayTimer.Enabled = true;

                    return;
                }

                // Only track editing in the background keepalive sender once the server has
                // actually opened an edit session.
                if (editResponse.ResponseType == ResponseType.Start)
                {
                    // The list is copied, extended and swapped rather than added to in place, so a
                    // HandleKeepaliveTimer tick enumerating its snapshot is not disturbed. No
                    // check is made for an existing pair, so a second Start for the same cloud id
                    // adds a second pair.
                    List<KeyValuePair<long, string>> newKeepalives = new();
                    foreach (KeyValuePair<long, string> current in _keepalives)
                    {
                        newKeepalives.Add(current);
                    }

                    newKeepalives.Add(new(cloudId, editResponse.EditingID));
                    _keepalives = newKeepalives;
                }

                // Start responses and any response not chosen for a resend are passed on as they
                // are.
                callback?.Invoke(code, editResponse);
            });
        };

        Request(HttpMethod.Post, $"sphere/edit/start-v2?sphere={cloudId.ToString(CultureInfo.InvariantCulture)}&version={version}&editing_id={editingId}", postData, attemptCount, startEditingCallback, true);
    }

    /// <summary>
    /// On success, the server's new version is written into the sphere's metadata and the metadata
    /// is saved. The callback gets the code and the UpdateCheckResponse. The data stream is
    /// disposed as soon as the response callback runs, whatever the code, so the caller must not
    /// use it afterwards.
    /// </summary>
    internal static void SaveSphere(
        string sphereId,
        string baseVersion,
        Guid lastReplayLogGuid,
        MemoryStream data,
        bool collaborated,
        bool conflict,
        string? stopEditingId,
        CompletionCallback callback)
    {
        long cloudId = MetadataManager.GetCloudIdFromSphereId(sphereId);

        SyncLog($"SaveSphere: ENTER sphere={sphereId} cloudId={cloudId} baseVersion={(string.IsNullOrEmpty(baseVersion) ? "<empty>" : baseVersion)} collaborated={collaborated} conflict={conflict} stopEditingId={stopEditingId ?? "<null>"}");

        // A cloud id of 0 means the sphere has no cloud mapping; the callback gets 0 and null, and
        // nothing is sent.
        if (cloudId == 0)
        {
            System.Diagnostics.Trace.WriteLine($"SaveSphere: SKIP sphere={sphereId} — cloudId==0 (no cloud id mapped)");
            MetadataManager.InvokeDelegate(() => callback?.Invoke(0, null));
            return;
        }

        // When no base version is known but the cloud already holds a version of the sphere,
        // skip the save and report PreconditionFailed instead of sending it.
        if (string.IsNullOrEmpty(baseVersion))
        {
            // If the metadata or its CloudSphere is missing, the chain yields null and the save
            // goes ahead with the empty base version.
            string? cloudDataVersion = MetadataManager
                .GetInternal(sphereId)
                ?.CloudSphere
                ?.DataVersion;
            if (!string.IsNullOrEmpty(cloudDataVersion))
            {
                SyncLog($"SaveSphere: SKIP sphere={sphereId} — empty baseVersion but cloud has DataVersion={cloudDataVersion}");
                System.Diagnostics.Trace.WriteLine(
                    $"SaveSphere: skipping save for {sphereId} — no base cloud version yet (awaiting update check)");
                MetadataManager.InvokeDelegate(
                    () => callback?.Invoke(HttpStatusCode.PreconditionFailed, null));
                return;
            }
        }

        // Capture the current session so a result arriving after the session changed is not
        // applied to metadata.
        Guid ourSessionGuid = MetadataManager.SessionGuid;

        // The URL is built and the request started on a RequestTaskFactory task instead of on the
        // caller's path.
        RequestTaskFactory.StartNew(() =>
        {
            var url = "sphere/edit/save-v2?sphere=" + cloudId.ToString(CultureInfo.InvariantCulture);
            url += "&base_version=" + Uri.EscapeDataString(baseVersion);
            url += "&app_id=" + Uri.EscapeDataString(MetadataManager.AppId);
            // Guid.ToString() yields the hyphenated hex form, which needs no escaping, unlike
            // base_version and app_id above.
            url += "&app_log_pos=" + lastReplayLogGuid.ToString();
            url += "&collaborated=" + (collaborated ? "true" : "false");
            url += "&conflicted=" + (conflict ? "true" : "false");
            if (!string.IsNullOrEmpty(stopEditingId))
            {
                url += "&stop_editing_id=" + stopEditingId;
            }

            Func<System.Net.Http.HttpContent?> saveData = () =>
            {
                // Rewinding first means each body built by the factory holds the whole stream,
                // whatever position a previous copy left it at.
                data.Seek(0, SeekOrigin.Begin);

                // `StreamContent` holds onto and asynchronously consumes its wrapped stream while
                // the MultipartFormDataContent is serialised, so send a copy of `data`; the caller
                // still owns responsibility for `data`.
                MemoryStream sendStream = new((int)data.Length);
                // The copy's capacity is preset to data.Length, so ContentLength below matches the
                // bytes written into sendStream.
                data.CopyTo(sendStream);
                sendStream.Seek(0, SeekOrigin.Begin);

                return new MultipartFormDataContent(Guid.NewGuid().ToString())
                    {
                        {
                            new StreamContent(sendStream)
                            {
                                Headers =
                                {
                                    ContentType = MediaTypeHeaderValue.Parse("application/octet-stream"),
                                    ContentLength = data.Length,
                                },
                            },
                            "sphere",
                            cloudId.ToString(CultureInfo.InvariantCulture)
                        },
                    };
            };

            int attemptCount = 1;
            Auth.Request(HttpMethod.Post, url, saveData, attemptCount, (code, versionData, newAttemptCount) =>
            {
                // Disposed before the code is inspected, so the stream is released on success,
                // failure and deserialisation errors alike.
                data.Dispose();
                attemptCount = newAttemptCount;

                SyncLog($"SaveSphere: RESPONSE sphere={sphereId} cloudId={cloudId} code={code}");

                if (code != HttpStatusCode.OK)
                {
                    // Emit a summary line for every failure.
                    System.Diagnostics.Trace.WriteLine(
                        $"SaveSphere: save-v2 failed for sphere {sphereId} cloudId={cloudId} code={(int)code}");
                    // The stop editing id, which may be null, is what the editing error reports.
                    // FatalEditingError stays silent unless this cloud id still has a keepalive
                    // entry.
                    MetadataManager.InvokeDelegate(() =>
                    {
                        // 401 / 403 / 404 / 409 indicate that the server no longer recognises
                        // our edit session; treat that as a terminal editing error.
                        if (code == HttpStatusCode.Unauthorized ||
                            code == HttpStatusCode.Forbidden ||
                            code == HttpStatusCode.NotFound ||
                            code == HttpStatusCode.Conflict)
                        {
                            FatalEditingError(cloudId, stopEditingId, code);
                        }

                        callback?.Invoke(code, null);
                    });
                    return;
                }

                UpdateCheckResponse updateResponse;
                try
                {
                    updateResponse = CloudSerializationManager.Deserialize<UpdateCheckResponse>(versionData);
                }
                catch (Exception exception)
                {
                    System.Diagnostics.Trace.WriteLine($"Error deserialising UpdateCheckResponse: {exception.ToString()}");
                    MetadataManager.InvokeDelegate(() => callback?.Invoke(0, null));
                    return;
                }

                MetadataManager.InvokeDelegate(() =>
                {
                    // If the session changed since the save started, leave the metadata alone.
                    if (MetadataManager.SessionGuid != ourSessionGuid)
                    {
                        callback?.Invoke(code, updateResponse);
                        return;
                    }

                    // Requires the sphere's metadata and its CloudSphere to exist at this point;
                    // the null-forgiving operator only silences the compiler warning.
                    MetadataManager.GetInternal(sphereId).CloudSphere!.DataVersion = updateResponse.Version;

                    // A save that carries a stop editing id also ends the session, so every
                    // keepalive pair for this cloud id is dropped without raising EditingError.
                    if (!string.IsNullOrEmpty(stopEditingId))
                    {
                        List<KeyValuePair<long, string>> newKeepalives = [];
                        foreach (KeyValuePair<long, string> keepalive in _keepalives)
                        {
                            if (keepalive.Key != cloudId)
                            {
                                newKeepalives.Add(keepalive);
                            }
                        }
                        _keepalives = newKeepalives;
                    }

                    MetadataManager.Save();

                    callback?.Invoke(code, updateResponse);
                });
            }, true);
        });
    }

    /// <summary>
    /// On OK, the callback gets the user email when the server marks the key valid, and null
    /// otherwise. Failed calls return null data.
    /// </summary>
    internal static void ConnectKeyCheck(string id, string editingId, string connectionKey, CompletionCallback callback)
    {
        long cloudId = MetadataManager.GetCloudIdFromSphereId(id);

        if (cloudId == 0)
        {
            MetadataManager.InvokeDelegate(() => callback?.Invoke(0, null));
            return;
        }

        StringBuilder sb = new();
        sb.Append("sphere/edit/connect_key_check?sphere=" + cloudId.ToString(CultureInfo.InvariantCulture));
        sb.Append("&editing_id=" + Uri.EscapeDataString(editingId));
        sb.Append("&key=" + Uri.EscapeDataString(connectionKey));
        sb.Append("&send_info=true");
        int attemptCount = 1;
        Request(HttpMethod.Get, sb.ToString(), null, attemptCount, (code, data, newAttemptCount) =>
        {
            attemptCount = newAttemptCount;
            if (code != HttpStatusCode.OK)
            {
                MetadataManager.InvokeDelegate(() =>
                {
                    // Only 404 and 409 end the session here; other failure codes, including 401,
                    // are just passed on.
                    if (code == HttpStatusCode.NotFound || code == HttpStatusCode.Conflict)
                    {
                        FatalEditingError(cloudId, editingId, code);
                    }

                    callback?.Invoke(code, null);
                });
                return;
            }

            PermissionCheckResponse permResponse;
            try
            {
                permResponse = CloudSerializationManager
                    .Deserialize<PermissionCheckResponse>(data);
            }
            catch (Exception exception)
            {
                System.Diagnostics.Trace.WriteLine($"Error deserialising PermissionCheckResponse: {exception.ToString()}");
                MetadataManager.InvokeDelegate(() => callback?.Invoke(0, null));
                return;
            }

            MetadataManager.InvokeDelegate(() =>
                {
                    callback?.Invoke(code, permResponse.Valid ? permResponse.userEmail : null);
                });
        }, true);
    }

    /// <summary>
    /// Both code lists are joined with commas, so ["a","b"] is sent as "a,b" and an empty sequence
    /// as an empty string. The callback always receives null data.
    /// </summary>
    internal static void SetCollaborationInfo(
        string sphereId,
        string editingId,
        IEnumerable<string> connectionCodesIpv4,
        IEnumerable<string> connectionCodesIpv6,
        CompletionCallback callback)
    {
        long cloudId = MetadataManager.GetCloudIdFromSphereId(sphereId);

        if (cloudId == 0)
        {
            MetadataManager.InvokeDelegate(() => callback?.Invoke(0, null));
            return;
        }

        StringBuilder sb = new();
        sb.Append(
            "sphere/edit/set_collaboration_info-v2");
        int attemptCount = 1;
        // String.Join runs inside the factory, so lazy sequences are enumerated again each time a
        // body is built.
        Request(HttpMethod.Post, sb.ToString(), () =>
            {
                return new MultipartFormDataContent(Guid.NewGuid().ToString())
                {
                    { new StringContent(cloudId.ToString(CultureInfo.InvariantCulture)), "sphere" },
                    { new StringContent(editingId), "editing_id" },
                    { new StringContent(string.Join(",", connectionCodesIpv4)), "connection_codes_ipv4" },
                    { new StringContent(string.Join(",", connectionCodesIpv6)), "connection_codes_ipv6" },
                };
            }, attemptCount, (code, data, newAttemptCount) =>
            {
                MetadataManager.InvokeDelegate(() =>
                {
                    attemptCount = newAttemptCount;
                    if (code != HttpStatusCode.OK)
                    {
                        // 401, 404 and 409 end the session; a 403 is only reported to the
                        // callback.
                        if (code == HttpStatusCode.Unauthorized ||
                            code == HttpStatusCode.NotFound ||
                            code == HttpStatusCode.Conflict)
                        {
                            FatalEditingError(cloudId, editingId, code);
                        }
                        callback?.Invoke(code, null);
                        return;
                    }

                    callback?.Invoke(code, null);
                });
            }, true);
    }

    /// <summary>
    /// On OK, every keepalive pair for this cloud id is removed, whichever editing id it holds. A
    /// 401 or 404 raises the editing error; a 409 is only reported.
    /// </summary>
    internal static void StopEditing(string id, string editingId, CompletionCallback callback)
    {
        long cloudId = MetadataManager.GetCloudIdFromSphereId(id);

        if (cloudId == 0)
        {
            MetadataManager.InvokeDelegate(() => callback?.Invoke(0, null));
            return;
        }

        int attemptCount = 1;
        Request(HttpMethod.Post, "sphere/edit/stop", () =>
        {
            return new MultipartFormDataContent(Guid.NewGuid().ToString())
            {
                { new StringContent(cloudId.ToString(CultureInfo.InvariantCulture)), "sphere" },
                { new StringContent(editingId), "editing_id" }
            };
        }, attemptCount, (code, data, newAttemptCount) =>
            {
                MetadataManager.InvokeDelegate(() =>
                {
                    attemptCount = newAttemptCount;
                    if (code != HttpStatusCode.OK)
                    {
                        if (code == HttpStatusCode.Unauthorized || code == HttpStatusCode.NotFound)
                        {
                            FatalEditingError(cloudId, editingId, code);
                        }
                        callback?.Invoke(code, null);
                        return;
                    }

                    List<KeyValuePair<long, string>> newKeepalives = new();
                    foreach (KeyValuePair<long, string> current in _keepalives)
                    {
                        if (current.Key != cloudId)
                        {
                            newKeepalives.Add(current);
                        }
                    }

                    _keepalives = newKeepalives;

                    callback?.Invoke(code, null);
                });
            }, true);
    }

    /// <summary>
    /// Removes every pair for the cloud id. EditingError is raised only if at least one pair was
    /// found, so repeated failures for the same session raise it once, and spheres that are not
    /// tracked stay silent. The event carries the editing id passed in, not the one stored in the
    /// list.
    /// </summary>
    internal static void FatalEditingError(long cloudId, string editingId, HttpStatusCode code)
    {
        bool needEditingError = false;
        List<KeyValuePair<long, string>> newKeepalives = new();

        foreach (KeyValuePair<long, string> current in _keepalives)
        {
            if (current.Key != cloudId)
            {
                newKeepalives.Add(current);
            }
            else
            {
                needEditingError = true;
            }
        }

        if (!needEditingError)
        {
            return;
        }

        // The reference is swapped only when something was removed; otherwise the current list
        // stays in place.
        _keepalives = newKeepalives;

        // The sphere ID is looked up from the cloud id, so the event reports the local identifier,
        // not the cloud one.
        EditingError?.Invoke(null, new(MetadataManager.GetSphereIdFromCloudId(cloudId), editingId, code));
    }

    /// <summary>
    /// Works on a snapshot of the list and sends one keepalive per pair, counting down outstanding
    /// responses. When the last response arrives, the interval and the connectivity flag are set.
    /// For example, with three pairs where one response has code 0, the third response sets the
    /// interval to 30000 ms and marks editing connectivity bad. With an empty list no request is
    /// sent, so the interval and the flag keep their previous values.
    /// </summary>
    private static void HandleKeepaliveTimer(object sender, ElapsedEventArgs e)
    {
        var keepalives = _keepalives;
        bool networkError = false;
        int keepalivesOngoing = keepalives.Count;

        foreach (KeyValuePair<long, string> keepalive in keepalives)
        {
            // Despite its name, this holds the cloud id as text, which is what the "sphere" field
            // carries.
            string sphereId = keepalive.Key.ToString(CultureInfo.InvariantCulture);
            string editingId = keepalive.Value;

            int attemptCount = 1;
            Request(HttpMethod.Post, "sphere/edit/keepalive", () =>
            {
                return new MultipartFormDataContent(Guid.NewGuid().ToString())
                {
                    { new StringContent(sphereId.ToString(CultureInfo.InvariantCulture)), "sphere" },
                    { new StringContent(editingId), "editing_id" }
                };
            }, attemptCount, (code, data, newAttemptCount) =>
                {
                    attemptCount = newAttemptCount;
                    // keepalivesOngoing and networkError are shared by all callbacks of this tick,
                    // so the interval decision waits for every response of the tick.
                    --keepalivesOngoing;

                    if (code == HttpStatusCode.Unauthorized ||
                        code == HttpStatusCode.NotFound ||
                        code == HttpStatusCode.Conflict)
                    {
                        // Called directly from the response callback, not through
                        // MetadataManager.InvokeDelegate, so EditingError can be raised from here.
                        FatalEditingError(keepalive.Key, keepalive.Value, code);
                    }

                    // Only code 0 and 500 count as network trouble; codes such as 404 end a
                    // session but do not affect the connectivity flag.
                    if (code == 0 || code == HttpStatusCode.InternalServerError)
                    {
                        networkError = true;
                    }

                    if (keepalivesOngoing == 0)
                    {
                        if (!networkError)
                        {
                            KeepaliveTimer.Interval = 60000 * 2;
                            ConnectivityNotifier.ConnectionEditingGood = true;
                            
                        }
                        else
                        {
                            KeepaliveTimer.Interval = 30000;
                            ConnectivityNotifier.ConnectionEditingGood = false;
                        }
                    }
                }, false, true);
        }
    }
}
