// Part of the stand-in for the sync server: starts it.
//   mono stubs/SyncServer/bin/Debug/net48/SyncServer.exe [--port 55443] [--data DIR]
// It listens on 127.0.0.1 (the client's data.db points at 127.0.0.1:55443), keeps its state in
// DIR (default stubs/SyncServer/data) and opens the clients' RSA blocks with serverPrivateKey.pem.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SyncServer
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			// the exe sits in stubs/SyncServer/bin/<configuration>/net48
			string home = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", ".."));
			int port = 55443;
			string data = Path.Combine(home, "data");
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				if (args[i] == "--port")
				{
					port = int.Parse(args[i + 1]);
				}
				else if (args[i] == "--data")
				{
					data = Path.GetFullPath(args[i + 1]);
				}
			}
			Directory.CreateDirectory(data);

			Server server = new Server(data, new KeyBlock(Path.Combine(home, "serverPrivateKey.pem")));
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("Sync server stand-in listening on 127.0.0.1:{0}, data in {1}", port, data);
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				client.NoDelay = true;
				Link link = new Link(server, client);
				new Thread(link.Run) { IsBackground = true }.Start();
			}
		}
	}
}
