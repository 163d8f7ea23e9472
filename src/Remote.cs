/*
 * Connects a sending machine to a cutting machine on the local network. RemoteServer answers
 * discovery datagrams that carry Hello with a JSON FoundPc, and accepts TLS sessions whose opening
 * hello decides between pairing and one command. Lan.Find is the broadcasting side of discovery.
 * RemoteClient opens the TLS link, exchanges the same hello, and then either pairs or sends a
 * batch of jobs. Pairing runs a commit, reveal and open exchange, and then stores the other side's
 * PcId and certificate id on each machine. Received jobs become IncomingJob objects, and each
 * state change flows back to the sender as a "j" message until a final "done".
 */
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;

namespace SimpleSignman;

// Sending cut jobs between machines on the same local network: UDP broadcast
// discovery, pairing by a short code confirmed on both sides, then TLS with
// client certificates, each side pinned by fingerprint on the other's list.

/// <summary>One job received from a paired sender.</summary>
public sealed class IncomingJob
{
    /// <summary>
    /// From holds the name Serve accepted from the hello, or Remote.UnknownPc when that name was
    /// empty or longer than 64 characters.
    /// </summary>
    public required JobData Data;
    public required string From;

    public string State { get; private set; } = Remote.Queued;
    /// <summary>
    /// Take uses Finished twice: it takes a job off the shared queue count, and it ends the
    /// progress stream once every job in the batch has finished. A state outside these three keeps
    /// the sender's connection open.
    /// </summary>
    public bool Finished => State is Remote.Cut or Remote.Failed or Remote.Skipped;

    /// <summary>
    /// Raised on every Set, even one that repeats the current state; Take's handler forwards each
    /// call to the sender.
    /// </summary>
    public event Action<IncomingJob, string>? Changed;

    /// <summary>Moves the job to a new state and reports it to the sender.</summary>
    public void Set(string state, string? note = null)
    {
        // State is assigned before Changed fires, so handlers that read job.State see the new
        // value.
        State = state;
        Changed?.Invoke(this, note);
    }
}

/// <summary>
/// The machine that cuts. Listens for two things: a UDP datagram answers
/// discovery, and a TLS connection is either pairing or jobs to cut.
/// </summary>
public sealed class RemoteServer(RemoteStore store, RemotePeer me) : IDisposable
{
    /// <summary>
    /// Passing 0 as the port lets the system pick a free TCP port, and Port records the port that
    /// was actually bound.
    /// </summary>
    public const int DefaultPort = 47832, DiscoveryPort = 47831;
    /// <summary>
    /// Answer ignores any datagram whose UTF-8 text differs from this, and Lan.Find sends exactly
    /// this.
    /// </summary>
    public const string Hello = "SimpleSignman?1";

    public int Port { get; private set; }
    public event Action<IncomingJob>? JobArrived;

    readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Caps concurrent sessions at six; Accept closes the seventh at once instead of making it
    /// wait.
    /// </summary>
    readonly SemaphoreSlim connections = new(6);
    /// <summary>
    /// Lets only one pairing run at a time across all sessions.
    /// </summary>
    readonly SemaphoreSlim pairing = new(1);
    /// <summary>
    /// queued counts accepted jobs that have not finished, across every connection. failedPairings
    /// counts pairing attempts in a row that ended without a confirm.
    /// </summary>
    int queued, failedPairings;
    DateTime pairingBlockedUntil;
    TcpListener? listener;
    UdpClient? discovery;

    /// <summary>Shows the sender's name and the pairing code and asks the user to confirm. Refuses unless set.</summary>
    public Func<string, string, CancellationToken, Task<bool>> AskPairing = (_, _, _) => Task.FromResult(false);

