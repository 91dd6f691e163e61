// Stand-in for the NamedPipeWrapper library (not served by NuGet): connects to a NamedPipeServer in
// the background; messages pushed before the connection is made are sent once it is.
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading;

namespace NamedPipeWrapper
{
    public class NamedPipeClient<TReadWrite> : IDisposable
        where TReadWrite : class
    {
        private readonly string _pipeName;
        private readonly string _serverName;
        private readonly Queue<TReadWrite> _queue = new Queue<TReadWrite>();
        private readonly ManualResetEvent _connected = new ManualResetEvent(false);
        private NamedPipeClientStream _stream;
        private volatile bool _stopped;

        public NamedPipeClient(string pipeName, string serverName)
        {
            _pipeName = pipeName;
            _serverName = serverName;
        }

        public event PipeExceptionEventHandler Error;

        public void Start()
        {
            new Thread(Connect) { IsBackground = true, Name = "NamedPipeClient " + _pipeName }.Start();
        }

        public void WaitForConnection(int millisecondsTimeout)
        {
            _connected.WaitOne(millisecondsTimeout);
        }

        public void PushMessage(TReadWrite message)
        {
            lock (_queue)
            {
                _queue.Enqueue(message);
                Flush();
            }
        }

        public void Stop()
        {
            lock (_queue)
            {
                _stopped = true;
                _stream?.Dispose();
            }
        }

        public void Dispose()
        {
            Stop();
            _connected.Close();
        }

        private void Connect()
        {
            // The stub connects straight to the named pipe and writes messages there; the library
            // first takes a per-connection pipe name from the server over this pipe and then
            // connects to that one.
            var stream = new NamedPipeClientStream(_serverName, _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            while (!_stopped && !stream.IsConnected)
            {
                try
                {
                    stream.Connect(100);
                }
                catch (TimeoutException)
                {
                }
                catch (Exception e) when (!(e is ThreadAbortException))
                {
                    Error?.Invoke(e);
                    Thread.Sleep(100);
                }
            }

            lock (_queue)
            {
                if (_stopped)
                {
                    stream.Dispose();
                    return;
                }

                _stream = stream;
                Flush();
                _connected.Set();
            }
        }

        private void Flush()
        {
            try
            {
                while (_stream != null && !_stopped && _queue.Count > 0)
                {
                    PipeStreamFormatter.Write(_stream, _queue.Dequeue());
                }
            }
            catch (Exception e)
            {
                Error?.Invoke(e);
            }
        }
    }
}
