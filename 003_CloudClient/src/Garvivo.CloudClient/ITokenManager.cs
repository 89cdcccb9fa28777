namespace Garvivo.CloudClient
{
    /// <summary>
    /// Login takes only a user ID and a token, so AppId cannot be set through this interface. Clear
    /// is expected to drop the values that Login stored.
    /// </summary>
    public interface ITokenManager
    {
        /// <summary>
        /// The login token associated with the user id. This is a string passed in the in message body to
        /// use as authentication. Token can be expired after a server-specified period (7 days default,
        /// last checked 5 Aug 2020)
        /// </summary>
        string Token { get;  }
        /// <summary>
        /// The user ID associated with the login token. This is a string passed in the in message body to
        /// use as authentication. The User id never expires, but can be disabled on the server.
        /// </summary>
        string UserId { get;  }
        /// <summary>
        /// The app id associated with the login token. This is a string passed in the in message body to
        /// use as authentication.
        /// </summary>
        string AppId { get; }

        /// <summary>
        /// Login saves user credentials (after successful account creation)
        /// </summary>
        /// <param name="userId">The user ID</param>
        /// <param name="token">The associated token</param>
        void Login(string userId, string token);

        /// <summary>
        /// Clear removes the saved user credentials
        /// </summary>
        void Clear();
    }
}
