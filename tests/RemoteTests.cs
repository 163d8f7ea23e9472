/*
 * These tests pair a RemoteClient with a RemoteServer over the loopback address. The server's
 * pairing prompt hands its code to the test through a TaskCompletionSource, and the test decides
 * what the sender types back. They check what each side's RemoteStore keeps, that a wrong code or
 * a different store is refused, how job states come back, and that unacceptable batches deliver
 * nothing. Each test has its own temporary folder, which Dispose deletes. A second class checks
 * LAN discovery, but only after confirming from /proc that it runs in a separate network
 * namespace.
 */
using SimpleSignman;
using Xunit;

namespace SimpleSignman.Tests;

/// <summary>A cutter (RemoteServer) and a sender (RemoteClient) talking over 127.0.0.1.</summary>
public sealed class RemoteTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with a new folder and empty
    /// store files.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("remote").FullName;
    readonly RemoteStore cutterStore, senderStore;
    readonly RemoteServer server;
    readonly RemoteClient sender;
    /// <summary>
    /// TrySetResult keeps only the first code; a later prompt neither throws nor replaces it.
    /// </summary>
    readonly TaskCompletionSource<string> shown = new();   // the code the cutter shows its user

    public RemoteTests()
    {
        cutterStore = new RemoteStore(Path.Combine(dir, "cutter.json"));
        senderStore = new RemoteStore(Path.Combine(dir, "sender.json"));
        // The cutter's side always agrees to pairing, so the code the sender types is the only
        // thing that decides the outcome.
        server = new RemoteServer(cutterStore, Peer("cutter"))
        { AskPairing = (_, code, _) => { shown.TrySetResult(code); return Task.FromResult(true); } };
        server.Start(0, 0);
        sender = new RemoteClient(senderStore, Peer("sender"));
    }

    public void Dispose() { server.Dispose(); Directory.Delete(dir, true); }

    /// <summary>
    /// The two peers differ only in their id and name; the token and refusal callbacks are
    /// identical.
    /// </summary>
    static RemotePeer Peer(string id) => new() { PcId = id, Name = id, Token = () => "t", Refuse = (_, _) => null };

    /// <summary>
    /// The single closed contour has three points, (0,0), (10,0) and (10,10): a triangle inside a
    /// 10 by 10 box on a 100 by 100 page.
    /// </summary>
    static JobData Job(string name) => new() { Name = name, Color = "#000000", PageW = 100, PageH = 100, Box = [0, 0, 10, 10],
        Shapes = [[new ContourData { Closed = true, P = [0, 0, 10, 0, 10, 10] }]] };

    /// <summary>The sender's user types what <paramref name="type"/> makes of the cutter's code.</summary>
    Task<PairedPc> Pair(RemoteClient client, Func<string, string> type) =>
        client.Pair("127.0.0.1", server.Port, async _ => type(await shown.Task));

    [Fact]
    public async Task PairingWithTheCutterCodeStoresEachSideOnTheOther()
    {
        // The sender takes the code the cutter shows only when its own code is the same.
        var cutter = await Pair(sender, code => code);
        Assert.Equal(("cutter", Wire.CertId(cutterStore.Certificate), "127.0.0.1"), (cutter.PcId, cutter.Cert, cutter.Address));
        Assert.Equal(cutter.PcId, Assert.Single(senderStore.Cutters).PcId);
        // The cutter's file keeps the sender and its own certificate.
        var reloaded = new RemoteStore(Path.Combine(dir, "cutter.json"));
        // This store is read fresh from the cutter's file, so the assertions check what was saved
        // to disk and not the in-memory state.
        var paired = Assert.Single(reloaded.Senders);
        Assert.Equal(("sender", Wire.CertId(senderStore.Certificate)), (paired.PcId, paired.Cert));
        Assert.Equal(Wire.CertId(cutterStore.Certificate), Wire.CertId(reloaded.Certificate));
    }

    [Fact]
    public async Task AWrongCodeIsRefused()
    {
        // The typed code always differs from the shown one in exactly its first character: a
        // leading '1' becomes "2", and anything else becomes "1".
        await Assert.ThrowsAsync<RemoteException>(() => Pair(sender, code => (code[0] == '1' ? "2" : "1") + code[1..]));
        Assert.Empty(senderStore.Cutters);
        Assert.Empty(cutterStore.Senders);
    }

    [Fact]
    public async Task TestAnswersOnlyThePairedSender()
    {
        var cutter = await Pair(sender, code => code);
        await sender.Test(cutter, server.Port);
        // The paired sender's id with another certificate is not the paired sender.
        var impostor = new RemoteClient(new RemoteStore(Path.Combine(dir, "impostor.json")), Peer("sender"));
        await Assert.ThrowsAsync<RemoteException>(() => impostor.Test(cutter, server.Port));
    }

    [Fact]
    public async Task SentJobsReportEveryStateUntilDone()
    {
        var cutter = await Pair(sender, code => code);
        // Job "a" ends as Remote.Cut, which the sender reports as "sent"; every other job fails
        // with the note "jammed".
        server.JobArrived += job => { if (job.Data.Name == "a") job.Set(Remote.Cut); else job.Set(Remote.Failed, "jammed"); };
        var seen = new List<string>();
        await sender.Send(cutter, [Job("a"), Job("b")], (i, state, note) => seen.Add($"{i} {state} {note}"), server.Port);
        Assert.Equal(["0 offered ", "0 sent ", "1 offered ", "1 failed jammed"], seen);
    }

    [Theory]
    [InlineData(0, false)]
    [InlineData(41, false)]
    [InlineData(3, true)]
    public async Task ABatchTheCutterMustNotTakeIsRefused(int count, bool oneWithNothingToCut)
    {
        // The three cases are an empty batch, a batch of 41 jobs, and a batch of three whose
        // second job has no shapes.
        var cutter = await Pair(sender, code => code);
        var arrived = 0;
        server.JobArrived += _ => arrived++;
        var jobs = Enumerable.Range(0, count).Select(i => Job("j" + i)).ToList();
        if (oneWithNothingToCut) jobs[1].Shapes.Clear();
        await Assert.ThrowsAsync<RemoteException>(() => sender.Send(cutter, jobs, (_, _, _) => { }, server.Port));
        // Zero arrivals shows that the whole batch is refused, not just its bad job.
        Assert.Equal(0, arrived);
    }
}

