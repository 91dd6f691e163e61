// Stand-in for the NamedPipeWrapper library (not served by NuGet): one client connected to a
// NamedPipeServer; reads its messages on its own thread and writes replies back on the same pipe.
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace NamedPipeWrapper
{
    public delegate void ConnectionMessageEventHandler<TRead, TWrite>(NamedPipeConnection<TRead, TWrite> connection, TRead message)
        where TRead : class
        where TWrite : class;

    public delegate void PipeExceptionEventHandler(Exception exception);

    public class NamedPipeConnection<TRead, TWrite>
        where TRead : class
        where TWrite : class
    {
        private readonly PipeStream _stream;

        internal NamedPipeConnection(PipeStream stream)
        {
            _stream = stream;
        }

        internal event ConnectionMessageEventHandler<TRead, TWrite> ReceiveMessage;

        internal event PipeExceptionEventHandler Error;

        internal event Action<NamedPipeConnection<TRead, TWrite>> Disconnected;

        internal void Open()
        {
            new Thread(ReadLoop) { IsBackground = true, Name = "NamedPipeConnection" }.Start();
        }

        /// <summary>
        /// The stub writes at once on the caller's thread under a lock on the stream, whereas the
        /// library queues messages for a separate writer thread.
        /// </summary>
        public void PushMessage(TWrite message)
        {
            try
            {
                lock (_stream)
                {
                    PipeStreamFormatter.Write(_stream, message);
                }
            }
            catch (Exception e)
            {
                Error?.Invoke(e);
            }
        }

        internal void Close()
        {
            _stream.Dispose();
        }

        private void ReadLoop()
        {
            try
            {
                while (PipeStreamFormatter.TryRead(_stream, out TRead message))
                {
                    ReceiveMessage?.Invoke(this, message);
                }
            }
            catch (Exception e) when (!(e is IOException || e is ObjectDisposedException || e is ThreadAbortException))
            {
                Error?.Invoke(e);
            }
            catch (Exception)
            {
                // The client or Stop has closed the pipe.
            }
            finally
            {
                Close();
                Disconnected?.Invoke(this);
            }
        }
    }
}
