/*
 * Runs a console demo of the networking and struct helpers against a broadcast address given on
 * the command line. It stores the address in both libraries' globals, prints the machine's IPv4
 * addresses, and round-trips a Point through bytes. It then runs an AutoSearch exchange and an
 * AutoSocket exchange, each waiting on conditions through wait_for. The exit code is 0 only if
 * both exchanges succeed, 1 if either fails, and 2 on bad usage.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using AutoSearchProtocol;
using AutoSocket;
using Utility;

namespace Example {
    class Program {
        /// <summary>
        /// Sequential layout keeps x before y with no reordering, so Marshal.SizeOf returns 8 (two
        /// 4-byte ints) and the printed bytes follow that field order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct Point {
            public int x;
            public int y;
        }

        // dotnet run --project example -- <broadcast address>
        static int Main(string[] args) {
            // Exit code 2 marks a usage error, kept apart from 1, which means a demo step timed
            // out.
            if (args.Length != 1) {
                Console.WriteLine("usage: dotnet run --project example -- <broadcast address>");
                return 2;
            }
            // Each library reads its own broadcast global, so both are set before any server or
            // client below is created.
            Global.ASP_BROADCAST_IP = IPAddress.Parse(args[0]);
            GlobalParam.BROADCAST_IP = IPAddress.Parse(args[0]);

            string[] ips = NetHelper.GetIpv4Addresses();
            Console.WriteLine("IPv4 addresses: " + string.Join(", ", ips));
            int size = Marshal.SizeOf(typeof(Point));
            byte[] bytes = StructByteFunction.StructToByte(new Point { x = 3, y = 4 }, size);
            Point point = StructByteFunction.BytesToStruct<Point>(bytes, 0, size);
            Console.WriteLine(string.Format("Point(3, 4) -> {0} -> Point({1}, {2})", BitConverter.ToString(bytes), point.x, point.y));

            // && short-circuits, so the AutoSocket exchange is skipped when the AutoSearch one
            // fails; ips[0] is the first address NetHelper returned.
            return run_auto_search() && run_auto_socket(ips[0]) ? 0 : 1;
        }

        /// <summary>
        /// Both sides live on this thread and are driven only by the Mainloop calls that wait_for
        /// makes between its checks.
        /// </summary>
        static bool run_auto_search() {
            AutoSearchServer server = new AutoSearchServer();
            AutoSearchClient client = new AutoSearchClient();
            bool serverGot = false, clientGot = false;
            server.OnClientConnected += ep => Console.WriteLine("AutoSearchServer: client connected from " + ep);
            client.OnServerConnected += ep => Console.WriteLine("AutoSearchClient: connected to " + ep);
            // The flags are written by these handlers during Mainloop and read by wait_for's
            // condition.
            server.OnRecvData += data => { serverGot = true; Console.WriteLine("AutoSearchServer received: " + Encoding.ASCII.GetString(data)); };
            client.OnRecvData += data => { clientGot = true; Console.WriteLine("AutoSearchClient received: " + Encoding.ASCII.GetString(data)); };
            Action mainloop = () => { server.Mainloop(); client.Mainloop(); };

            server.Active = true;
            client.Active = true;
            // Connected means the client has found a server and the server counts exactly one
            // client.
            bool ok = wait_for(() => client.Connected && server.ClientCount == 1, "AutoSearch connection", mainloop);
            if (ok) {
                // Data is sent only once the connection exists, one message in each direction.
                server.BroadcastData(Encoding.ASCII.GetBytes("hello client"));
                client.SendData(Encoding.ASCII.GetBytes("hello server"));
                ok = wait_for(() => serverGot && clientGot, "AutoSearch messages", mainloop);
            }
            // Both sides are deactivated on success and on timeout alike, client first.
            client.Active = false;
            server.Active = false;
            return ok;
        }

        /// <summary>
        /// Port 0 lets the operating system choose the server's port; the client is given only the
        /// IP.
        /// </summary>
        static bool run_auto_socket(string ip) {
            AutoSocketServer server = new AutoSocketServer(new IPEndPoint(IPAddress.Parse(ip), 0));
            AutoSocketClient client = new AutoSocketClient(ip);
            AutoSocket.AutoSocket serverSide = null, clientSide = null;
            bool serverGot = false, clientGot = false, clientLost = false;
            // The handler hooks the server-side socket's data event before storing it, so the
            // first message cannot arrive unobserved.
            server.OnClientConnect += sock => {
                sock.OnDataRecv += data => { serverGot = true; Console.WriteLine("AutoSocketServer received: " + Encoding.ASCII.GetString(data)); };
                serverSide = sock;
            };
            client.OnConnected += sock => {
                Console.WriteLine("AutoSocketClient: connected to " + sock.InnerSocket.RemoteEndPoint);
                sock.OnDataRecv += data => { clientGot = true; Console.WriteLine("AutoSocketClient received: " + Encoding.ASCII.GetString(data)); };
                sock.OnDisconnected += () => { clientLost = true; Console.WriteLine("AutoSocketClient: disconnected"); };
                clientSide = sock;
            };

            client.ConnectOne();
            // FindClient is the poll action, repeated every 100 ms until both connect handlers
            // have run.
            bool ok = wait_for(() => serverSide != null && clientSide != null, "AutoSocket connection", server.FindClient);
            if (ok) {
                serverSide.Send(Encoding.ASCII.GetBytes("hello client"));
                clientSide.Send(Encoding.ASCII.GetBytes("hello server"));
                // Nothing is polled here: the flags must be set by the sockets' receive handlers
                // without further calls from this thread.
                ok = wait_for(() => serverGot && clientGot, "AutoSocket messages", () => { });
            }
            // Disposing the server is expected to raise OnDisconnected on the client side; that is
            // checked only when the messages arrived.
            server.Dispose();
            if (ok)
                ok = wait_for(() => clientLost, "AutoSocket disconnect", () => { });
            client.Dispose();
            return ok;
        }

        // Calls poll every 100 ms until done, for at most 10 s; tells what did not happen.
        static bool wait_for(Func<bool> done, string what, Action poll) {
            // At most 100 rounds of 100 ms, about 10 s; if done is already true, poll never runs,
            // and if it turns true after 3 polls, 3 sleeps have passed.
            for (int i = 0; i < 100 && !done(); i++) {
                poll();
                Thread.Sleep(100);
            }
            if (!done())
                Console.WriteLine("Timed out: " + what + " did not happen");
            // done is evaluated again rather than reusing the check above, so the returned value
            // reflects the latest state.
            return done();
        }
    }
}