    /// <summary>
    /// The TCP listener is bound first so that Port is known before any discovery reply reports it.
    /// Both loops then run on the thread pool until Dispose.
    /// </summary>
    public void Start(int port = DefaultPort, int discoveryPort = DiscoveryPort)
    {
        listener = new TcpListener(IPAddress.Any, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;

        discovery = new UdpClient(new IPEndPoint(IPAddress.Any, discoveryPort));
        _ = Task.Run(Accept);
        _ = Task.Run(Answer);
    }

    public void Dispose()
    {
        // Repeated calls do nothing. Cancelling stop ends both loops, and stopping the listener
        // and disposing the socket wake any accept or receive that is still pending.
        if (stop.IsCancellationRequested) return;
        stop.Cancel();
        listener?.Stop();
        discovery?.Dispose();
    }

    async Task Answer()
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                var query = await discovery!.ReceiveAsync(stop.Token);
                // Replies go back to the datagram's source endpoint, and only when that source is
                // local.
                if (!Lan.IsLocal(query.RemoteEndPoint.Address)) continue;
                if (Encoding.UTF8.GetString(query.Buffer) != Hello) continue;
                // The reply carries the bound TCP port, so the finder connects to it even when it
                // isn't DefaultPort.
                var reply = new FoundPc { App = Remote.Name, Name = me.Name, PcId = me.PcId, Port = Port };
                await discovery.SendAsync(JsonSerializer.SerializeToUtf8Bytes(reply), query.RemoteEndPoint, stop.Token);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { /* one bad datagram is not an outage */ }
        }
    }

    async Task Accept()
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            // Once stop is set, any failure from the stopped listener ends the loop; other socket
            // errors lose only that one accept.
            try { client = await listener!.AcceptTcpClientAsync(stop.Token); }
            catch (Exception) when (stop.IsCancellationRequested) { break; }
            catch (SocketException) { continue; }

            // Non-local sources and connections beyond the sixth are closed before TLS starts, and
            // Wait(0) never blocks. A slot taken here is released only by the continuation on
            // Serve, however Serve ends.
            if (!Lan.IsLocal(((IPEndPoint)client.Client.RemoteEndPoint!).Address) || !connections.Wait(0))
            {
                client.Dispose();
                continue;
            }
            // Everything from here — the handshake included — belongs to the
            // client, so it cannot stall the accept loop.
            _ = Serve(client).ContinueWith(_ => connections.Release());
        }
    }

    /// <summary>
    /// Handles one session: the TLS handshake, the hello exchange, then exactly one of pairing, a
    /// test or a job batch, then close. Every exception is caught here, so the continuation always
    /// sees a normal finish.
    /// </summary>
    async Task Serve(TcpClient client)
    {
        try
        {
            using (client)
            {
                // The TLS handshake, the hello and the command share twenty
                // seconds; pairing and job progress have their own limits.
                Msg hello;
                string theirCert;
                using (var quick = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
                {
                    quick.CancelAfter(TimeSpan.FromSeconds(20));
                    var tls = new SslStream(client.GetStream(), false,
                        (_, cert, _, _) => cert is not null);  // every certificate is self-signed; it is pinned by fingerprint below
                    try
                    {
                        await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                        {
                            ServerCertificate = store.Certificate,
                            ClientCertificateRequired = true,
                            // Self-signed and verified by fingerprint against the list
                            // of paired machines, not a CA chain, so there is nothing
                            // to check for revocation.
                            CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                        }, quick.Token);
                        // theirCert identifies what the client actually presented, and the paired
                        // check below compares against it as well as the PcId.
                        theirCert = Wire.CertId(tls.RemoteCertificate!);

                        // The sender's id and name are checked before they are used;
                        // a name that doesn't fit is replaced.
                        hello = await Wire.Read(tls, quick.Token);
                        // A session whose first message isn't a hello, or whose id is empty or
                        // longer than 128 characters, closes without any reply.
                        if (hello.T != "hello" || hello.PcId is not { Length: > 0 and <= 128 }) return;
                        var named = hello.Name is { Length: > 0 and <= 64 } ? hello.Name : Remote.UnknownPc;
                        // Any non-null text from Refuse goes back to the sender as the refusal and
                        // ends the session.
                        var refusal = me.Refuse(hello.Token ?? "", hello.PcId);
                        if (refusal is not null)
                        {
                            await Wire.Send(tls, new Msg { T = "refused", Text = refusal }, quick.Token);
                            return;
                        }
                        // The check counts a sender as paired only when both the id and the
                        // certificate id match one stored sender. A machine that reuses a paired
                        // PcId with a different certificate is treated as unpaired.
                        var paired = store.Senders.Any(p => p.PcId == hello.PcId && p.Cert == theirCert);
                        // Paired goes back to the client, and ConnectPaired there refuses to
                        // continue when it is false.
                        await Wire.Send(tls, new Msg { T = "hello", Token = me.Token(), PcId = me.PcId,
                                                       Name = me.Name, Paired = paired }, quick.Token);
                        // Only this intent leads to pairing; every other intent goes on to read
                        // exactly one command.
                        if (hello.Intent == Remote.Intent) await Pair(tls, hello.PcId, named, theirCert);
                        else
                        {
                            // This read still falls under the twenty-second limit. An unpaired
                            // sender gets the smaller value and is refused whatever it sends. A
                            // paired sender whose command is unknown gets no reply before the
                            // close.
                            var command = await Wire.Read(tls, quick.Token,
                                paired ? 33554432 : 32768);
                            if (!paired) await Wire.Send(tls, new Msg { T = "refused", Text = "?PnP=refused" }, quick.Token);
                            else if (command.T == "test") await Wire.Send(tls, new Msg { T = "ok" }, quick.Token);
                            else if (command.T == "jobs") await Take(tls, named, command.Jobs);
                        }
                        // give the closing "done" a moment to leave before the socket does
                        await Task.Delay(200, stop.Token);
                    }
                    finally { await tls.DisposeAsync(); }
                }
            }
        }
        catch (Exception) { /* a dropped connection ends only its own session */ }
    }

    async Task Pair(SslStream tls, string pcId, string name, string theirCert)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        // The whole pairing, including the time the user takes to answer, must end within three
        // minutes. After that the reads fail, the exception leaves through Serve, and finally
        // releases the semaphore.
        limit.CancelAfter(TimeSpan.FromMinutes(3));

        // One pairing at a time, and after three failed confirmations pairing
        // is refused outright for five minutes, so codes cannot be guessed.
        if (DateTime.UtcNow < pairingBlockedUntil || !pairing.Wait(0))
        {
            // A blocked or busy server refuses the second pairing instead of making it wait.
            await Wire.Send(tls, new Msg { T = "refused", Text = "?PnP=busy" }, limit.Token);
            return;
        }
        try
        {
        // The sender commits to its nonce before it sees this side's nonce, and this side reveals
        // before the sender opens. Neither side can choose its nonce after seeing the other's.
        var commit = await Wire.Read(tls, limit.Token);
        var mine = Wire.Nonce();
        await Wire.Send(tls, new Msg { T = "reveal", Data = mine }, limit.Token);
        var open = await Wire.Read(tls, limit.Token);
        // A wrong message type, or an opened nonce that doesn't match the commitment, ends pairing
        // with no reply and doesn't count as a failed attempt.
        if (commit.T != "commit" || open.T != "open" || open.Data is null || Wire.Commit(open.Data) != commit.Data)
            return;

        // The arguments go in the order sender certificate, cutter certificate, sender nonce,
        // cutter nonce, the same order RemoteClient.Pair uses. The two codes match only if both
        // sides saw the same two certificates.
        var code = Wire.Code(theirCert, Wire.CertId(store.Certificate), open.Data, mine);
        using var gaveUp = CancellationTokenSource.CreateLinkedTokenSource(limit.Token);
        // The question to the user starts here but is not awaited; the sender's reply is read
        // alongside it.
        var allow = AskPairing(name, code, gaveUp.Token);

        // Two things can end the wait: the user's answer, or the sender's own
        // reply. A "no" from the user ends it at once; a reply other than
        // "confirm" closes the question the user was asked.
        var confirm = Wire.Read(tls, limit.Token);
        // isNo is true only when the user answered first and answered no. When the sender's reply
        // comes first, the user's answer is awaited further down.
        var isNo = await Task.WhenAny((Task)allow, confirm) == allow && !await allow;
        if (isNo)
        {
            await Wire.Send(tls, new Msg { T = "refused", Text = "?PnP=nope" }, limit.Token);
            return;
        }
        Msg said;
        // When the read fails, the user's question is cancelled before the exception moves on.
        try { said = await confirm; }
        catch { gaveUp.Cancel(); throw; }

        // Any reply other than confirm cancels the question and counts as a failure, including the
        // sender's gave-up after a wrong code. Example: the third such reply in a row resets the
        // count to 0 and blocks pairing for five minutes.
        if (said.T != "confirm") { gaveUp.Cancel(); if (++failedPairings >= 3) { failedPairings = 0; pairingBlockedUntil = DateTime.UtcNow.AddMinutes(5); } return; }
        // Reached when the sender confirmed first; execution waits here for the user.
        if (!await allow)
        {
            // the user declining is not counted as a failed attempt
            await Wire.Send(tls, new Msg { T = "refused", Text = "?PnP=nope" }, limit.Token);
            return;
        }
        failedPairings = 0;
        // This stores the pair of values that Serve's paired check compares on later connections.
        store.AddSender(new PairedPc { Name = name, PcId = pcId, Cert = theirCert });
        await Wire.Send(tls, new Msg { T = "paired" }, limit.Token);
        }
        finally { pairing.Release(); }
    }

    async Task Take(SslStream tls, string from, List<JobData>? jobs)
    {
        // A batch must hold 1 to 40 jobs, and the first null job or the first Problem text becomes
        // the refusal. Example: in a batch of three whose second job reports a problem, nothing is
        // queued.
        var problem = jobs is { Count: > 0 and <= 40 }
            ? jobs.Select(j => j is null ? "?J1=empty" : j.Problem()).FirstOrDefault(p => p is not null)
            : "no footnotes";
        // A batch is also refused when it would push the unfinished jobs past 40. Example: with 35
        // queued, a batch of 6 makes 41 and is refused, while a batch of 5 is taken. The batch is
        // counted in the same step as the check, so two batches at once cannot both pass it.
        if (problem is null && Interlocked.Add(ref queued, jobs!.Count) > 40)
        {
            Interlocked.Add(ref queued, -jobs.Count);
            problem = "queue full";
        }
        if (problem is not null)
        {
            await Wire.Send(tls, new Msg { T = "refused", Text = "?PnP=" + problem + "." }, stop.Token);
            return;
        }

        // State changes arrive from whichever thread was cutting the job; one
        // writer owns the stream instead, so nothing interleaves.
        var updates = Channel.CreateUnbounded<Msg>();
        // open counts this batch's unfinished jobs. When it reaches zero the channel completes,
        // which ends the send loop below.
        var open = jobs!.Count;
        for (var i = 0; i < jobs!.Count; i++)
        {
            // Each handler captures its own copy of the index, so it reports its own job.
            var index = i;
            var j = new IncomingJob { Data = jobs[i], From = from };
            // The flag is per job, so a job that is set to a finished state twice decrements the
            // counts only once.
            var counted = true;
            j.Changed += (job, note) =>
            {
                // A change made after the last job finishes is dropped, because TryWrite fails on
                // a completed channel.
                updates.Writer.TryWrite(new Msg { T = "j", Job = index, Data = job.State, Text = note });
                // A job leaves the queue count once, when it first finishes;
                // the last one to finish closes the channel.
                if (job.Finished && counted)
                {
                    counted = false;
                    Interlocked.Decrement(ref queued);
                    if (Interlocked.Decrement(ref open) == 0) updates.Writer.TryComplete();
                }
            };
            // The queued message is written before JobArrived, so the sender sees it before any
            // change a handler makes.
            updates.Writer.TryWrite(new Msg { T = "j", Job = index, Data = Remote.Queued });
            JobArrived?.Invoke(j);
        }
        // This loop is the only writer to tls, and it runs until every job finishes; if the server
        // stops, the cancellation ends it through Serve's catch.
        await foreach (var progress in updates.Reader.ReadAllAsync(stop.Token))
            await Wire.Send(tls, progress, stop.Token);
        // The client's Send loop stops when it reads this.
        await Wire.Send(tls, new Msg { T = "done" }, stop.Token);
    }
}

