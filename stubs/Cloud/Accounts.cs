// Stand-in for the Garvora cloud's sign-in service: staff accounts come from seed.json, a one-time code is
// printed to the console instead of mailed, tokens are random strings kept in auth.json under the data dir.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal sealed record Staff(string Id, string Email, string Name, string Role, string Pin);

internal sealed class TokenSession
{
    public string Staff { get; set; } = "";
    public string Refresh { get; set; } = "";
    public string IdToken { get; set; } = "";
    public DateTimeOffset IdExpires { get; set; }
}

internal sealed class DeviceGrant
{
    public string UserCode = "", As = "";
    public DateTimeOffset Expires;
    public Staff? ApprovedBy;
    public JsonObject? Place;
}

internal sealed class Accounts
{
    private readonly object _gate = new();
    private readonly string _file;
    private readonly TimeSpan _ttl;
    private readonly List<TokenSession> _sessions;
    private readonly Dictionary<string, (string Email, string Code, DateTimeOffset Expires)> _codes = new();
    private readonly Dictionary<string, DeviceGrant> _devices = new();
    private readonly Dictionary<string, Staff> _socialCodes = new();

    public Accounts(JsonObject seed, string file, TimeSpan ttl)
    {
        OwnerId = (string)seed["owner"]!["id"]!;
        Staff = seed["staff"]!.AsArray()
            .Select(s => new Staff((string)s!["id"]!, (string)s["email"]!, (string)s["name"]!, (string)s["role"]!, (string)s["pin"]!))
            .ToList();
        _file = file;
        _ttl = ttl;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        _sessions = File.Exists(file) ? JsonSerializer.Deserialize<List<TokenSession>>(File.ReadAllText(file))! : new();
    }

    public string OwnerId { get; }
    public IReadOnlyList<Staff> Staff { get; }

    public Staff? ByEmail(string? email) =>
        Staff.FirstOrDefault(s => string.Equals(s.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Prints a line to the console and appends it to cloud.log beside auth.json.</summary>
    private void Say(string line)
    {
        Console.WriteLine("[cloud-stub] " + line);
        lock (_gate) File.AppendAllText(Path.Combine(Path.GetDirectoryName(_file)!, "cloud.log"), line + "\n");
    }

    private static string Random(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));

    /// <summary>Issues a one-time code for a staff e-mail and prints it (the stand-in for the mail).</summary>
    public bool SendCode(string email)
    {
        if (ByEmail(email) is not { } staff) return false;
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        lock (_gate) _codes[staff.Email] = (staff.Email, code, DateTimeOffset.UtcNow.AddMinutes(10));
        Say($"код входа для {staff.Email}: {code}");
        return true;
    }

    /// <summary>Checks and spends a one-time code.</summary>
    public Staff? Verify(string email, string code)
    {
        var staff = ByEmail(email);
        lock (_gate)
        {
            if (staff is null || !_codes.TryGetValue(staff.Email, out var c) || c.Expires < DateTimeOffset.UtcNow || c.Code != code.Trim())
                return null;
            _codes.Remove(staff.Email);
        }
        return staff;
    }

    public (string DeviceCode, string UserCode) StartDevice(string asWho)
    {
        var grant = new DeviceGrant
        {
            UserCode = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8),
            As = asWho,
            Expires = DateTimeOffset.UtcNow.AddMinutes(10),
        };
        var deviceCode = Random(16);
        lock (_gate) _devices[deviceCode] = grant;
        Say($"код устройства ({asWho}): {grant.UserCode}");
        return (deviceCode, grant.UserCode);
    }

    public bool ApproveDevice(string userCode, Staff staff, JsonObject place)
    {
        lock (_gate)
        {
            var grant = _devices.Values.FirstOrDefault(g => g.UserCode == userCode.Trim().ToUpperInvariant() && g.Expires > DateTimeOffset.UtcNow);
            if (grant is null) return false;
            grant.ApprovedBy = staff;
            grant.Place = place;
            return true;
        }
    }

    /// <summary>null grant: unknown or expired; null staff: still pending.</summary>
    public DeviceGrant? PollDevice(string deviceCode)
    {
        lock (_gate)
        {
            if (!_devices.TryGetValue(deviceCode, out var g) || g.Expires < DateTimeOffset.UtcNow) return null;
            if (g.ApprovedBy is not null) _devices.Remove(deviceCode);
            return g;
        }
    }

    public string SocialCode(Staff staff)
    {
        var code = Random(16);
        lock (_gate) _socialCodes[code] = staff;
        return code;
    }

    public Staff? SpendSocialCode(string code)
    {
        lock (_gate) return _socialCodes.Remove(code, out var s) ? s : null;
    }

    /// <summary>Opens a token session for the staff member and answers the token set.</summary>
    public JsonObject Open(Staff staff)
    {
        var s = new TokenSession { Staff = staff.Id, Refresh = Random(32) };
        lock (_gate)
        {
            _sessions.Add(s);
            return Issue(s);
        }
    }

    public JsonObject? Refresh(string refresh)
    {
        lock (_gate)
        {
            var s = _sessions.FirstOrDefault(x => x.Refresh == refresh);
            return s is null ? null : Issue(s);
        }
    }

    public void Revoke(string refresh)
    {
        lock (_gate)
        {
            _sessions.RemoveAll(x => x.Refresh == refresh);
            Save();
        }
    }

    /// <summary>The staff member a live id token belongs to.</summary>
    public Staff? Check(string? idToken)
    {
        if (string.IsNullOrEmpty(idToken)) return null;
        lock (_gate)
        {
            var s = _sessions.FirstOrDefault(x => x.IdToken == idToken && x.IdExpires > DateTimeOffset.UtcNow);
            return s is null ? null : Staff.FirstOrDefault(x => x.Id == s.Staff);
        }
    }

    public Staff? Check(HttpRequest req)
    {
        var h = req.Headers.Authorization.ToString();
        return Check(h.StartsWith("Bearer ", StringComparison.Ordinal) ? h[7..] : req.Query["token"].ToString());
    }

    private JsonObject Issue(TokenSession s)
    {
        var staff = Staff.First(x => x.Id == s.Staff);
        s.IdToken = Random(32);
        s.IdExpires = DateTimeOffset.UtcNow.Add(_ttl);
        Save();
        return new JsonObject
        {
            ["idToken"] = s.IdToken,
            ["refreshToken"] = s.Refresh,
            ["expiresIn"] = (int)_ttl.TotalSeconds,
            ["ownerId"] = OwnerId,
            ["staffId"] = staff.Id,
            ["email"] = staff.Email,
            ["name"] = staff.Name,
            ["role"] = staff.Role,
        };
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, JsonSerializer.Serialize(_sessions));
    }
}
