/*
 * Sends cloud API calls through one static gateway, which Initialize must set up first with the
 * HTTP client, the task scheduler that requests run on, the token store and the delegate that
 * moves callbacks onto the caller's thread. The login, account and generic Request methods all
 * funnel into the internal Request overload. That overload wraps the call in an AuthRequest and
 * queues its ProcessRequest on the request scheduler. ProcessRequest adds the Authorization header
 * (a given password or token string, or the stored token when none is given), throttles, sends,
 * and retries server errors and status-less failures up to a limit. It then raises the status
 * events and RequestComplete and hands the status code and body to the caller's callback.
 * Login-type calls share a flag so that only one of them is in flight at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace Garvivo.CloudClient
{
    public static class Auth
    {
        /// <summary>
        /// The GARVIVO_CLOUD_URL override is used as it stands and request paths are appended by
        /// plain string concatenation, so it has to end with a slash just as the default does.
        /// </summary>
        internal static readonly string CloudBaseUrl = Environment.GetEnvironmentVariable("GARVIVO_CLOUD_URL") ?? "https://cloud-api.example/";
        /// <summary>
        /// One throttle shared by all requests; each attempt in ProcessRequest, retries included,
        /// awaits it before sending.
        /// </summary>
        internal static readonly RequestThrottle RequestThrottle = new RequestThrottle(1000, 2);

        /// <summary>
        /// Raised through InvokeDelegate once per AuthRequest after its final attempt, with the
        /// endpoint minus query string, one status code per attempt and the elapsed time.
        /// </summary>
        public static event EventHandler<CloudRequestEventArgs> RequestComplete;

        /// <summary>
        /// Raised through InvokeDelegate whenever a response comes back 401, including password
        /// logins that are refused.
        /// </summary>
        public static event EventHandler<EventArgs> AuthenticationFailed;

        /// <summary>
        /// Raised synchronously by LoginWithToken before its request is queued, with null sender
        /// and args.
        /// </summary>
        public static event EventHandler<EventArgs> StartLoginWithToken;

        /// <summary>
        /// Runs an action on the caller's thread; set by Initialize and used for the events and
        /// most callbacks, so it must be set before any request completes or the connectivity timer
        /// fires.
        /// </summary>
        internal static Action<Action> InvokeDelegate;

        /// <summary>
        /// Supplies the install id, user id and token that auth strings are built from; its Login
        /// method stores the result of a successful login.
        /// </summary>
        internal static ITokenManager TokenManager;

        private static TaskFactory _requestTaskFactory;

        /// <summary>
        /// Number of SendAsync calls currently awaiting a response; changed only through
        /// Interlocked and read through Volatile.
        /// </summary>
        private static int _inFlightRequestCount;

        /// <summary>
        /// When non-empty, the AuthRequest constructor appends it to every request URL as a
        /// debug_ajax query parameter.
        /// </summary>
        public static string DebugAjaxPass;

        public static int InFlightRequestCount => Volatile.Read(ref _inFlightRequestCount);

        public static TaskFactory RequestTaskFactory => _requestTaskFactory;

        private static TaskScheduler _requestScheduler;

        /// <summary>
        /// Set while a login-type request is queued or running; LoginRequest refuses a second one
        /// until the first completes.
        /// </summary>
        private static bool _loggingIn;

        /// <summary>
        /// Put into the User-Agent header of each request.
        /// </summary>
        internal static string Version;

        private static HttpClient _httpClient;

        /// <summary>
        /// Must run before any other member: it creates the shared HttpClient with a 60-second
        /// timeout, builds the task factory that requests are queued on, stores the token manager
        /// and invoke delegate, and hooks the connectivity retry timer.
        /// </summary>
        public static void Initialize(
            ITokenManager ourTokenManager,
            TaskScheduler ourRequestScheduler,
            Action<Action> ourInvokeDelegate,
            string version)
        {
            Version = version;

            _httpClient = new HttpClient();
            _httpClient.Timeout = TimeSpan.FromSeconds(60);

            _requestScheduler = ourRequestScheduler;
            _requestTaskFactory = new TaskFactory(_requestScheduler);
            TokenManager = ourTokenManager;
            InvokeDelegate = ourInvokeDelegate;
            ConnectivityNotifier.Initialize();
        }

        /// <summary>
        /// Posts to the login endpoint with the password as the Authorization header; on success
        /// the returned user id and token are stored in TokenManager.
        /// </summary>
        public static void Login(string email, string password, CompletionCallback callback)
        {
            LoginOrRegister("user/login/login", email, password, callback);
        }

        /// <summary>
        /// Same flow as Login against the register endpoint, which AnonymousUsage records as a
        /// registration attempt.
        /// </summary>
        public static void Register(string email, string password, CompletionCallback callback)
        {
            LoginOrRegister("user/login/register", email, password, callback);
        }

        /// <summary>
        /// Uses the stored token for Authorization and sends the password in the
        /// AdditionalAuthorization header. The attempt count starts at 1, so a failing call is sent
        /// at most three times. The callback runs on the request scheduler rather than through
        /// InvokeDelegate and receives only the status code.
        /// </summary>
        public static void DeleteAccount(string email, string password, CompletionCallback callback)
        {
            Request(
                HttpMethod.Post,
                "user/self_close",
                null,
                1,
                delegate (HttpStatusCode code, Stream data, int newAttemptCount)
                {
                    callback.Invoke(code, null);
                },
                true,
                false,
                null,
                password);
        }

        /// <summary>
        /// Trades another install's user id, install id and token, sent as a TokenAuth
        /// Authorization header, for a login bound to this install's AppId; on 200 the deserialized
        /// LoginInfo is stored in TokenManager.
        /// </summary>
        public static void LoginWithToken(string userId, string otherinstallId, string otherToken, CompletionCallback callback)
        {
            var startLoginWithToken = StartLoginWithToken;
            if (startLoginWithToken != null)
                startLoginWithToken(null, null);

            var endPoint = "user/login/exchange-token?new_install_id=" + Uri.EscapeDataString(TokenManager.AppId);
            var authString = "TokenAuth:auth_user_id=" + userId + "&auth_install_id=" + otherinstallId + "&auth_token=" + otherToken;

            LoginRequest(endPoint, delegate(HttpStatusCode code, Stream data, int attemptCount)
            {
                if (code != HttpStatusCode.OK)
                {
                    callback?.Invoke(code, null);
                    return;
                }
                LoginInfo loginInfo;
                try
                {
                    loginInfo = CloudSerializationManager.Deserialize<LoginInfo>(data);
                }
                catch (Exception e)
                {
                    Trace.WriteLine("Error deserialising LoginInfo: " + e.ToString());
                    // A body that cannot be deserialized reaches the caller as status 0, the same
                    // code used for network failures.
                    callback?.Invoke(0, null);
                    return;
                }

                TokenManager.Login(loginInfo.UserId, loginInfo.Token);

                callback?.Invoke(HttpStatusCode.OK, null);
            },
            authString);
        }

        /// <summary>
        /// The empty auth header keeps ProcessRequest from substituting the stored token and also
        /// makes it leave out the Authorization header, so the request goes out without
        /// credentials; it still counts as a login request and is refused while another one runs.
        /// </summary>
        public static void ResetPassword(string email, CompletionCallback callback)
        {
            LoginRequest("user/login/reset-start?email=" + Uri.EscapeDataString(email), delegate(HttpStatusCode code, Stream data, int attemptCount)
            {
                if (code != HttpStatusCode.OK)
                {
                    callback?.Invoke(code, null);
                    return;
                }

                callback?.Invoke(HttpStatusCode.OK, null);
            }, "");
        }

        /// <summary>
        /// Sends the current password as Authorization and the new one as AdditionalAuthorization;
        /// the callback receives only the status code.
        /// </summary>
        public static void ChangePassword(string email, string currentPassword, string newPassword, CompletionCallback callback)
        {
            LoginRequest("user/login/change_password?email=" + Uri.EscapeDataString(email), delegate(HttpStatusCode code, Stream data, int attemptCount)
            {
                if (code != HttpStatusCode.OK)
                {
                    callback?.Invoke(code, null);
                    return;
                }

                callback?.Invoke(HttpStatusCode.OK, null);
            }, currentPassword, newPassword);
        }

        /// <summary>
        /// Shared body of Login and Register: the install id and email go into the query string,
        /// both escaped, and the password into the Authorization header, while the endpoint suffix
        /// decides whether AnonymousUsage records a login or a registration.
        /// </summary>
        private static void LoginOrRegister(string endpoint, string email, string password, CompletionCallback callback)
        {
            var endPoint = endpoint + "?install_id=" + Uri.EscapeDataString(TokenManager.AppId) + "&email=" + Uri.EscapeDataString(email);

            Console.WriteLine($"Auth.LoginOrRegister: requesting {endpoint} for {email}");
            bool isRegister = endpoint.EndsWith("register", StringComparison.Ordinal);
            AnonymousUsage.Tried(isRegister);

            LoginRequest(endPoint, delegate(HttpStatusCode code, Stream data, int attemptCount)
            {
                Console.WriteLine($"Auth.LoginOrRegister callback: code={code} attemptCount={attemptCount} hasData={(data != null)}");
                AnonymousUsage.Answered(isRegister, code);
                if (code != HttpStatusCode.OK)
                {
                    callback?.Invoke(code, null);
                    return;
                }

                LoginInfo loginInfo;
                try
                {
                    // data is non-null here, because the InvokeDelegate path of ProcessRequest
                    // hands over a MemoryStream, empty when no body was read.
                    Console.WriteLine($"Auth.LoginOrRegister: deserializing LoginInfo from {data.Length} bytes");
                    loginInfo = CloudSerializationManager.Deserialize<LoginInfo>(data);
                    Console.WriteLine($"Auth.LoginOrRegister: deserialized OK, userId={loginInfo?.UserId}, hasToken={(loginInfo?.Token != null)}");
                }
                catch (Exception e)
                {
                    Console.WriteLine("Auth.LoginOrRegister: deserialization FAILED: " + e.GetType().Name + ": " + e.Message);
                    Trace.WriteLine("Error deserialising LoginInfo: " + e.ToString());
                    callback?.Invoke(0, null);
                    return;
                }

                TokenManager.Login(loginInfo.UserId, loginInfo.Token);
                Console.WriteLine("Auth.LoginOrRegister: TokenManager.Login called, invoking completion callback");

                callback?.Invoke(HttpStatusCode.OK, null);
            }, password);
        }

        /// <summary>
        /// If a login-type call is already running, the callback is queued through InvokeDelegate
        /// with status 0 and attempt count 0, and nothing is sent. Otherwise the request goes out
        /// with network-error updates off and callback marshalling on. The flag is cleared before
        /// the caller's callback runs, so that callback may itself start another login.
        /// </summary>
        private static void LoginRequest(string uri, RequestCallback callback, string authHeader, string optionalAuthHeader = null)
        {
            if (_loggingIn)
            {
                InvokeDelegate(() =>
                    callback?.Invoke(0, null, 0));
                return;
            }
            _loggingIn = true;
            Request(
                HttpMethod.Post,
                uri,
                null,
                0,
                delegate (HttpStatusCode code, Stream data, int attemptCount)
                {
                    _loggingIn = false;
                    callback(code, data, attemptCount);
                },
                false,
                true,
                authHeader,
                optionalAuthHeader);
        }

        /// <summary>
        /// Token-authenticated request whose callback is marshalled through InvokeDelegate;
        /// useRefresh is passed on as updateOnNetworkError.
        /// </summary>
        public static void Request(HttpMethod method, string path, Func<HttpContent> postData, int attemptCount, RequestCallback callback, bool useRefresh = true)
        {
            Request(method, path, postData, attemptCount, callback, useRefresh, true);
        }

        /// <summary>
        /// With no stored token it fails fast: the callback gets status 0, no stream and attempt
        /// count 3, the same value as the retry limit in ProcessRequest. It is delivered either
        /// through InvokeDelegate or as a task on the request scheduler, so it never runs
        /// synchronously inside this call.
        /// </summary>
        public static void Request(HttpMethod method, string path, Func<HttpContent> postData, int attemptCount, RequestCallback callback, bool updateOnNetworkError, bool useInvokeCallback)
        {
            if (string.IsNullOrEmpty(TokenManager.Token))
            {
                if (useInvokeCallback)
                {
                    InvokeDelegate(
                        delegate
                        {
                            callback?.Invoke(0, null, 3);
                        });
                }
                else
                {
                    _requestTaskFactory.StartNew(
                        delegate
                        {
                            callback?.Invoke(0, null, 3);
                        });
                }
                return;
            }

            // A null auth header makes ProcessRequest fill in the token string when the request
            // actually runs.
            Request(method, path, postData, attemptCount, callback, updateOnNetworkError, useInvokeCallback, null);
        }

        /// <summary>
        /// Every request path ends here; the work runs later on the request scheduler, so this
        /// returns before anything is sent.
        /// </summary>
        internal static void Request(HttpMethod method, string path, Func<HttpContent> postData, int attemptCount, RequestCallback callback, bool updateOnNetworkError, bool useInvokeCallback, string authHeader, string optionalAuthHeader = null)
        {
            var authRequest = new AuthRequest(method, path, authHeader, optionalAuthHeader, postData, attemptCount, updateOnNetworkError, useInvokeCallback, callback);
            _requestTaskFactory.StartNew(authRequest.ProcessRequest);
        }

        /// <summary>
        /// These extension helpers invoke a callback only when it is non-null.
        /// </summary>
        public static void SafeRaise(this CompletionCallback callback, HttpStatusCode code, object data)
        {
            if (callback != null)
                callback(code, data);
        }

        public static void SafeRaise(this RequestCallback callback, HttpStatusCode code, Stream data, int attemptCount)
        {
            callback?.Invoke(code, data, attemptCount);
        }

        /// <summary>
        /// Built from the current TokenManager values at call time, without escaping; requests that
        /// rely on the stored token get this string as their Authorization header.
        /// </summary>
        public static string GetTokenAuthString()
        {
            return "TokenAuth:auth_user_id=" + TokenManager.UserId + "&auth_install_id=" + TokenManager.AppId + "&auth_token=" + TokenManager.Token;
        }

        public static Uri GetFacebookAuthUri()
        {
            // The whole credential string is escaped into one authorization query value.
            return new Uri("https://web-portal.example/web/user/login/facebook?authorization=" + Uri.EscapeDataString(GetTokenAuthString()));
        }

        /// <summary>
        /// Status 0 means no HTTP status was obtained (a send failure, a missing token or a login
        /// already running); attemptCount is the retry counter when the request finished.
        /// </summary>
        public delegate void RequestCallback(HttpStatusCode code, Stream data, int attemptCount);

        /// <summary>
        /// Holds one logical request across all its attempts; RetryAfterDelay re-queues this same
        /// instance, so the attempt counter, the recorded status codes and the start time carry
        /// over between tries.
        /// </summary>
        private class AuthRequest
        {
            private readonly RequestCallback _callback;

            private readonly HttpMethod _method;

            private readonly string _optionalAuthHeader;

            private readonly Uri _uri;

            private readonly Func<HttpContent> _postData;

            /// <summary>
            /// One entry per attempt that reached the status switch, in order; this same list
            /// object is handed to RequestComplete.
            /// </summary>
            private readonly List<HttpStatusCode> _responseCodes = new List<HttpStatusCode>();

            /// <summary>
            /// Taken at construction, so the reported response time includes queueing, throttling
            /// and retry delays.
            /// </summary>
            private readonly long _startTime = Stopwatch.GetTimestamp();

            private readonly bool _updateOnNetworkError;

            private readonly bool _useInvokeCallback;

            private int _attemptCount;

            /// <summary>
            /// Null means use the stored token; the first ProcessRequest fills it in, and retries
            /// then reuse that header unchanged.
            /// </summary>
            private string _authHeader;

            /// <summary>
            /// Token captured when the header was filled in automatically, compared with the
            /// current token after the response to detect a login or logout that happened in
            /// between.
            /// </summary>
            private string _autoUsedToken;

            /// <summary>
            /// True when the caller supplied the auth header, which switches that token-change
            /// check off.
            /// </summary>
            private bool _passedToken;

            public AuthRequest(HttpMethod method, string path, string authHeader, string optionalAuthHeader, Func<HttpContent> postData, int attemptCount, 
                bool updateOnNetworkError, bool useInvokeCallback, RequestCallback callback)
            {
                _method = method;
                var finalPath = path;
                // The debug parameter is joined with ? or & depending on whether the path already
                // carries a query string.
                if (!string.IsNullOrEmpty(DebugAjaxPass))
                    finalPath += ((finalPath.Contains("?")) ? "&" : "?") + "debug_ajax=" + Uri.EscapeDataString(DebugAjaxPass);
                _uri = new Uri(CloudBaseUrl + finalPath, true);
                _authHeader = authHeader;
                _optionalAuthHeader = optionalAuthHeader;
                _attemptCount = attemptCount;
                _updateOnNetworkError = updateOnNetworkError;
                _useInvokeCallback = useInvokeCallback;
                _callback = callback;
                _postData = postData;
                _passedToken = true;
                _autoUsedToken = null;
            }

            private void Log(string message, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
            {
                Trace.WriteLine(message + " on line " + line );
            }

            /// <summary>
            /// Runs one attempt: it either returns early to retry, or finishes by raising the
            /// status events and RequestComplete and then reporting to the callback.
            /// </summary>
            public async void ProcessRequest()
            {
                if (_authHeader == null)
                {
                    // The token is checked again because it may have been cleared after the
                    // request was queued; the callback then gets the same status 0 and count 3 as
                    // the fast-fail path in Request.
                    if (string.IsNullOrEmpty(TokenManager.Token))
                    {
                        if (_useInvokeCallback)
                        {
                            InvokeDelegate(
                                delegate
                                {
                                    _callback?.Invoke(0, null, 3);
                                    return;
                                });
                        }
                        else
                        {
                            _callback?.Invoke(0, null, 3);
                        }
                        return;
                    }

                    _autoUsedToken = TokenManager.Token;
                    _authHeader = GetTokenAuthString();
                    _passedToken = false;
                }

                HttpStatusCode statusCode;

                IDisposable responseObj = null;
                Stream responseStream = null;

                try
                {
                    await RequestThrottle.ThrottleRequest().ConfigureAwait(false);

                    var requestMessage = new HttpRequestMessage
                    {
                        RequestUri = this._uri,
                        Method = this._method,
                    };

                    // The content factory is called on each attempt, so every retry sends freshly
                    // built content; it is ignored for methods other than POST.
                    if (this._method == HttpMethod.Post && this._postData != null)
                    {
                        requestMessage.Content = this._postData();
                    }

                    // An empty string leaves the header out entirely, which ResetPassword relies
                    // on.
                    if (this._authHeader != "")
                    {
                        requestMessage.Headers.TryAddWithoutValidation("Authorization", _authHeader);
                    }

                    if (!string.IsNullOrEmpty(this._optionalAuthHeader))
                    {
                        requestMessage.Headers.TryAddWithoutValidation("AdditionalAuthorization", _optionalAuthHeader);
                    }

                    requestMessage.Headers.TryAddWithoutValidation("User-Agent", "Garvivo " + Version + " " + Garvivo.CloudClient.AbstractManagers.AbstractOsInfoManager.Instance.Platform);

                    // The counter covers only the send itself; the finally keeps it balanced when
                    // SendAsync throws.
                    Interlocked.Increment(ref _inFlightRequestCount);
                    HttpResponseMessage response;
                    try
                    {
                        response = await _httpClient.SendAsync(requestMessage).ConfigureAwait(false);
                    }
                    finally
                    {
                        Interlocked.Decrement(ref _inFlightRequestCount);
                    }

                    statusCode = response.StatusCode;
                    // Only a 200 body is read; for other statuses the stream stays null, and the
                    // caller sees an empty stream or null.
                    if (statusCode == HttpStatusCode.OK)
                    {
                        responseStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                    }

                    responseObj = response;
                }
                catch (WebException ex) {
                    // When the exception carries a server response, its status and body are used
                    // as a normal result; otherwise the attempt counts as status 0.
                    var webResponse = (HttpWebResponse)ex.Response;
                    responseObj = webResponse;

                    if (webResponse != null)
                    {
                        statusCode = webResponse.StatusCode;
                        responseStream = webResponse.GetResponseStream();
                    }
                    else
                    {
                        statusCode = 0;
                        Trace.WriteLine("WebException when requesting '" + _uri.ToString() + "':" + ex.Message + "\n" + ex.StackTrace);
                        if (ex.InnerException != null)
                        {
                            Trace.WriteLine("Inner exception:" + ex.InnerException.Message + "\n" + ex.InnerException.StackTrace);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log("Auth.cs 489: " + e.Message);

                    // Outside Mono, an InvalidOperationException whose message equals the System
                    // assembly's net_needmorethreads resource string is retried after a delay,
                    // without counting an attempt or recording a status.
                    if (System.Type.GetType("Mono.Runtime") == null)
                    {
                        var rm = new System.Resources.ResourceManager("System", typeof(HttpWebRequest).Assembly);
                        if (e is InvalidOperationException
                            && e.Message == rm.GetString("net_needmorethreads"))
                        {
                            RetryAfterDelay();
                            return;
                        }
                    }

                    statusCode = 0;
                    Trace.WriteLine("Exception when requesting '" + _uri.ToString() + "':" + e.Message + "\n" + e.StackTrace);
                    if (e.InnerException != null)
                    {
                        Trace.WriteLine("Inner exception:" + e.InnerException.Message + "\n" + e.InnerException.StackTrace);
                    }
                }

                _responseCodes.Add(statusCode);
                switch (statusCode)
                {
                    // Server errors and status-less failures are retried while the counter is
                    // below 3: starting from 0 the request is sent up to four times (counts 0, 1,
                    // 2, 3), and starting from 1 up to three. Each retry returns before any event
                    // or callback, so the caller hears only the final outcome.
                    case HttpStatusCode.InternalServerError:
                    case 0:
                        if (_attemptCount < 3)
                        {
                            _attemptCount++;
                            RetryAfterDelay();
                            responseObj?.Dispose();
                            return;
                        }
                        // After the last failed attempt, a connection check is requested only if
                        // the caller asked for network-error updates and the notifier still
                        // reports a connection.
                        InvokeDelegate(
                            delegate
                            {
                                if (_updateOnNetworkError && ConnectivityNotifier.Connected)
                                    ConnectivityNotifier.RaiseConnectionCheckNeeded();
                            });
                        break;
                    case HttpStatusCode.Unauthorized:
                        InvokeDelegate(
                            delegate
                            {
                                var authenticationFailed = AuthenticationFailed;
                                if (authenticationFailed != null)
                                    authenticationFailed(null, null);
                            });
                        break;
                    // A 404 asks for a connection check whenever network-error updates are on,
                    // whatever the current connectivity state.
                    case HttpStatusCode.NotFound:
                        InvokeDelegate(
                            delegate
                            {
                                if (_updateOnNetworkError)
                                    ConnectivityNotifier.RaiseConnectionCheckNeeded();
                            });
                        break;
                }

                // Raised for every final status, not only failures, and queued before the caller's
                // callback.
                InvokeDelegate(
                    delegate
                    {
                        var requestComplete = RequestComplete;
                        if (requestComplete != null)
                        {
                            // The query string is cut off, so a URI ending in
                            // user/login/login?install_id=... is reported as ending in
                            // user/login/login.
                            var indexOfQuestion = this._uri.ToString().IndexOf('?');
                            var endPoint = this._uri.ToString().Substring(0, indexOfQuestion != -1 ? indexOfQuestion : this._uri.ToString().Length);
                            var responseTime = (Stopwatch.GetTimestamp() - _startTime) * (1.0 / Stopwatch.Frequency);
                            requestComplete(null, new CloudRequestEventArgs(endPoint, _responseCodes, responseTime));
                        }
                    });

                if (_useInvokeCallback)
                {
                    // If the auth header was filled in from the stored token and that token has
                    // since changed, the caller gets status 0 and no data in place of this
                    // response.
                    if (!_passedToken && TokenManager.Token != _autoUsedToken)
                    {
                        InvokeDelegate(delegate { _callback?.Invoke(0, null, _attemptCount); });
                        responseObj?.Dispose();
                        return;
                    }

                    // Buffer the response body into an owned MemoryStream so the callback can run on the UI thread
                    // after responseObj has been disposed below.
                    MemoryStream responseStreamCopy;
                    if (responseStream == null)
                    {
                        responseStreamCopy = new MemoryStream(0);
                    }
                    else
                    {
                        responseStreamCopy = new MemoryStream();
                        responseStream.CopyTo(responseStreamCopy);
                        responseStreamCopy.Seek(0, SeekOrigin.Begin);
                        responseStream.Close();
                    }

                    // The callback and its target name are captured for the queued delegate and
                    // the timing logs; an exception from the callback is logged and rethrown on
                    // the invoking thread.
                    var capturedCallback = _callback;
                    string targetName = capturedCallback?.Method != null
                        ? (capturedCallback.Method.DeclaringType?.Name ?? "?") + "." + capturedCallback.Method.Name
                        : "(null)";
                    Console.WriteLine($"Auth.ProcessRequest: about to InvokeDelegate callback, statusCode={statusCode} target={targetName}");
                    InvokeDelegate(
                        delegate
                        {
                            var cbSw = Stopwatch.StartNew();
                            Console.WriteLine($"Auth.ProcessRequest: InvokeDelegate callback FIRED, statusCode={statusCode} target={targetName}");
                            try
                            {
                                capturedCallback?.Invoke(statusCode, responseStreamCopy, _attemptCount);
                            }
                            catch (Exception e)
                            {
                                Trace.WriteLine("Exception handling cloud service response: " + e.StackTrace);
                                throw;
                            }
                            finally
                            {
                                responseStreamCopy.Dispose();
                                cbSw.Stop();
                                // Callbacks that take 100 ms or more are logged as slow.
                                if (cbSw.ElapsedMilliseconds >= 100)
                                    Console.WriteLine($"Auth.ProcessRequest: InvokeDelegate SLOW ms={cbSw.ElapsedMilliseconds} target={targetName}");
                            }
                        });
                }
                else
                {
                    // Without marshalling, the callback runs on the request thread with the live
                    // response stream, which is disposed as soon as it returns, so the body must
                    // be read before returning; the stream is null for statuses other than 200.
                    try
                    {
                        _callback?.Invoke(statusCode, responseStream, _attemptCount);
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine("Exception handling cloud service response: " + e.StackTrace);
                        throw;
                    }
                }

                responseObj?.Dispose();
            }

            /// <summary>
            /// Schedules another ProcessRequest on this same instance after one second, using a
            /// one-shot timer that disposes itself when it fires.
            /// </summary>
            private void RetryAfterDelay()
            {
                var retryTimer = new System.Timers.Timer
                {
                    AutoReset = false,
                    Interval = 1000
                };
                retryTimer.Elapsed += delegate (object e, ElapsedEventArgs s)
                {
                    _requestTaskFactory.StartNew(this.ProcessRequest);
                    retryTimer.Dispose();
                };
                retryTimer.Enabled = true;
            }
        }
    }
}
