/*
 * The pieces both sides of remote cutting share. Remote holds the names and the job states,
 * RemoteStore keeps this machine's own certificate and its paired machines in one JSON file,
 * RemotePeer says who this machine is, Msg is every message on the wire, and Wire frames messages
 * (a four-byte big-endian length, then JSON) and derives the ids, nonces and pairing code.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SimpleSignman;

/// <summary>Names and job states shared by the sender and the cutter.</summary>
public static class Remote
{
    public const string Name = "SimpleSignman", Intent = "pair", UnknownPc = "Unknown computer";
    /// <summary>The job window's words: offered (waiting), sent (cut), failed, rejected (skipped).</summary>
    public const string Queued = "offered", Cut = "sent", Failed = "failed", Skipped = "rejected";
}

public sealed class RemoteException(string message) : Exception(message);

/// <summary>Who this machine is to the other side, and how it judges the other side's token.</summary>
public sealed class RemotePeer
{
    public string PcId { get; set; } = "";
    public string Name { get; set; } = Environment.MachineName;
    public Func<string> Token { get; set; } = () => "";
    /// <summary>(their token, their PcId) → the refusal, or null to go on.</summary>
    public Func<string, string, string?> Refuse { get; set; } = (_, _) => null;
}

/// <summary>A machine paired with this one; Address is kept for cutters only.</summary>
public sealed class PairedPc
{
    public string Name { get; set; } = "";
    public string PcId { get; set; } = "";
    public string Cert { get; set; } = "";
    public string Address { get; set; } = "";
}

/// <summary>One message: T is its type, the rest is set as the type needs.</summary>
public sealed class Msg
{
    public string T { get; set; } = "";
    public string? Text { get; set; }
    public string? PcId { get; set; }
    public string? Name { get; set; }
    public string? Token { get; set; }
    public bool Paired { get; set; }
    public string? Intent { get; set; }
    public string? Data { get; set; }
    public int? Job { get; set; }
    public List<JobData>? Jobs { get; set; }
}

/// <summary>
/// This machine's certificate (made once, with its private key, and kept in the file) and the
/// machines paired with it: Senders may send jobs here, Cutters take jobs from here.
/// </summary>
public sealed class RemoteStore
{
    sealed class Saved
    {
        public string Pfx { get; set; } = "";
        public List<PairedPc> Senders { get; set; } = [];
        public List<PairedPc> Cutters { get; set; } = [];
    }

    readonly string path;
    readonly Saved saved;
    public X509Certificate2 Certificate { get; }

    public RemoteStore(string path)
    {
        this.path = path;
        try { saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(path)) ?? new(); }
        catch { saved = new(); }
        if (saved.Pfx == "")
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            using var made = new CertificateRequest("CN=" + Remote.Name, key, HashAlgorithmName.SHA256)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(30));
            saved.Pfx = Convert.ToBase64String(made.Export(X509ContentType.Pfx));
            Save();
        }
        // Loaded from the PFX even when just made: a key that only lives in memory cannot serve TLS on Windows.
        Certificate = new X509Certificate2(Convert.FromBase64String(saved.Pfx));
    }

    // Copies, so a session reading the list never meets a change made by another thread.
    public List<PairedPc> Senders { get { lock (saved) return [.. saved.Senders]; } }
    public List<PairedPc> Cutters { get { lock (saved) return [.. saved.Cutters]; } }

    /// <summary>Pairing again with the same machine replaces its old entry.</summary>
    public void AddSender(PairedPc pc) => Change(() => { saved.Senders.RemoveAll(p => p.PcId == pc.PcId); saved.Senders.Add(pc); });
    public void AddCutter(PairedPc pc) => Change(() => { saved.Cutters.RemoveAll(p => p.PcId == pc.PcId); saved.Cutters.Add(pc); });
    /// <summary>Drops this entry (as listed by Senders or Cutters) from either list.</summary>
    public void Forget(PairedPc pc) => Change(() => { saved.Senders.Remove(pc); saved.Cutters.Remove(pc); });

    void Change(Action change) { lock (saved) { change(); Save(); } }

    void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(saved));
    }
}

/// <summary>Framing of messages, and the ids, nonces and code of pairing.</summary>
public static class Wire
{
    static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public static async Task Send(Stream s, Msg m, CancellationToken ct)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(m, Json);
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await s.WriteAsync(frame, ct);
        await s.FlushAsync(ct);
    }

    /// <summary>Reads one message of at most max bytes; a larger one ends the session before it is read.</summary>
    public static async Task<Msg> Read(Stream s, CancellationToken ct, int max = 65536)
    {
        var head = new byte[4];
        await s.ReadExactlyAsync(head, ct);
        var length = BinaryPrimitives.ReadInt32BigEndian(head);
        if (length < 0 || length > max) throw new InvalidDataException("message too large");
        var body = new byte[length];
        await s.ReadExactlyAsync(body, ct);
        return JsonSerializer.Deserialize<Msg>(body, Json) ?? throw new InvalidDataException("empty message");
    }

    /// <summary>The certificate's SHA-256 fingerprint in hex.</summary>
    public static string CertId(X509Certificate cert) => Convert.ToHexString(SHA256.HashData(cert.GetRawCertData()));
    public static string Nonce() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    public static string Commit(string nonce) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(nonce)));

    /// <summary>Six digits from the sender's and the cutter's certificate ids and nonces, in that order.</summary>
    public static string Code(string senderCert, string cutterCert, string senderNonce, string cutterNonce)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", senderCert, cutterCert, senderNonce, cutterNonce)));
        return (BinaryPrimitives.ReadUInt64BigEndian(hash) % 1_000_000).ToString("D6");
    }
}