/// <summary>What a search turns up.</summary>
public sealed class FoundPc
{
    public string App { get; set; } = "";
    public string Name { get; set; } = "";
    public string PcId { get; set; } = "";
    public int Port { get; set; }
    /// <summary>
    /// The cutter never sends Address; Find fills it from the reply's source address, which also
    /// keys the results.
    /// </summary>
    public string Address { get; set; } = "";
    public override string ToString() => $"{Name}  ({Address})";
}

/// <summary>
/// The local network: which addresses count as local, and finding other
/// machines by broadcasting to every subnet this machine is on.
/// </summary>
public static class Lan
{
    /// <summary>
    /// Returns the IPv4 unicast addresses, each with its mask, on interfaces that are up.
    /// </summary>
    static IEnumerable<UnicastIPAddressInformation> Mine() =>
        from n in NetworkInterface.GetAllNetworkInterfaces()
        where n.OperationalStatus == OperationalStatus.Up
        from a in n.GetIPProperties().UnicastAddresses
        where a.Address.AddressFamily == AddressFamily.InterNetwork
        select a;

    static uint Number(IPAddress a) =>
        System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(a.GetAddressBytes());

    /// <summary>
    /// True for an address that belongs to this machine or one of its own subnets.
    /// The server listens on every interface; gating by source is what keeps it
    /// from answering anyone beyond the local network.
    /// </summary>
    public static bool IsLocal(IPAddress address)
    {
        // A mapped IPv4 address is unmapped first so that it can compare with the IPv4 subnets.
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address)) return true;
        // Any IPv6 address other than loopback is never counted as local.
        if (address.AddressFamily != AddressFamily.InterNetwork) return false;
        return Mine().Any(a => Number(a.IPv4Mask) != 0 && (Number(a.Address) & Number(a.IPv4Mask)) == (Number(address) & Number(a.IPv4Mask)));
    }

    /// <summary>
    /// Ask every subnet this machine is on (all of its interfaces at once: wifi, ethernet,
    /// virtual machines) and collect the answers that arrive in time.
    /// </summary>
    public static async Task<List<FoundPc>> Find(int port = RemoteServer.DiscoveryPort, string? ownPcId = null, int milliseconds = 1500)
    {
        // The results are keyed by source address, so repeated answers from one machine count once
        // and the last answer wins.
        var found = new Dictionary<string, FoundPc>();
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        udp.EnableBroadcast = true;
        var hello = Encoding.UTF8.GetBytes(RemoteServer.Hello);
        // One deadline covers both the sending and the listening.
        using var stop = new CancellationTokenSource(milliseconds);

        var broadcast = Mine()
            .Where(a => !IPAddress.IsLoopback(a.Address) && Number(a.IPv4Mask) != 0)
            .Select(a => new IPAddress(a.Address.GetAddressBytes()
                .Zip(a.IPv4Mask.GetAddressBytes(), (x, m) => (byte)(x | ~m)).ToArray()))
            .Distinct();
        foreach (var target in broadcast.Append(IPAddress.Broadcast))
        {
            try { await udp.SendAsync(hello, new IPEndPoint(target, port), stop.Token); }
            catch (Exception) { /* a network that refuses broadcast is not an error here */ }
        }

        try
        {
            while (true)
            {
                var reply = await udp.ReceiveAsync(stop.Token);
                FoundPc pc;
                try { pc = JsonSerializer.Deserialize<FoundPc>(reply.Buffer) ?? throw new JsonException(); }
                catch (Exception) { continue; }
                // A reply is dropped when its id is empty or longer than 128 characters, the same
                // bound the hello uses.
                if (pc.PcId.Length is 0 or > 128) continue;
                if (pc.PcId == ownPcId) continue;
                pc.Address = reply.RemoteEndPoint.Address.ToString();
                found[pc.Address] = pc;
            }
        }
        catch (OperationCanceledException) { }
        // The deadline ends the loop normally, and the machines found are returned sorted by name.
        return [.. found.Values.OrderBy(p => p.Name)];
    }
}

