// Stands in for the Garvivo cloud: the accounts, spheres (bodies, versions, links), trips and pictures it holds, in memory.
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Garvivo.CloudClient;
using Garvivo.Concepts;

namespace Garvivo.CloudServer;

public class Account
{
    public string UserId;
    public string Email;
    public byte[] Salt;
    public byte[] PasswordHash;
    public string LifetimeId;
    public string PictureLifetimeId;
    public bool Paid;
    public readonly Dictionary<string, string> Tokens = new();            // install id -> token
    public readonly Dictionary<string, StoredTrip> Trips = new();         // trip guid -> trip
    public readonly List<PictureListResult> Pictures = new();             // newest first
}

public class StoredTrip
{
    public Trips.Trip Trip;                                                // decoded with its unknown fields kept
    public long Edited;
}

public class StoredSphere
{
    public long Id;
    public string OwnerId;
    public string Name;
    public bool Public;
    public ulong TimeCreated;
    public ulong TimeLastSaved;
    public string DataVersion = "";                                        // "" until a body is stored
    public int SaveCount;
    public byte[] Body;                                                    // gzip(ThoughtsReader) as uploaded
    public string LastSaveAttemptGuid = "";
    public long DiscardCounter;
    public readonly SortedSet<long> Links = new();
    public int LinkChanges;
    public bool Deleted;
    public long Seq;
    public string Text = "";                                               // meltetix text of the body, for full-text search

    public string LinksVersion => LinkChanges.ToString(CultureInfo.InvariantCulture);
}

public partial class CloudStore
{
    public const int SearchLimit = 50;

    private readonly object _gate = new();
    private readonly Dictionary<string, Account> _byEmail = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Account> _byId = new();
    private readonly Dictionary<long, StoredSphere> _spheres = new();
    private readonly Dictionary<string, (long Id, string UserId, DateTime Expires)> _createKeys = new();
    private readonly Dictionary<string, long> _usedKeys = new();
    private long _nextSphereId = 1000 + RandomNumberGenerator.GetInt32(1, 1000000) * 1000L;
    private long _seq;

    public static ulong Now => (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    private static string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 10000, HashAlgorithmName.SHA256, 32);

    // --- accounts ---

