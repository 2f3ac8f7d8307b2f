// Stand-in for Netcode's transport layer: TCP sockets carrying length-prefixed frames, one receive thread per connection, events queued for the main thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Unity.Netcode
{
    /// <summary>
    /// One session's sockets. A server listens and accepts; a client holds one connection to the server.
    /// Socket threads only enqueue; <see cref="NetworkManager"/> drains the queue on the main thread.
    /// A stopped transport is dropped whole, so late events of an old session never reach a new one.
    /// </summary>
    internal sealed class LoopbackTransport
    {
        internal sealed class Connection
        {
            public readonly TcpClient Client;
            public readonly NetworkStream Stream;
            public readonly object SendLock = new object();
            public ulong ClientId;
            public volatile bool Closed;

            public Connection(TcpClient client)
            {
                Client = client;
                Client.NoDelay = true;
                Stream = client.GetStream();
            }
        }

        internal enum EventKind { Accepted, Frame, Closed }

        internal struct Event
        {
            public EventKind Kind;
            public Connection Connection;
            public byte[] Frame;
        }

        private readonly ConcurrentQueue<Event> _events = new ConcurrentQueue<Event>();
        private readonly List<Connection> _connections = new List<Connection>();
        private TcpListener _listener;
        private volatile bool _stopped;

        /// <summary>
        /// Host and client talk over TCP here, while Netcode's UnityTransport sends UDP datagrams.
        /// </summary>
        public static LoopbackTransport Listen(string address, int port)
        {
            var transport = new LoopbackTransport();
            transport._listener = new TcpListener(IPAddress.Parse(address), port);
            transport._listener.Start();
            var accept = new Thread(transport.AcceptLoop) { IsBackground = true, Name = "Netcode accept" };
            accept.Start();
            return transport;
        }

        /// <summary>Connects to the server at once; throws SocketException when nobody listens.</summary>
        public static LoopbackTransport Connect(string address, int port, out Connection server)
        {
            var transport = new LoopbackTransport();
            var client = new TcpClient();
            client.Connect(IPAddress.Parse(address), port);
            server = transport.Adopt(client);
            return transport;
        }

        public bool TryDequeue(out Event ev) => _events.TryDequeue(out ev);

        private void AcceptLoop()
        {
            while (!_stopped)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                if (_stopped) { client.Close(); return; }
                Adopt(client, accepted: true);
            }
        }

        private Connection Adopt(TcpClient client, bool accepted = false)
        {
            var connection = new Connection(client);
            lock (_connections) _connections.Add(connection);
            if (accepted) _events.Enqueue(new Event { Kind = EventKind.Accepted, Connection = connection });
            var receive = new Thread(() => ReceiveLoop(connection)) { IsBackground = true, Name = "Netcode receive" };
            receive.Start();
            return connection;
        }

        private void ReceiveLoop(Connection connection)
        {
            var header = new byte[4];
            try
            {
                while (true)
                {
                    if (!ReadExactly(connection.Stream, header)) break;
                    int length = BitConverter.ToInt32(header, 0);
                    var frame = new byte[length];
                    if (!ReadExactly(connection.Stream, frame)) break;
                    _events.Enqueue(new Event { Kind = EventKind.Frame, Connection = connection, Frame = frame });
                }
            }
            catch (Exception)
            {
                // socket closed under us: same as end of stream
            }
            _events.Enqueue(new Event { Kind = EventKind.Closed, Connection = connection });
        }

        private static bool ReadExactly(NetworkStream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }

        public void Send(Connection connection, byte[] frame)
        {
            if (connection.Closed) return;
            var packet = new byte[4 + frame.Length];
            BitConverter.GetBytes(frame.Length).CopyTo(packet, 0);
            frame.CopyTo(packet, 4);
            lock (connection.SendLock)
            {
                try { connection.Stream.Write(packet, 0, packet.Length); }
                catch (Exception) { /* the receive thread reports the close */ }
            }
        }

        public void Close(Connection connection)
        {
            connection.Closed = true;
            connection.Client.Close();
        }

        public void Stop()
        {
            _stopped = true;
            _listener?.Stop();
            lock (_connections)
            {
                foreach (var connection in _connections) Close(connection);
                _connections.Clear();
            }
        }
    }
}