/// <summary>The sending side: pairs with cutters on the local network and sends them jobs.</summary>
public sealed class RemoteClient(RemoteStore store, RemotePeer me)
{
    /// <summary>An open connection to another machine, after TLS and the hello.</summary>
    sealed class Link : IAsyncDisposable
    {
        public required TcpClient Tcp;
        public required SslStream Tls;
        public required Msg Hello;
        /// <summary>What this machine saw of the other one's certificate.</summary>
        public required string Cert;

        public async ValueTask DisposeAsync()
        {
            await Tls.DisposeAsync();
            Tcp.Dispose();
        }
    }

    async Task<Link> Connect(string address, int port, string intent, CancellationToken ct)
    {
        // IPv4 only, because Lan.IsLocal accepts no IPv6 address except loopback.
        var tcp = new TcpClient(AddressFamily.InterNetwork);   // see Lan.IsLocal
        SslStream? tls = null;
        try
        {
            using var quick = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Ten seconds cover name lookup, connect, TLS and the hello, and the caller's token
            // can still cancel earlier.
            quick.CancelAfter(TimeSpan.FromSeconds(10));

            IPAddress endpoint;
            // A host name resolves to its first IPv4 address; a name with none is reported as an
            // error.
            if (!IPAddress.TryParse(address, out var literal))
                endpoint = (await Dns.GetHostAddressesAsync(address, AddressFamily.InterNetwork, quick.Token)).FirstOrDefault()
                    ?? throw new RemoteException("?sun=" + address + ".");
            else endpoint = literal;
            // This check runs before connecting, so a non-local address is never contacted.
            if (!Lan.IsLocal(endpoint))
                throw new RemoteException("?vis=off keep it in the wood!");
            await tcp.ConnectAsync(endpoint, port, quick.Token);

            // Any certificate is accepted here; callers pin identity through the Cert recorded at
            // the end.
            tls = new SslStream(tcp.GetStream(), false, (_, cert, _, _) => cert is not null);
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = Remote.Name,
                ClientCertificates = [store.Certificate],
                LocalCertificateSelectionCallback = (_, _, _, _, _) => store.Certificate,
                // See Serve: this cert is self-signed, and identity is the fingerprint
                // check against the pairing, not a CA chain.
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            }, quick.Token);

