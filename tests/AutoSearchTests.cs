using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AutoSearchProtocol;
using Xunit;

public class AutoSearchTests : IDisposable
{
    private readonly AutoSearchServer server;
    private readonly AutoSearchClient client = new AutoSearchClient();

    public AutoSearchTests()
    {
        // This is set before the server is constructed so that discovery traffic stays on
        // loopback.
        Global.ASP_BROADCAST_IP = IPAddress.Loopback;
        server = new AutoSearchServer("127.0.0.1") { searchForClientInterval = 100 };
    }

    public void Dispose()
    {
        // The client is switched off before the server, matching the order used in
        // ClientStopTellsServer.
        client.Active = false;
        server.Active = false;
    }

    // Polls both sides until done, or about five seconds.
    private bool Poll(Func<bool> done, int rounds = 100)
    {
        // With the default 100 rounds of 50 ms the wait lasts about 5 s; a caller passing 10 waits
        // about 0.5 s.
        for (int i = 0; i < rounds && !done(); i++)
        {
            server.Mainloop();
            client.Mainloop();
            Thread.Sleep(50);
        }
        return done();
    }

    private void Connect()
    {
        server.Active = true;
        client.Active = true;
        // Exactly one client must be counted, so a duplicate registration would fail here.
        Assert.True(Poll(() => client.Connected && server.ClientCount == 1));
    }

    [Fact]
    public void ServerAndClientFindEachOther()
    {
        EndPoint required = null, connected = null, serverEp = null;
        server.OnClientRequire += ep => required = ep;
        server.OnClientConnected += ep => connected = ep;
        client.OnServerConnected += ep => serverEp = ep;

        Connect();

        Assert.Equal(IPAddress.Loopback, ((IPEndPoint)required).Address);
        Assert.Equal(IPAddress.Loopback, ((IPEndPoint)connected).Address);
        // The client reaches the server at the fixed TCP port in Global, on the address the server
        // was bound to.
        Assert.Equal("127.0.0.1:" + Global.ASP_TCP_SERVER_PORT, serverEp.ToString());
        Assert.Equal("127.0.0.1:" + Global.ASP_TCP_SERVER_PORT, client.ServerEp.ToString());
        Assert.Equal("127.0.0.1", server.ServerIp);
    }

    [Fact]
    public void ManualSearchAndAnswer()
    {
        // With both automatic behaviours off, a connection can come only from the explicit
        // SearchForClient call, answered by the OnClientRequire handler.
        server.autoSearchForClient = false;
        server.autoRespondClient = false;
        server.OnClientRequire += ep => server.ConnectClientManually(ep);
        server.Active = true;
        client.Active = true;
        // A short 10-round poll shows that no connection forms before the search.
        Assert.False(Poll(() => client.Connected, 10));

        server.SearchForClient();

        Assert.True(Poll(() => client.Connected && server.ClientCount == 1));
    }

    [Fact]
    public void ClientOnAnotherSegmentIsRefused()
    {
        server.Active = true;
        using Socket other = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        other.Bind(new IPEndPoint(IPAddress.Parse("127.0.1.1"), 0));
        other.ReceiveTimeout = 5000;

        server.ConnectClientManually(other.LocalEndPoint);

        byte[] answer = new byte[64];
        other.Receive(answer);
        // The answer is read as a 4-byte code at offset 0.
        Assert.Equal(3, BitConverter.ToInt32(answer, 0)); // SERVER_NOT_TCP
    }

    [Fact]
    public void BroadcastDataArrivesWholeAndInOrder()
    {
        Connect();
        List<byte[]> received = new List<byte[]>();
        client.OnRecvData += data => received.Add(data);
        // 4094 bytes on the wire, so the client's first 4096-byte read ends 2 bytes into the next message
        byte[] first = new byte[4080], second = new byte[5000], third = { 1, 2, 3, 4, 5, 6 };
        new Random(1).NextBytes(first);
        new Random(2).NextBytes(second);

        server.BroadcastData(first);
        // An empty payload is expected to arrive as its own empty message, not be skipped.
        server.BroadcastData(new byte[0]);
        server.BroadcastData(second);
        // Offset 2 with count 10 runs past the 6-byte array, so it throws and nothing is sent;
        // offset 2 with count 3 then sends {3, 4, 5}.
        Assert.Throws<ArgumentException>(() => server.BroadcastData(third, 2, 10));
        server.BroadcastData(third, 2, 3);

        // The poll also ends if the client drops, so a broken stream fails on the content check
        // instead of waiting out the timeout.
        Assert.True(Poll(() => received.Count == 4 || !client.Connected));
        Assert.Equal(new[] { first, new byte[0], second, new byte[] { 3, 4, 5 } }, received);
    }

    [Fact]
    public void ClientDataReachesServer()
    {
        Connect();
        List<byte[]> received = new List<byte[]>();
        server.OnRecvData += data => received.Add(data);
        // past the server's 4096-byte buffer, and joined with the next message
        byte[] first = new byte[5000];
        new Random(3).NextBytes(first);

        client.SendData(first);
        client.SendData(new byte[] { 9, 8, 7 });

        Assert.True(Poll(() => received.Count == 2 || server.ClientCount == 0));
        Assert.Equal(new[] { first, new byte[] { 9, 8, 7 } }, received);
    }

    [Fact]
    public void ClientStopTellsServer()
    {
        Connect();
        bool clientGone = false, serverGone = false;
        server.OnClientDisconnected += ep => clientGone = true;
        client.OnServerDisconnected += ep => serverGone = true;

        client.Active = false;

        // serverGone is asserted without polling, so setting Active to false must raise
        // OnServerDisconnected itself; the server learns of the loss only through its Mainloop.
        Assert.True(serverGone);
        Assert.True(Poll(() => clientGone));
        Assert.Equal(0, server.ClientCount);
    }

    [Fact]
    public void ServerDropsClientsAndStartsAgain()
    {
        Connect();
        int lost = 0;
        client.OnServerDisconnected += ep => lost++;

        server.CloseAllClient();
        // After CloseAllClient the client is expected to report one loss and reconnect within the
        // same poll.
        Assert.True(Poll(() => lost == 1 && client.Connected && server.ClientCount == 1));

        server.Active = false;
        Assert.True(Poll(() => lost == 2));
        server.Active = true;
        // Reactivating the server brings the client back with no extra loss, so the count stays at
        // 2.
        Assert.True(Poll(() => client.Connected && server.ClientCount == 1));
        Assert.Equal(2, lost);
    }
}
