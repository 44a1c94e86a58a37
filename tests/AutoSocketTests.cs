/*
 * Tests AutoSocket connection, framing and disconnect over loopback, with a server on an OS-chosen
 * port and a client aimed at 127.0.0.1. Nothing is polled: Wait spins until event handlers set the
 * watched values, up to 5 s. Connect wires fresh handlers and triggers one connection. Dispose
 * tears down whichever server and client each test leaves behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using AutoSocket;
using Xunit;

public class AutoSocketTests : IDisposable
{
    /// <summary>
    /// This field is not readonly because EachDisposeTellsTheOtherSide replaces a disposed server.
    /// </summary>
    private AutoSocketServer server;
    private readonly AutoSocketClient client;

    public AutoSocketTests()
    {
        GlobalParam.BROADCAST_IP = IPAddress.Loopback;
        server = new AutoSocketServer(new IPEndPoint(IPAddress.Loopback, 0));
        client = new AutoSocketClient("127.0.0.1");
    }

    public void Dispose()
    {
        server.Dispose();
        client.Dispose();
    }

    private static bool Wait(Func<bool> done)
    {
        // SpinUntil returns false after 5000 ms if the condition never held.
        return SpinWait.SpinUntil(done, 5000);
    }

    // Connects once; returns the server's and the client's AutoSocket.
    private AutoSocket.AutoSocket[] Connect(bool connectOne = true)
    {
        // Handlers are added on every call and never removed, and each captures its own locals, so
        // earlier calls' handlers keep firing.
        AutoSocket.AutoSocket serverSide = null, clientSide = null;
        server.OnClientConnect += sock => serverSide = sock;
        client.OnConnected += sock => clientSide = sock;
        // Without ConnectOne only FindClient runs; Connect then waits the full 5 s and returns
        // nulls without failing.
        if (connectOne)
            client.ConnectOne();
        server.FindClient();
        Wait(() => serverSide != null && clientSide != null);
        return new[] { serverSide, clientSide };
    }

    [Fact]
    public void AnnouncementConnectsOnlyAfterConnectOne()
    {
        AutoSocket.AutoSocket[] ignored = Connect(false);
        Assert.Null(ignored[0]);
        Assert.Null(ignored[1]);

        AutoSocket.AutoSocket[] pair = Connect();

        Assert.NotNull(pair[0]);
        Assert.NotNull(pair[1]);
    }

    [Fact]
    public void DataBothWaysAndTooLongDrops()
    {
        AutoSocket.AutoSocket[] pair = Connect();
        byte[] atServer = null, atClient = null;
        bool serverLost = false, clientLost = false;
        pair[0].OnDataRecv += data => atServer = data;
        pair[1].OnDataRecv += data => atClient = data;
        pair[0].OnDisconnected += () => serverLost = true;
        pair[1].OnDisconnected += () => clientLost = true;

        pair[1].Send(new byte[] { 1, 2 });
        pair[0].Send(new byte[] { 3 });
        Assert.True(Wait(() => atServer != null && atClient != null));
        Assert.Equal(new byte[] { 1, 2 }, atServer);
        Assert.Equal(new byte[] { 3 }, atClient);

        // three frames by hand: two joined in one read, the third split across two
        List<byte[]> all = new List<byte[]>();
        pair[0].OnDataRecv += data => all.Add(data);
        List<byte> frames = new List<byte>();
        foreach (byte[] data in new[] { new byte[] { 4 }, new byte[] { 5, 6 }, new byte[] { 7, 8, 9 } })
            frames.AddRange(BitConverter.GetBytes((int)GlobalParam.AutoSocketProtocol.TCP_DATA).Concat(BitConverter.GetBytes(data.Length)).Concat(data));
        pair[1].InnerSocket.Send(frames.Take(frames.Count - 2).ToArray());
        // The pause makes it likely that the receiver sees the two sends as separate reads.
        Thread.Sleep(100);
        pair[1].InnerSocket.Send(frames.Skip(frames.Count - 2).ToArray());
        Assert.True(Wait(() => all.Count == 3));
        Assert.Equal(new[] { new byte[] { 4 }, new byte[] { 5, 6 }, new byte[] { 7, 8, 9 } }, all);

        // A 10240-byte payload is expected to close the connection: both ends raise OnDisconnected
        // and clear InnerSocket.
        pair[1].Send(new byte[10240]);
        Assert.True(Wait(() => serverLost && clientLost));
        Assert.Null(pair[0].InnerSocket);
        Assert.Null(pair[1].InnerSocket);
    }

    [Fact]
    public void HandlerThatThrowsDoesNotStopAccepting()
    {
        bool thrown = false;
        // Only the first connection's handler throws; the later Connect must still be accepted.
        server.OnClientConnect += sock => { if (!thrown) { thrown = true; throw new InvalidOperationException(); } };
        client.ConnectOne();
        server.FindClient();
        Assert.True(Wait(() => thrown));

        Assert.NotNull(Connect()[0]);
    }

    private static bool DisposeTells(Action dispose, AutoSocket.AutoSocket other)
    {
        bool lost = false;
        // The handler is attached before dispose runs, so the disconnect event cannot be missed.
        other.OnDisconnected += () => lost = true;
        dispose();
        return Wait(() => lost);
    }

    [Fact]
    public void EachDisposeTellsTheOtherSide()
    {
        AutoSocket.AutoSocket[] pair = Connect();
        Assert.True(DisposeTells(pair[1].Dispose, pair[0]));
        pair = Connect();
        Assert.True(DisposeTells(server.Dispose, pair[1]));
        // A fresh server is needed for the next Connect, and the class Dispose will dispose this
        // one.
        server = new AutoSocketServer(new IPEndPoint(IPAddress.Loopback, 0));
        pair = Connect();
        Assert.True(DisposeTells(client.Dispose, pair[0]));
        Thread.Sleep(200); // the closed sockets' callbacks run, and the process goes on
    }
}