            await Wire.Send(tls, new Msg
            {
                T = "hello", Token = me.Token(), PcId = me.PcId, Name = me.Name, Intent = intent,
            }, quick.Token);
            var hello = await Wire.Read(tls, quick.Token);
            if (hello.T == "refused") throw new RemoteException(hello.Text ?? "?PnP=refused");
            // These are the same id bounds the server applies to the client's hello.
            if (hello.T != "hello" || hello.PcId is not ({ Length: > 0 and <= 128 })) throw new RemoteException("?PnP=hello");
            var refusal = me.Refuse(hello.Token ?? "", hello.PcId);
            if (refusal is not null) throw new RemoteException(refusal);
            return new Link { Tcp = tcp, Tls = tls, Hello = hello, Cert = Wire.CertId(tls.RemoteCertificate!) };
        }
        catch (Exception ex)
        {
            if (tls is not null) await tls.DisposeAsync();
            tcp.Dispose();
            // Caller cancellation and RemoteException pass through unchanged. A ten-second
            // timeout, or a socket, I/O or TLS failure, becomes one connection error.
            if (ex is RemoteException || ct.IsCancellationRequested) throw;
            if (ex is OperationCanceledException or SocketException or IOException or System.Security.Authentication.AuthenticationException)
                throw new RemoteException("?cnx=fail");
            throw;
        }
    }

    /// <summary>
    /// Pair with a machine found on the net. The code shown on each side is derived from both
    /// certificates and both nonces, so a man in the middle, who holds a different pair of certificates
    /// on each side, is shown two different codes and cannot make them match.
    /// </summary>
    public async Task<PairedPc> Pair(string address, int port, Func<string, Task<string?>> askCode, CancellationToken ct = default)
    {
        await using var link = await Connect(address, port, Remote.Intent, ct);
        // A cutter name that is empty or longer than 64 characters is replaced.
        var name = link.Hello.Name is ({ Length: > 0 and <= 64 } n) ? n : "?PnP=pc";

        var mine = Wire.Nonce();
        // The commitment goes out before the cutter reveals its nonce; the matching server-side
        // check is in RemoteServer.Pair.
        await Wire.Send(link.Tls, new Msg { T = "commit", Data = Wire.Commit(mine) }, ct);
        var theirs = await Wire.Read(link.Tls, ct);
        if (theirs.T == "refused") throw new RemoteException(theirs.Text ?? "?PnP=refused");
        if (theirs.T != "reveal" || theirs.Data is null) throw new RemoteException("?PnP=handshake");
        await Wire.Send(link.Tls, new Msg { T = "open", Data = mine }, ct);

        // The arguments follow the server's order: sender certificate, cutter certificate, sender
        // nonce, cutter nonce.
        var code = Wire.Code(Wire.CertId(store.Certificate), link.Cert, mine, theirs.Data);
        var typed = await askCode(name);
        // Compared on digits, so dashes or spaces in the box don't matter.
        if (typed is null || new string(typed.Where(char.IsDigit).ToArray()) != code)
        {
            // The cutter counts this reply as a failed attempt toward its five-minute block.
            await Wire.Send(link.Tls, new Msg { T = "gave-up" }, ct);
            throw new RemoteException(typed is null ? "?PnP=cancelled" : "?PnP=mismatch");
        }

        await Wire.Send(link.Tls, new Msg { T = "confirm" }, ct);
        var said = await Wire.Read(link.Tls, ct);
        if (said.T != "paired") throw new RemoteException(said.Text ?? "?PnP=refused");
        // The Address saved here is the one ConnectPaired reconnects to later.
        var cutter = new PairedPc { Name = name, PcId = link.Hello.PcId, Cert = link.Cert, Address = address };
        store.AddCutter(cutter);
        return cutter;
    }

    /// <summary>Connect to a paired cutter and make sure it is the machine that was paired.</summary>
    async Task<Link> ConnectPaired(PairedPc cutter, int port, string intent, CancellationToken ct)
    {
        // Three checks must pass: the same id, the same certificate id as at pairing, and the
        // cutter reporting this sender as paired. Otherwise the link closes before any command is
        // sent.
        var link = await Connect(cutter.Address, port, intent, ct);
        // The address may now belong to another machine; the identity comes off the wire.
        if (link.Hello.PcId != cutter.PcId || link.Cert != cutter.Cert || !link.Hello.Paired)
        {
            await link.DisposeAsync();
            throw new RemoteException(cutter.Name + " isn't the machine it was paired as.");
        }
        return link;
    }

    /// <summary>"Is that a machine?" — the test button has to be able to say yes, and be quick about it.</summary>
    public async Task Test(PairedPc cutter, int port = RemoteServer.DefaultPort, CancellationToken ct = default)
    {
        await using var link = await ConnectPaired(cutter, port, "test", ct);
        await Wire.Send(link.Tls, new Msg { T = "test" }, ct);
        // Succeeds only on ok, which the cutter sends only to a sender it counts as paired.
        if ((await Wire.Read(link.Tls, ct)).T != "ok") throw new RemoteException("?PnP=test");
    }

    // All of the jobs in one conversation. The callback reports which job,
    // the state it is in, and an optional note.
    public async Task Send(PairedPc cutter, List<JobData> jobs, Action<int, string, string?> progress,
                           int port = RemoteServer.DefaultPort, CancellationToken ct = default)
    {
        await using var link = await ConnectPaired(cutter, port, "cut", ct);
        // The whole batch goes out as one message, and the cutter refuses an empty batch or one
        // with more than 40 jobs.
        await Wire.Send(link.Tls, new Msg { T = "jobs", Jobs = jobs }, ct);
        while (true)
        {
            Msg said;
            try { said = await Wire.Read(link.Tls, ct); }
            catch (IOException)
            {
                // A connection lost partway through surfaces as one error, after any progress
                // already reported.
                throw new RemoteException("?haz=signman lost");
            }
            if (said.T == "done") break;
            if (said.T == "refused") throw new RemoteException(said.Text ?? "?PnP=refused");
            // A progress message with a negative or out-of-range index, or with no state, is
            // ignored instead of being passed on.
            if (said.T == "j" && said.Job is ({ } i and >= 0) && i < jobs.Count
                              && said.Data is { } state)
                progress(i, state, said.Text);
        }
    }
}
