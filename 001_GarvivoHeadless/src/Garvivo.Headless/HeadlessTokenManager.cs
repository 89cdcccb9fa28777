namespace Garvivo.Headless;

/// <summary>
/// Minimal <see cref="Garvivo.CloudClient.ITokenManager"/> for headless processes —
/// no MonoGame Game instance and no singletons. Token and user id are set via
/// <see cref="Login"/>.
/// </summary>
internal sealed class HeadlessTokenManager : Garvivo.CloudClient.ITokenManager
{
    private readonly string _appId;

    public HeadlessTokenManager( string appId )
    {
        _appId = appId;
    }

    public string Token { get; private set; }
    public string UserId { get; private set; }
    public string AppId { get { return _appId; } }

    public void Login( string userId, string token )
    {
        UserId = userId;
        Token = token;
    }

    public void Clear()
    {
        UserId = null;
        Token = null;
    }

    public static string LoadOrCreateAppId( string dir )
    {
        string path = System.IO.Path.Combine( dir, "install_id" );
        if ( System.IO.File.Exists( path ) )
        {
            // Trim drops surrounding whitespace, such as a trailing newline.
            string id = System.IO.File.ReadAllText( path ).Trim();
            // A blank or whitespace-only file counts as missing, so a fresh id is written over it.
            if ( !string.IsNullOrEmpty( id ) )
            {
                return id;
            }
        }
        string fresh = System.Guid.NewGuid().ToString();
        // The directory must already exist; WriteAllText throws otherwise, and the id is persisted
        // so later runs reuse it.
        System.IO.File.WriteAllText( path, fresh );
        return fresh;
    }
}
