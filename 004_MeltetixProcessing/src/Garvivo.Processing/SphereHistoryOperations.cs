using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;

using Garvivo.CloudClient;
using Garvivo.Concepts;
using Garvivo.Network;

namespace Garvivo.Processing
{
    /// <summary>
    /// Cloud revision requests for a sphere. Every outcome reaches the callback through
    /// MetadataManager.InvokeDelegate, with code 0 when the sphere has no cloud id or the response
    /// cannot be read.
    /// </summary>
    public static class SphereHistoryOperations
    {
        public static void DownloadRevisionSet(string sphereId, ulong start, CompletionCallback callback)
        {
            long id = MetadataManager.GetCloudIdFromSphereId(sphereId);
            // An id of 0 means the sphere has no cloud id, so no request is sent.
            if (id == 0)
            {
                MetadataManager.InvokeDelegate(() => { callback?.Invoke(0, null); });
                return;
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("sphere/revision/download?sphere=" + id.ToString(CultureInfo.InvariantCulture));
            sb.Append("&start=" + start.ToString(CultureInfo.InvariantCulture));
            
            int attemptCount = 1;
            Auth.Request(
                HttpMethod.Get,
                sb.ToString(),
                null,
                attemptCount,
                (code, data, newAttemptCount) =>
                {
                    attemptCount = newAttemptCount;

                    if (code != HttpStatusCode.OK)
                    {
                        MetadataManager.InvokeDelegate(() => { callback?.Invoke(code, null); });
                        return;
                    }

                    SphereHistoryData historyData;

                    // The GZipStream is created with leaveOpen true, so disposing it leaves data
                    // open.
                    try
                    {
                        // Data comes back as gzip compressed buffer. We need to decompress it.
                        //
                        using (GZipStream decompressionStream = new GZipStream(data, CompressionMode.Decompress, true))
                        {
                            historyData = CloudSerializationManager.Deserialize<SphereHistoryData>(decompressionStream);
                        }
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine("Error deserialising SphereHistoryData: " + e.ToString());

                        // A payload that fails to decompress or deserialize is reported as code 0,
                        // not as the HTTP status.
                        MetadataManager.InvokeDelegate(() => { callback?.Invoke(0, null); });
                        return;
                    }

                    // Revisions are deserialized and mapped here, outside the try above, so a bad
                    // entry is not caught. An empty Datas gives an empty list with OK.
                    MetadataManager.InvokeDelegate(() =>
                    {
                        List<ThoughtsReader> sphereSet = new List<ThoughtsReader>();

                        foreach (byte[] s in historyData.Datas)
                        {
                            using (MemoryStream memoryStream = new MemoryStream(s))
                            {
                                ThoughtsReader reader = CloudSerializationManager.Deserialize<ThoughtsReader>(memoryStream);

                                // Readers are mapped to sphereId before being added, and keep the
                                // order of historyData.Datas.
                                MetadataManager.MapThoughts(reader, sphereId, false);
                                sphereSet.Add(reader);
                            }
                        }

                        callback?.Invoke(code, sphereSet);
                    });
                },
                useRefresh: true
            );
        }

        /// <summary>
        /// Same code-0 rules as DownloadRevisionSet, but the response is read without gzip
        /// decoding.
        /// </summary>
        internal static void GetRevisions(string sphereId, long? start, CompletionCallback callback)
        {
            long id = MetadataManager.GetCloudIdFromSphereId(sphereId);
            if (id == 0)
            {
                MetadataManager.InvokeDelegate(() => { callback?.Invoke(0, null); });
                return;
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("sphere/revision/list?sphere=" + id.ToString(CultureInfo.InvariantCulture));

            // With no start, the parameter is left out of the query.
            if (start != null)
                sb.Append("&start=" + start.Value.ToString(CultureInfo.InvariantCulture));

            int attemptCount = 1;
            Auth.Request(
                HttpMethod.Get,
                sb.ToString(),
                null,
                attemptCount,
                (code, data, newAttemptCount) =>
                {
                    attemptCount = newAttemptCount;

                    if (code != HttpStatusCode.OK)
                    {
                        MetadataManager.InvokeDelegate(() => { callback?.Invoke(code, null); });
                        return;
                    }

                    RevisionListResponse revList;

                    try
                    {
                        revList = CloudSerializationManager.Deserialize<RevisionListResponse>(data);
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine("Error deserialising RevisionListResponse: " + e.ToString());

                        MetadataManager.InvokeDelegate(() => { callback?.Invoke(0, null); });
                        return;
                    }

                    MetadataManager.InvokeDelegate(() => { callback?.Invoke(code, revList); });
                },
                useRefresh: true
            );
        }
    }
}
