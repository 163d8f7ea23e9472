/*
 * Verifies signed licence tokens, keeps an activation for the current user and derives a machine
 * id. Class a checks a two-part token's ECDSA signature and reads its fields. Class b loads
 * account, secret, token and last-check time from a DPAPI-protected file, validates the token
 * against the machine id and the clock, and posts to the server to activate or refresh. C hashes a
 * registry value and a firmware UUID into the id that b binds tokens to. Callers build b, usually
 * through C(), call d() to load, then a(...) or F(); E() re-decides A and the status text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace A;

/// <summary>
/// Fields of a verified token; b obtains instances only through the static A, which returns null
/// unless the signature checks and every field parses.
/// </summary>
sealed class a
{
    public string act = ka.qu.k(), acu = ka.qu.k(), B = ka.qu.k();
    public string[] acv = [];
    public DateTimeOffset? acw;
    public DateTimeOffset acx, acy;
    /// <summary>
    /// Feature lookup ignores case.
    /// </summary>
    public bool A(string feature) => acv.Contains(feature, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A token is a base64url payload, a dot, then a base64url signature. The signature is checked
    /// over the raw payload bytes before any JSON is read. A malformed part, bad key, missing
    /// property or wrong type lands in the catch and yields null instead of throwing.
    /// </summary>
    public static a A(string token, string publicKey)
    {
        try
        {
            var parts = token.Split('.');
            if (parts.Length != 2) return null;
            var payload = DecodeBase64Url(parts[0]);
            var signature = DecodeBase64Url(parts[1]);

            using var ecdsa = ECDsa.Create();
            // The key is plain base64 of a SubjectPublicKeyInfo, unlike the token parts.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256)) return null;

            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            var element = root.GetProperty(ka.qu.ec());
            // This integer field must equal 1; any other value, or a non-integer, rejects the
            // token.
            if (element.GetInt32() != 1) return null;
            // JSON null here means no revocation time; any other value must parse as a date.
            var revoked = root.GetProperty(ka.qu.eD());
            return new() {
                B = (element = root.GetProperty(ka.qu.ed())).GetString() ?? ka.qu.k(),
                act = (element = root.GetProperty(ka.qu.eE())).GetString() ?? ka.qu.k(),
                acu = (element = root.GetProperty(ka.qu.ee())).GetString() ?? ka.qu.k(),
                acv = (element = root.GetProperty(ka.qu.eF())).EnumerateArray().Select(item => item.GetString() ?? ka.qu.k()).ToArray(),
                acw = revoked.ValueKind == JsonValueKind.Null ? null : revoked.GetDateTimeOffset(),
                acx = (element = root.GetProperty(ka.qu.ef())).GetDateTimeOffset(),
                acy = (element = root.GetProperty(ka.qu.eG())).GetDateTimeOffset()
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Maps base64url to standard base64 and restores padding: a 22-character segment gives 22 % 4
    /// = 2, so (4 - 2) % 4 = 2 '=' are added; a length divisible by 4 gets none.
    /// </summary>
    static byte[] DecodeBase64Url(string text)
    {
        text = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '='));
    }
}

sealed class b
{
    public const string adt = "remotecut";
    public a A { get; private set; }
    readonly string serverUrl;
    readonly string publicKey;
    readonly string statePath;
    readonly string machineId;
    readonly Func<DateTimeOffset> clock;
    string account = ka.qu.k(), secret = ka.qu.k(), token = ka.qu.k();
    /// <summary>
    /// Last time a token was accepted or refreshed; E fails the token while the clock reads more
    /// than ClockSkew earlier than this.
    /// </summary>
    DateTimeOffset checkedAt;
    public string a() => status;
    void SetStatus(string message) => status = message;
    public string B() => account;
    /// <summary>
    /// F relies on this to decide whether a silent refresh can run.
    /// </summary>
    public bool adu() => secret.Length > 0 && account.Length > 0;
    string status = ka.qu.k();
    public b(string serverUrl, string publicKey, string statePath, string machineId, Func<DateTimeOffset> clock = null)
    {
        this.serverUrl = serverUrl; this.publicKey = publicKey; this.statePath = statePath; this.machineId = machineId; this.clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public static b C()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ka.qu.eB(), ka.qu.eg());
        return new(DefaultServerUrl, DefaultPublicKey, path, global::A.C.A());
    }

    public string c() => machineId;
    public string D() => A == null ? ka.qu.k() : token;

    /// <summary>
    /// Returns null when another machine's token may be used, else a code naming the first failed
    /// test. The local licence must hold the ka.qu.By() feature and be unrevoked and unexpired. The
    /// remote token must verify, carry the claimed id, differ from this machine, share field B and
    /// itself be live. Only the remote expiry gets ClockSkew of grace: a remote token expiring at
    /// 12:00 still passes at 12:09.
    /// </summary>
    public string GetRemoteTokenError(string remoteToken, string remoteMachineId)
    {
        var current = A;
        var now = clock();
        if (current == null || !current.A(ka.qu.By()) || current.acw is { } revokedAt && now >= revokedAt || now >= current.acy) return ka.qu.eH();
        var remote = global::A.a.A(remoteToken, publicKey);
        return remote == null || remote.acu != remoteMachineId || remoteMachineId == machineId ? ka.qu.eh() :
            remote.B != current.B ? ka.qu.eI() :
            !remote.A(ka.qu.By()) || remote.acw is { } remoteRevokedAt && now >= remoteRevokedAt || now >= remote.acy + ClockSkew ? ka.qu.ei() :
            null;
    }

    /// <summary>
    /// A missing file leaves the fields unchanged; an unreadable, undecryptable or incomplete file
    /// resets all four. E runs either way, so A matches what was loaded.
    /// </summary>
    public void d()
    {
        try
        {
            if (File.Exists(statePath))
            {
                using var document = JsonDocument.Parse(ProtectedData.Unprotect(File.ReadAllBytes(statePath), Entropy, DataProtectionScope.CurrentUser));
                var root = document.RootElement;
                account = root.GetProperty(ka.qu.eE()).GetString() ?? ka.qu.k();
                secret = root.GetProperty(ka.qu.eJ()).GetString() ?? ka.qu.k();
                token = root.GetProperty(ka.qu.ej()).GetString() ?? ka.qu.k();
                checkedAt = root.GetProperty(ka.qu.eK()).GetDateTimeOffset();
            }
        }
        catch { account = secret = token = ka.qu.k(); checkedAt = default; }
        E();
    }

    /// <summary>
    /// Tests run in order: signature and machine binding, clock not before issue time or last check
    /// (each with ten minutes' slack), revocation, expiry. The first failure sets the status and
    /// success clears it. Example: issued 09:00, now 08:52 passes, since 08:52 is not before 08:50.
    /// </summary>
    public bool E()
    {
        if (token.Length == 0)
        {
            A = null;
            return false;
        }

        var parsed = global::A.a.A(token, publicKey);
        var now = clock();
        a valid = null;
        if (parsed == null || parsed.acu != machineId) SetStatus(ka.qu.ek());
        else if (now < parsed.acx - ClockSkew || now < checkedAt - ClockSkew) SetStatus(ka.qu.eL());
        else if (parsed.acw is { } revokedAt && now >= revokedAt) SetStatus(ka.qu.el());
        else if (now >= parsed.acy) SetStatus(ka.qu.eM());
        else
        {
            valid = parsed;
            SetStatus(ka.qu.k());
            // Saving only after more than a minute keeps repeated calls from rewriting the file.
            if (now - checkedAt > TimeSpan.FromMinutes(1))
            {
                checkedAt = now;
                Save();
            }
        }
        A = valid;
        return valid != null;
    }

    /// <summary>
    /// Writes the encrypted state to a side file, then moves it over statePath, so the previous
    /// file stays whole until the move. Any failure is ignored and memory keeps the new values.
    /// </summary>
    void Save()
    {
        try
        {
            var data = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
            {
                [ka.qu.eE()] = account,
                [ka.qu.eJ()] = secret,
                [ka.qu.ej()] = token,
                [ka.qu.eK()] = checkedAt
            });
            Directory.CreateDirectory(Path.GetDirectoryName(statePath));
            File.WriteAllBytes(statePath + ka.qu.em(), ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser));
            File.Move(statePath + ka.qu.em(), statePath, true);
        }
        catch { }
    }

    /// <summary>
    /// Activation trims its inputs; F refreshes with stored credentials, or returns global::A.B.B
    /// at once when none are stored.
    /// </summary>
    public Task<B> a(string accountName, string accountSecret) => SendAsync(ka.qu.eN(), accountName.Trim(), accountSecret.Trim(), true);
    public Task<B> F() => adu() ? SendAsync(ka.qu.en(), account, secret, false) : Task.FromResult(global::A.B.B);

    /// <summary>
    /// A reply counts only with status 200 and a token that verifies and is bound to this machine;
    /// the credentials are then replaced and saved before E re-validates. A 403 with one of five
    /// listed codes wipes the secret and token only on refresh. Transport or parse failures and
    /// other replies change nothing but the status, and only when interactive.
    /// </summary>
    async Task<B> SendAsync(string endpoint, string accountName, string accountSecret, bool interactive)
    {
        int statusCode;
        string newToken, errorCode, message;
        try
        {
            var request = new Dictionary<string, string> { [ka.qu.eE()] = accountName, [ka.qu.eJ()] = accountSecret, [ka.qu.ee()] = machineId };
            if (interactive) request[ka.qu.id()] = Environment.MachineName;
            using var response = await Http.PostAsJsonAsync(serverUrl + endpoint, request);
            statusCode = (int)response.StatusCode;
            var body = await response.Content.ReadAsStringAsync();
            using var document = JsonDocument.Parse(body);
            // A missing property gives null; a non-string value makes GetString throw, which the
            // catch treats as a failed request.
            string Read(string name) => document.RootElement.TryGetProperty(name, out var value) ? value.GetString() : null;
            newToken = Read(ka.qu.iE());
            errorCode = Read(ka.qu.ie());
            message = Read(ka.qu.iF());
        }
        catch
        {
            if (interactive) SetStatus(ka.qu.@if());
            return global::A.B.a;
        }
        if (statusCode == 200 && newToken != null && global::A.a.A(newToken, publicKey)?.acu == machineId)
        {
            account = accountName;
            secret = accountSecret;
            token = newToken;
            checkedAt = clock();
            Save();
            E();
            return global::A.B.A;
        }
        if (statusCode == 403 && (errorCode == ka.qu.iG() || errorCode == ka.qu.ig() || errorCode == ka.qu.iH() || errorCode == ka.qu.ih() || errorCode == ka.qu.iI()))
        {
            if (!interactive)
            {
                // The account name is kept, so B() still reports it.
                secret = token = ka.qu.k();
                A = null;
                Save();
            }
            SetStatus(message ?? ka.qu.ii());
            return global::A.B.B;
        }
        if (interactive) SetStatus(message ?? ka.qu.iJ());
        return global::A.B.a;
    }
    static readonly string DefaultServerUrl = ka.qu.eO(), DefaultPublicKey = ka.qu.eo();
    static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(10);
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes(ka.qu.bO());
    /// <summary>
    /// One shared client; a 15-second timeout surfaces as an exception and takes the failure path.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
}

/// <summary>
/// Both sources feed the hash, so a change in either yields a new id and stored tokens then fail
/// the machine check in E.
/// </summary>
static class C
{
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    static extern uint GetSystemFirmwareTable(uint providerSignature, uint tableId, byte[] buffer, uint bufferSize);

    public static string A()
    {
        var registryId = ka.qu.k();
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(ka.qu.eP());
            registryId = key?.GetValue(ka.qu.ep()) as string ?? ka.qu.k();
        }
        catch { }
        var firmwareId = ReadSystemUuid();
        // The computer name is used only when both sources are empty, giving the hash a
        // per-machine input.
        if (registryId.Length == 0 && firmwareId.Length == 0) registryId = Environment.MachineName;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ka.qu.eQ() + registryId + ka.qu.eq() + firmwareId))).ToLowerInvariant();
    }

    /// <summary>
    /// Queries the size with a null buffer, then reads the table; below 8 bytes or a size mismatch
    /// yields ka.qu.k(). After an 8-byte header, structures are a type byte, a length byte for the
    /// formatted part, then strings ending in two zero bytes. The 16 bytes at offset 8 of the first
    /// type-1 structure of length 25 or more return as uppercase hex.
    /// </summary>
    static string ReadSystemUuid()
    {
        try
        {
            const uint RawSmbiosProvider = 1381190978;
            var size = GetSystemFirmwareTable(RawSmbiosProvider, 0, null, 0);
            if (size < 8) return ka.qu.k();
            var table = new byte[size];
            if (GetSystemFirmwareTable(RawSmbiosProvider, 0, table, size) != size) return ka.qu.k();
            for (int offset = 8; offset + 4 <= table.Length; offset += 2)
            {
                int type = table[offset], length = table[offset + 1];
                // A length under 4 cannot hold a header, so the walk stops.
                if (length < 4) break;
                if (type == 1 && length >= 25 && offset + 24 <= table.Length) return Convert.ToHexString(table, offset + 8, 16);
                // Skips the formatted part and scans to the double zero; the loop's += 2 steps
                // over it. Example: length 27 at offset 8 moves to 35 before the string scan.
                offset += length;
                while (offset + 1 < table.Length && (table[offset] != 0 || table[offset + 1] != 0)) offset++;
            }
        }
        catch { }
        return ka.qu.k();
    }
}
