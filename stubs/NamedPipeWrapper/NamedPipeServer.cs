// Stand-in for the NamedPipeWrapper library (not served by NuGet): listens on a named pipe, accepts
// any number of clients at once and raises ClientMessage for every message a client sends.
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading;

namespace NamedPipeWrapper
{
    public class NamedPipeServer<TReadWrite>
        where TReadWrite : class
    {
        private readonly string _pipeName;
        private readonly PipeSecurity _pipeSecurity;
        private readonly List<NamedPipeConnection<TReadWrite, TReadWrite>> _connections = new List<NamedPipeConnection<TReadWrite, TReadWrite>>();
        private volatile bool _running;

        public NamedPipeServer(string pipeName)
            : this(pipeName, null)
        {
        }

        public NamedPipeServer(string pipeName, PipeSecurity pipeSecurity)
        {
            _pipeName = pipeName;
            _pipeSecurity = pipeSecurity;
        }

        public event ConnectionMessageEventHandler<TReadWrite, TReadWrite> ClientMessage;

        public event PipeExceptionEventHandler Error;

        public void Start()
        {
            _running = true;
            new Thread(ListenLoop) { IsBackground = true, Name = "NamedPipeServer " + _pipeName }.Start();
        }

        public void Stop()
        {
            _running = false;
            lock (_connections)
            {
                _connections.ForEach(c => c.Close());
            }

            // Wakes the listener blocked in WaitForConnection so that it sees the stop.
            try
            {
                using (var wake = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut))
                {
                    wake.Connect(500);
                }
            }
            catch (Exception)
            {
                // The listener has already ended.
            }
        }

        private NamedPipeServerStream CreateStream()
        {
            // Pipe ACLs exist only on Windows; elsewhere the pipe is opened without them.
            return _pipeSecurity != null && Environment.OSVersion.Platform == PlatformID.Win32NT
                ? new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, _pipeSecurity)
                : new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        private void ListenLoop()
        {
            while (_running)
            {
                try
                {
                    // Each client is served on the named pipe itself. The NamedPipeWrapper library
                    // instead uses this pipe for a handshake that gives the client the name of a
                    // separate pipe for its connection.
                    var stream = CreateStream();
                    stream.WaitForConnection();
                    if (!_running)
                    {
                        stream.Dispose();
                        break;
                    }

                    var connection = new NamedPipeConnection<TReadWrite, TReadWrite>(stream);
                    connection.ReceiveMessage += (c, message) => ClientMessage?.Invoke(c, message);
                    connection.Error += e => Error?.Invoke(e);
                    connection.Disconnected += c =>
                    {
                        lock (_connections)
                        {
                            _connections.Remove(c);
                        }
                    };
                    lock (_connections)
                    {
                        _connections.Add(connection);
                    }

                    connection.Open();
                }
                catch (Exception e)
                {
                    Error?.Invoke(e);
                    Thread.Sleep(100);
                }
            }
        }
    }
}