/// <summary>Lan.Find broadcasts to every network this machine is on: run only in a private network namespace.</summary>
[Trait("Category", "Netns")]
public sealed class DiscoveryTests
{
    [Fact]
    public async Task FindAnswersARunningServer()
    {
        // Process 1 can be unreadable even to root; kthreadd (2) lives in the first namespace too.
        var (mine, first) = (NetNs("self"), NetNs("1") ?? NetNs("2"));
        // The two links are equal in the machine's first namespace. An unreadable link also fails
        // the test.
        Assert.True(mine is not null && first is not null && mine != first,
            "This test broadcasts: it runs only inside a private network namespace (tests/run.sh makes one), and this is not one.");
        var dir = Directory.CreateTempSubdirectory("find").FullName;
        using (var server = new RemoteServer(new RemoteStore(Path.Combine(dir, "cutter.json")), new RemotePeer { PcId = "cutter", Name = "cutter" }))
        {
            server.Start(0);
            var found = await Lan.Find(ownPcId: "sender");
            Assert.Contains(found, pc => pc.PcId == "cutter" && pc.Port == server.Port && pc.App == Remote.Name);
        }
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// This returns null when the link cannot be read, for example when the process is missing or
    /// the read is denied.
    /// </summary>
    static string? NetNs(string pid) { try { return new FileInfo($"/proc/{pid}/ns/net").LinkTarget; } catch (Exception) { return null; } }
}
