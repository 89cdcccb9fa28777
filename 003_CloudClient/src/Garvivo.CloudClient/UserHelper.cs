/*
 * Wraps user-account server endpoints in static methods that each send one request through
 * Auth.Request. Each call passes the HTTP method, a relative path, an optional factory that builds
 * the multipart body, a starting attempt count and a delegate that receives the status, the
 * response stream and an updated attempt count. Each response handler hands its result to the
 * caller's CompletionCallback through Auth.InvokeDelegate. Non-OK statuses pass through with null
 * data. Protobuf decoding failures are reported as status 0. Text endpoints are read by ReadText,
 * and the verification status text is parsed into EmailVerificationInfo.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text;

namespace Garvivo.CloudClient
{
    public static class UserHelper
    {
        /// <summary>
        /// SetOptions sends a set of new options to the server
        /// </summary>
        /// <param name="options">The user options</param>
        /// <param name="callback">The callback</param>
        public static void SetOptions(UserOptions options, CompletionCallback callback)
        {
            // The body is supplied as a factory that Auth.Request calls, rather than as
            // ready-built content.
            Func<HttpContent> createContent = delegate ()
            {
                // create stream
                MemoryStream stream = new MemoryStream();
                CloudSerializationManager.Serialize(stream, options);
                // The stream must be rewound after serialization, or StreamContent would start at
                // the end and send an empty part.
                stream.Seek(0, SeekOrigin.Begin);

                // create the actual request
                var form = new MultipartFormDataContent(Guid.NewGuid().ToString());
                var streamContent = new StreamContent(stream);
                // The options travel as a single binary part named "options", with an explicit
                // length taken from the rewound stream.
                streamContent.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/octet-stream");
                streamContent.Headers.ContentLength = stream.Length;
                form.Add(streamContent, "options", "options");

                // return
                return form;
            };

            int attemptCount = 1;
            // No response body is read here. The caller learns only the status code.
            Auth.Request(HttpMethod.Post, "user/set_options", createContent, attemptCount, delegate (HttpStatusCode code, Stream data, int newAttemptCount)
                {
                attemptCount = newAttemptCount;
                // Both branches invoke the callback the same way, with the status code and null
                // data.
                if (code != HttpStatusCode.OK)
                {
                    Auth.InvokeDelegate(() => callback?.Invoke(code, null));
					return;
                }

                Auth.InvokeDelegate(() => callback?.Invoke(code, null));
            });
        }

        /// <summary>
        /// AutoComplete allows partial sphere names to be matched against existing spheres in other accounts
        /// </summary>
        /// <param name="namePrefix">The partial name to be matched</param>
        /// <param name="callback">The callback</param>
        public static void AutoComplete(string namePrefix, CompletionCallback callback)
        {
            int attemptCount = 1;
            // The prefix is URL-escaped, so spaces or '&' in a name cannot break the query string.
            Auth.Request(HttpMethod.Get, "user/spheres_autocomplete?name_prefix=" + Uri.EscapeDataString(namePrefix), null, attemptCount, delegate (HttpStatusCode code, Stream data, int newAttemptCount) {
                attemptCount = newAttemptCount;

                if (code != HttpStatusCode.OK)
                {
                    Auth.InvokeDelegate(() => callback?.Invoke(code, null));
					return;
                }

                SearchResults autocompleteList;
                try
                {
                    // A successful response carries a protobuf-encoded SearchResults that
                    // CloudSerializationManager decodes from the stream.
                    autocompleteList = CloudSerializationManager.Deserialize<SearchResults>(data);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine("Error deserialising SearchResults: " + e.ToString());
                    // A decoding failure is reported as status 0 with null data, which callers can
                    // tell apart from real HTTP statuses.
                    Auth.InvokeDelegate(() => callback?.Invoke(0, null));
					return;
                }
                Auth.InvokeDelegate(() => callback?.Invoke(code, autocompleteList));
            });
        }

        /// <summary>
        /// Search allows spheres to be looked up by name, or a partial name, in the user's own account or published by organisations they are a member of
        /// </summary>
        /// <param name="query">The sphere name, or partial name</param>
        /// <param name="cursor">The paging cursor, or null</param>
        /// <param name="fullText">Whether to use full text search</param>
        /// <param name="callback">The callback</param>
        public static void Search(string query, string cursor, bool fullText, CompletionCallback callback)
        {
            // The fullText flag picks the endpoint, and the query is always escaped.
            StringBuilder url = new StringBuilder((fullText ? "user/spheres_search_full_text" : "user/spheres_search") + "?query=" + Uri.EscapeDataString(query));
            // A cursor from a previous page is appended exactly as given, and a null cursor
            // requests the first page.
            if (cursor != null)
                url.Append("&cursor=" + cursor);
            int attemptCount = 1;
            Auth.Request(HttpMethod.Get, url.ToString(), null, attemptCount, delegate (HttpStatusCode code, Stream data, int newAttemptCount) {
            attemptCount = newAttemptCount;

                if (code != HttpStatusCode.OK)
                {
                    Auth.InvokeDelegate(() => callback?.Invoke(code, null));
					return;
                }

                SearchResults searchResults;
                try
                {
                    // Decoded and reported the same way as AutoComplete, including status 0 on
                    // decoding failure.
                    searchResults = CloudSerializationManager.Deserialize<SearchResults>(data);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine("Error deserialising SearchResults: " + e.ToString());
                    Auth.InvokeDelegate(() => callback?.Invoke(0, null));
					return;
                }

			    Auth.InvokeDelegate(() => callback?.Invoke(code, searchResults));
            });
        }

        /// <summary>
        /// Search allows spheres to be looked up by name, or a partial name, from the public catalogue
        /// </summary>
        /// <param name="query">The sphere name, or partial name</param>
        /// <param name="cursor">The paging cursor, or null</param>
        /// <param name="callback">The callback</param>
        public static void PublicSpheres(string query, string cursor, CompletionCallback callback)
        {
            // Uses the same paging and reporting rules as Search, against the public catalogue
            // endpoint, which has no full-text variant.
            StringBuilder url = new StringBuilder("public/spheres?query="+ Uri.EscapeDataString(query));
            if (cursor != null)
                url.Append("&cursor=" + cursor);
            int attemptCount = 1;
            Auth.Request(HttpMethod.Get, url.ToString(), null, attemptCount, delegate (HttpStatusCode code, Stream data, int newAttemptCount) {
                attemptCount = newAttemptCount;

                if (code != HttpStatusCode.OK)
                {
                    Auth.InvokeDelegate(() => callback?.Invoke(code, null));
					return;
                }

                SearchResults searchResults;
                try
                {
                    searchResults = CloudSerializationManager.Deserialize<SearchResults>(data);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine("Error deserialising SearchResults: " + e.ToString());
                    Auth.InvokeDelegate(() => callback?.Invoke(0, null));
					return;
                }

                Auth.InvokeDelegate(() => callback?.Invoke(code, searchResults));
            });
        }

        /// <summary>
        /// On OK, the callback receives an EmailVerificationInfo. Otherwise it receives the status
        /// with null data.
        /// </summary>
        public static void GetEmailVerificationStatus(CompletionCallback callback)
        {
            int attemptCount = 1;
            Auth.Request(HttpMethod.Get, "user/email-verification-status", null, attemptCount, delegate (HttpStatusCode code, Stream data, int newAttemptCount)
            {
                attemptCount = newAttemptCount;

                if (code != HttpStatusCode.OK)
                {
                    Auth.InvokeDelegate(() => callback?.Invoke(code, null));
                    return;
                }

                // An unreadable or empty body still yields an info object with every flag false,
                // not null.
                EmailVerificationInfo info = ParseEmailVerification(ReadText(data));
                Auth.InvokeDelegate(() => callback?.Invoke(code, info));
            });
        }

        public static void SendVerificationEmail(CompletionCallback callback)
        {
            int attemptCount = 1;
            Auth.Request(HttpMethod.Post, "user/send-verification-email", null, attemptCount, delegate (HttpStatusCode code, Stream data, int newAttemptCount)
            {
                attemptCount = newAttemptCount;
                // The trimmed response text is delivered only for OK. Other statuses give null,
                // and an OK with no stream gives an empty string.
                string result = code == HttpStatusCode.OK ? ReadText(data) : null;
                Auth.InvokeDelegate(() => callback?.Invoke(code, result));
            });
        }

        public static void SubmitVerificationCode(string code, CompletionCallback callback)
        {
            Func<HttpContent> createContent = () =>
            {
                var form = new MultipartFormDataContent(Guid.NewGuid().ToString());
                // A null code is sent as an empty "code" form field rather than being omitted.
                form.Add(new StringContent(code ?? ""), "code");
                return form;
            };

            int attemptCount = 1;
            Auth.Request(HttpMethod.Post, "user/verify-email-code", createContent, attemptCount, delegate (HttpStatusCode statusCode, Stream data, int newAttemptCount)
            {
                attemptCount = newAttemptCount;
                string result = statusCode == HttpStatusCode.OK ? ReadText(data) : null;
                Auth.InvokeDelegate(() => callback?.Invoke(statusCode, result));
            });
        }

        /// <summary>
        /// Returns the whole body as trimmed UTF-8 text. A null stream or a read error gives an
        /// empty string.
        /// </summary>
        private static string ReadText(Stream data)
        {
            if (data == null)
                return "";
            try
            {
                // The final true argument leaves the stream open when the reader is disposed, so
                // ownership stays with the caller of the response delegate.
                using (StreamReader reader = new StreamReader(data, Encoding.UTF8, false, 1024, true))
                    return reader.ReadToEnd().Trim();
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("Error reading text response: " + e);
                return "";
            }
        }

        /// <summary>
        /// Parses comma-separated key=value pairs. For example, "verified=1,enforced=0,nag=1" sets
        /// Verified true, Enforced false and NagEnabled true.
        /// </summary>
        private static EmailVerificationInfo ParseEmailVerification(string text)
        {
            EmailVerificationInfo info = new EmailVerificationInfo();
            if (string.IsNullOrEmpty(text))
                return info;

            string[] pairs = text.Split(',');
            for (int i = 0; i < pairs.Length; ++i)
            {
                string[] parts = pairs[i].Split('=');
                // Pieces without exactly one '=', such as "nag" or "a=b=c", are skipped.
                if (parts.Length != 2)
                    continue;

                string key = parts[0].Trim();
                // Only the exact value "1" counts as true, so "true" or "2" read as false.
                bool flag = parts[1].Trim() == "1";
                // Unknown keys are ignored. A repeated key takes the value of its last occurrence.
                if (key == "verified")
                    info.Verified = flag;
                else if (key == "enforced")
                    info.Enforced = flag;
                else if (key == "nag")
                    info.NagEnabled = flag;
            }

            return info;
        }
    }

    /// <summary>
    /// Email verification flags parsed from the server's status text. All three default to false.
    /// </summary>
    public class EmailVerificationInfo
    {
        public bool Verified;
        public bool Enforced;
        public bool NagEnabled;
    }
}