    public (HttpStatusCode, LoginInfo) Register(string email, string password, string installId)
    {
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password) || string.IsNullOrEmpty(installId))
            return (HttpStatusCode.BadRequest, null);
        lock (_gate)
        {
            if (_byEmail.ContainsKey(email))
                return (HttpStatusCode.Conflict, null);
            var salt = RandomNumberGenerator.GetBytes(16);
            var account = new Account
            {
                UserId = Hex(8),
                Email = email.Trim(),
                Salt = salt,
                PasswordHash = Hash(password, salt),
                LifetimeId = Hex(8),
                PictureLifetimeId = Hex(8),
            };
            _byEmail[account.Email] = account;
            _byId[account.UserId] = account;
            return (HttpStatusCode.OK, IssueToken(account, installId));
        }
    }

    public (HttpStatusCode, LoginInfo) Login(string email, string password, string installId)
    {
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password) || string.IsNullOrEmpty(installId))
            return (HttpStatusCode.BadRequest, null);
        lock (_gate)
        {
            if (!_byEmail.TryGetValue(email.Trim(), out var account)
                || !CryptographicOperations.FixedTimeEquals(account.PasswordHash, Hash(password, account.Salt)))
                return (HttpStatusCode.Unauthorized, null);
            return (HttpStatusCode.OK, IssueToken(account, installId));
        }
    }

    private static LoginInfo IssueToken(Account account, string installId)
    {
        var token = Hex(32);
        account.Tokens[installId] = token;
        return new LoginInfo { UserId = account.UserId, AppId = installId, Token = token };
    }

    /// <summary>The account a "TokenAuth:auth_user_id=..&amp;auth_install_id=..&amp;auth_token=.." header names, or null.</summary>
    public Account Authenticate(string header)
    {
        const string prefix = "TokenAuth:";
        if (header == null || !header.StartsWith(prefix, StringComparison.Ordinal))
            return null;
        var parts = new Dictionary<string, string>();
        foreach (var part in header.Substring(prefix.Length).Split('&'))
        {
            int eq = part.IndexOf('=');
            if (eq > 0)
                parts[part.Substring(0, eq)] = part.Substring(eq + 1);
        }
        if (!parts.TryGetValue("auth_user_id", out var userId) || !parts.TryGetValue("auth_install_id", out var installId)
            || !parts.TryGetValue("auth_token", out var token))
            return null;
        lock (_gate)
        {
            if (_byId.TryGetValue(userId, out var account) && account.Tokens.TryGetValue(installId, out var issued)
                && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(issued), Encoding.ASCII.GetBytes(token)))
                return account;
        }
        return null;
    }

    /// <summary>Test-only: marks an account paid (or free again).</summary>
    public bool SetPaid(string email, bool paid)
    {
        lock (_gate)
        {
            if (!_byEmail.TryGetValue(email, out var account))
                return false;
            account.Paid = paid;
            return true;
        }
    }

    // --- sphere list ---

    public SphereList SphereListFor(Account caller, string lifetimeId, long logPosition)
    {
        lock (_gate)
        {
            bool outdated = string.IsNullOrEmpty(lifetimeId) || lifetimeId != caller.LifetimeId || logPosition < 0 || logPosition > _seq;
            var owned = _spheres.Values.Where(s => s.OwnerId == caller.UserId).ToList();
            var live = owned.Where(s => !s.Deleted).OrderByDescending(s => s.TimeLastSaved).ThenByDescending(s => s.Id).ToList();
            var updated = owned.Where(s => outdated ? !s.Deleted : s.Seq > logPosition).Select(s => s.Id).ToArray();

            var list = new SphereList
            {
                Email = caller.Email,
                UserId = caller.UserId,
                LifetimeID = caller.LifetimeId,
                LogPosition = _seq,
                LogFinished = true,
                Outdated = outdated,
                CloudTime = (long)Now,
                SphereOrders = live.Select(s => s.Id).ToArray(),
                UpdatedSpheres = updated,
                MaximumSphereCount = 1000,
                OwnedSphereCount = (ulong)live.Count,
                Options = new UserOptions(),
            };
            foreach (var s in live)
                list.Spheres.Add(ToMessage(s, caller));
            ApplyEntitlements(list, caller);
            return list;
        }
    }

    // A free account unless a test set it paid: the client's own rules on private spheres and trips apply.
    private static void ApplyEntitlements(SphereList list, Account caller)
    {
        list.AccountType = caller.Paid ? "Subscriber" : "Default";
        list.Subscriber = caller.Paid ? 1 : 0;
        list.AllowedSphereSync = caller.Paid;
        list.AllowedTripsSync = caller.Paid;
        list.AllowedPictureSearch = caller.Paid;
        list.AllowedSphereSharing = caller.Paid;
    }

    private Sphere ToMessage(StoredSphere s, Account caller)
    {
        bool own = s.OwnerId == caller.UserId;
        var m = new Sphere
        {
            Id = s.Id,
            TimeCreated = s.TimeCreated,
            Name = s.Name,
            SharingCount = 0,
            Public = s.Public,
            LinkedSpheres = s.Links.ToArray(),
            LinkedSpheresVersion = s.LinksVersion,
            Parent = 0,
            TimeLastSaved = s.TimeLastSaved,
            DataVersion = s.DataVersion,
            LimitMaxViews = 0,
            LimitMaxViewsPublic = 0,
            canEdit = own,
            canCopy = own || s.Public,
            canPendingOwner = false,
            Archived = false,
        };
        if (!own)
        {
            m.Owner = _byId.TryGetValue(s.OwnerId, out var owner) ? owner.Email : s.OwnerId;
            m.SharedWithUs = 1;
        }
        return m;
    }

    private void Bump(StoredSphere s)
    {
        s.Seq = ++_seq;
    }

    private static bool ValidName(string name) =>
        !string.IsNullOrWhiteSpace(name) && !name.Contains('/') && Encoding.UTF8.GetByteCount(name) <= ThoughtsReader.SizeLimitName;

    // Looks a sphere up for reading: 404 unknown or deleted, 403 neither own nor public.
    private HttpStatusCode Readable(Account caller, long id, out StoredSphere s)
    {
        if (!_spheres.TryGetValue(id, out s) || s.Deleted)
            return HttpStatusCode.NotFound;
        if (s.OwnerId != caller.UserId && !s.Public)
            return HttpStatusCode.Forbidden;
        return HttpStatusCode.OK;
    }

    private HttpStatusCode Owned(Account caller, long id, out StoredSphere s)
    {
        if (!_spheres.TryGetValue(id, out s) || s.Deleted)
            return HttpStatusCode.NotFound;
        return s.OwnerId == caller.UserId ? HttpStatusCode.OK : HttpStatusCode.Forbidden;
    }

    // --- create ---

    public string CreateKey(Account caller)
    {
        lock (_gate)
        {
            var key = (_nextSphereId++).ToString(CultureInfo.InvariantCulture) + "~" + Hex(16);
            _createKeys[key] = (long.Parse(key.Split('~')[0], CultureInfo.InvariantCulture), caller.UserId, DateTime.UtcNow.AddHours(1));
            return key;
        }
    }

    public (HttpStatusCode, long) Create(Account caller, string key, string name, bool isPublic)
    {
        lock (_gate)
        {
            if (key != null && _usedKeys.TryGetValue(key, out var made) && _spheres[made].OwnerId == caller.UserId)
                return (HttpStatusCode.OK, made);
            if (key == null || !_createKeys.TryGetValue(key, out var k) || k.UserId != caller.UserId || k.Expires < DateTime.UtcNow)
                return (HttpStatusCode.Gone, 0);
            if (!ValidName(name))
                return (HttpStatusCode.BadRequest, 0);
            if (!isPublic && !caller.Paid)
                return (HttpStatusCode.PaymentRequired, 0);
            _createKeys.Remove(key);
            _usedKeys[key] = k.Id;
            var now = Now;
            var s = new StoredSphere { Id = k.Id, OwnerId = caller.UserId, Name = name, Public = isPublic, TimeCreated = now, TimeLastSaved = now };
            _spheres[s.Id] = s;
            Bump(s);
            return (HttpStatusCode.OK, s.Id);
        }
    }

    // --- read ---

    public (HttpStatusCode, Sphere) Metadata(Account caller, long id)
    {
        lock (_gate)
        {
            var code = Readable(caller, id, out var s);
            return code == HttpStatusCode.OK ? (code, ToMessage(s, caller)) : (code, null);
        }
    }

    public (HttpStatusCode, UpdateCheckResponse) UpdateCheck(Account caller, long id)
    {
        lock (_gate)
        {
            var code = Readable(caller, id, out var s);
            return code == HttpStatusCode.OK ? (code, new UpdateCheckResponse { Id = s.Id, Version = s.DataVersion, LinksVersion = s.LinksVersion }) : (code, null);
        }
    }

    /// <summary>The download framing: version, links version, last save attempt, discard counter (each NUL-ended), then the stored body.</summary>
    public (HttpStatusCode, byte[]) Download(Account caller, long id)
    {
        lock (_gate)
        {
            var code = Readable(caller, id, out var s);
            if (code != HttpStatusCode.OK)
                return (code, null);
            if (s.Body == null)
                return (HttpStatusCode.NotFound, null);
            var output = new MemoryStream();
            foreach (var field in new[] { s.DataVersion, s.LinksVersion, s.LastSaveAttemptGuid, s.DiscardCounter.ToString(CultureInfo.InvariantCulture) })
            {
                var bytes = Encoding.UTF8.GetBytes(field);
                output.Write(bytes, 0, bytes.Length);
                output.WriteByte(0);
            }
            output.Write(s.Body, 0, s.Body.Length);
            return (HttpStatusCode.OK, output.ToArray());
        }
    }

    // --- write ---

    public (HttpStatusCode, UpdateCheckResponse) Save(Account caller, long id, string baseVersion, string saveAttempt, byte[] body)
    {
        if (body == null || body.Length == 0)
            return (HttpStatusCode.BadRequest, null);
        string text = ReadText(body);
        if (text == null)
            return (HttpStatusCode.BadRequest, null);
        lock (_gate)
        {
            var code = Owned(caller, id, out var s);
            if (code != HttpStatusCode.OK)
                return (code, null);
            if (!s.Public && !caller.Paid)
                return (HttpStatusCode.BadRequest, null);              // frozen: the client's save tool reads 400 as that
            if ((baseVersion ?? "") != s.DataVersion)
                return (HttpStatusCode.PreconditionFailed, null);
            s.Body = body;
            s.Text = text;
            s.SaveCount++;
            s.DataVersion = s.SaveCount.ToString(CultureInfo.InvariantCulture);
            s.LastSaveAttemptGuid = Guid.TryParse(saveAttempt, out var g) ? g.ToString() : "";
            s.TimeLastSaved = Now;
            Bump(s);
            return (HttpStatusCode.OK, new UpdateCheckResponse { Id = s.Id, Version = s.DataVersion, LinksVersion = s.LinksVersion });
        }
    }

    /// <summary>The sphere's name and meltetix texts, lower-cased, read from gzip(ThoughtsReader); null when the body does not read.</summary>
    private static string ReadText(byte[] body)
    {
        try
        {
            using var gz = new GZipStream(new MemoryStream(body), CompressionMode.Decompress);
            var reader = CloudSerializationManager.Deserialize<ThoughtsReader>(gz);
            var text = new StringBuilder(reader.Name ?? "");
            foreach (var meltetix in reader.Thorts)
                text.Append('\n').Append(meltetix.Text);
            return text.ToString().ToLowerInvariant();
        }
        catch (Exception e)
        {
            Console.WriteLine("save-v2: body does not read as gzip(ThoughtsReader): " + e.Message);
            return null;
        }
    }

    public HttpStatusCode Rename(Account caller, long id, string name)
    {
        lock (_gate)
        {
            var code = Owned(caller, id, out var s);
            if (code != HttpStatusCode.OK)
                return code;
            if (!ValidName(name))
                return HttpStatusCode.BadRequest;
            s.Name = name;
            Bump(s);
            return HttpStatusCode.OK;
        }
    }

    public HttpStatusCode SetPublic(Account caller, long id, bool isPublic)
    {
        lock (_gate)
        {
            var code = Owned(caller, id, out var s);
            if (code != HttpStatusCode.OK)
                return code;
            if (!isPublic && !caller.Paid)
                return HttpStatusCode.Forbidden;
            s.Public = isPublic;
            Bump(s);
            return HttpStatusCode.OK;
        }
    }

    public HttpStatusCode Delete(Account caller, long id)
    {
        lock (_gate)
        {
            if (_spheres.TryGetValue(id, out var gone) && gone.Deleted && gone.OwnerId == caller.UserId)
                return HttpStatusCode.OK;
            var code = Owned(caller, id, out var s);
            if (code != HttpStatusCode.OK)
                return code;
            s.Deleted = true;
            foreach (var other in s.Links)
            {
                if (_spheres.TryGetValue(other, out var partner) && partner.Links.Remove(s.Id))
                {
                    partner.LinkChanges++;
                    Bump(partner);
                }
            }
            Bump(s);
            return HttpStatusCode.OK;
        }
    }

    // --- search ---

    /// <summary>Cloud ids of the caller's spheres (scope "own") or of public spheres (scope "public") matching every word
    /// of the query in the title, or also in the meltetix text when fullText; an empty query gives the most recent.</summary>
    public long[] Search(Account caller, string query, bool publicScope, bool fullText)
    {
        var terms = (query ?? "").ToLowerInvariant().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        lock (_gate)
        {
            return _spheres.Values
                .Where(s => !s.Deleted && (publicScope ? s.Public : s.OwnerId == caller.UserId))
                .Where(s => terms.All(t => s.Name.ToLowerInvariant().Contains(t) || (fullText && s.Text.Contains(t))))
                .OrderByDescending(s => s.TimeLastSaved).ThenByDescending(s => s.Id)
                .Take(SearchLimit)
                .Select(s => s.Id)
                .ToArray();
        }
    }

    // --- trips ---

    private static string TripKey(Trips.Guid g) => g == null ? "" : g.Hi.ToString("x16") + g.Lo.ToString("x16");

    public HttpStatusCode SaveTrips(Account caller, byte[] gzipped)
    {
        if (!caller.Paid)
            return HttpStatusCode.PaymentRequired;                    // trip sync is an entitlement
        Trips trips;
        try
        {
            using var gz = new GZipStream(new MemoryStream(gzipped), CompressionMode.Decompress);
            trips = CloudSerializationManager.Deserialize<Trips>(gz);
        }
        catch (Exception)
        {
            return HttpStatusCode.BadRequest;
        }
        foreach (var trip in trips.Results)
            foreach (var step in trip.TripSteps)
                if (!long.TryParse(step.SphereId, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                    return HttpStatusCode.BadRequest;
        lock (_gate)
        {
            foreach (var trip in trips.Results)
                caller.Trips[TripKey(trip.Guid)] = new StoredTrip { Trip = trip, Edited = ++_seq };
            return HttpStatusCode.OK;
        }
    }

    public Trips TripsOf(Account caller)
    {
        lock (_gate)
        {
            var result = new Trips();
            result.Results.AddRange(caller.Trips.Values.OrderByDescending(t => t.Edited).Select(t => t.Trip));
            return result;
        }
    }

    public Trips PublicTrips()
    {
        lock (_gate)
        {
            var result = new Trips();
            result.Results.AddRange(_byId.Values.SelectMany(a => a.Trips.Values).Where(t => t.Trip.Public)
                .OrderByDescending(t => t.Edited).Select(t => t.Trip));
            return result;
        }
    }

    // --- pictures ---

    public PictureListResults PictureList(Account caller, bool shared, string lifetimeId)
    {
        lock (caller.Pictures)                                       // as Pictures.cs adds to it
        {
            var result = new PictureListResults
            {
                LifetimeID = caller.PictureLifetimeId,
                Outdated = lifetimeId != caller.PictureLifetimeId,
                PictureLogPosition = caller.Pictures.Count,
            };
            if (!shared)
                result.PictureListItems.AddRange(caller.Pictures);
            return result;
        }
    }
}
