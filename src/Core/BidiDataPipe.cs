/*
 * Wraps either a Socket or a Stream behind one send and receive contract, so callers can move
 * bytes without knowing which transport they hold. BidiDataPipeFactory picks the wrapper from the
 * runtime type of the object passed in. Each wrapper checks its field for null and its Connected
 * state before passing a call on. Receiving uses a begin/end pair, so each BeginReceive is
 * finished by an EndReceive with the same IAsyncResult. Close releases the underlying object and
 * clears the field, after which Send, BeginReceive and EndReceive throw InvalidOperationException.
 */
using System.Net.Sockets;

namespace RENSAREN.Net.BIDHASP.Core
{

    public static class BidiDataPipeFactory<T>
    {
        /// <summary>
        /// The runtime type decides the wrapper, not T, so a value typed as object that holds a
        /// Socket still gets a socket pipe. The error raised for any other object names T, not the
        /// runtime type.
        /// </summary>
        public static BidiDataPipe Create(T genericFocus)
        {
            if (genericFocus == null)
                throw new ArgumentNullException(nameof(genericFocus), "The generic focus parameter cannot be null when creating a BidirectionalDataPipe.");

            if (genericFocus is Socket socket)
                return new SocketBidirectionalDataPipe(socket);

            if (genericFocus is Stream stream) 
                return new StreamBidirectionalDataPipe(stream);

            throw new ArgumentException($"Unsupported focal point type: {typeof(T).FullName}. Cannot create BidirectionalDataPipe.");
        }
    }
    public abstract class BidiDataPipe
    {
        /// <summary>
        /// In both wrappers this throws InvalidOperationException once the pipe is closed or no
        /// longer connected.
        /// </summary>
        public  abstract void Send(byte[] bytes);

        /// <summary>
        /// Reads up to size bytes starting at offset. Fewer bytes may arrive, so callers must
        /// check what EndReceive returns.
        /// </summary>
        public abstract IAsyncResult BeginReceive(byte[] buffer, int offset, int size, Action<IAsyncResult> callback, object state);

        public abstract int EndReceive(IAsyncResult ar);

        public abstract void Close();

        /// <summary>
        /// Both subclasses override this with a computed getter, so a stored value is never what
        /// they report.
        /// </summary>
        public virtual bool Connected { get; internal set; }
    }

    public class SocketBidirectionalDataPipe : BidiDataPipe
    {
        private Socket? _socket;
        public SocketBidirectionalDataPipe(Socket socketFocus) : base()
        {
            _socket = socketFocus;
        }

        public override void Send(byte[] bytes)
        {
            if (_socket == null)
                throw new InvalidOperationException("The socket is not initialized.");

            if (!_socket.Connected)
                throw new InvalidOperationException("The socket is not connected.");

            _socket.Send(bytes);

        }

        /// <summary>
        /// The Action is wrapped in an AsyncCallback, and that callback receives the IAsyncResult
        /// that EndReceive needs.
        /// </summary>
        public override IAsyncResult BeginReceive(byte[] buffer, int offset, int size, Action<IAsyncResult> callback, object state)
        {
            if (_socket == null)
                throw new InvalidOperationException("The socket is not initialized.");

            if (!_socket.Connected)
                throw new InvalidOperationException("The socket is not connected.");

            return _socket.BeginReceive(buffer, offset, size, SocketFlags.None, new AsyncCallback(callback), state);
        }

        /// <summary>
        /// Because Connected is checked here, a socket that drops between BeginReceive and
        /// EndReceive raises InvalidOperationException instead of returning a byte count.
        /// Socket.EndReceive returns 0 when the peer has closed.
        /// </summary>
        public override int EndReceive(IAsyncResult ar)
        {
            if (_socket == null)
                throw new InvalidOperationException("The socket is not initialized.");

            if (!_socket.Connected)
                throw new InvalidOperationException("The socket is not connected.");

            return _socket.EndReceive(ar);
        }

        /// <summary>
        /// Clearing the field makes Close idempotent, so a second call does nothing.
        /// </summary>
        public override void Close()
        {
            if (this._socket != null)
            {
                this._socket.Close();
                this._socket = null;
            }
        }

        public override bool Connected
        {
            get => _socket != null && _socket.Connected;
            // Setting this throws, so the value comes only from the socket's live state in the
            // getter.
            internal set => throw new NotImplementedException("The Connected property is read-only and determined by the socket's state.");
        }
    }

    public class StreamBidirectionalDataPipe : BidiDataPipe
    {
        private Stream? stream;

        public StreamBidirectionalDataPipe(Stream focus) : base()
        {
            stream = focus;
        }
        public override void Send(byte[] bytes)
        {
            if (stream == null)
                throw new InvalidOperationException("The socket is not initialized.");
            
            if (!Connected)
                throw new InvalidOperationException("The socket is not connected.");

            // Writes the whole buffer and then flushes, so a buffered stream passes the bytes on
            // at once instead of holding them.
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        public override IAsyncResult BeginReceive(byte[] buffer, int offset, int size, Action<IAsyncResult> callback, object state)
        {
            if (stream == null)
                throw new InvalidOperationException("The socket is not initialized.");

            if (!Connected)
                throw new InvalidOperationException("The socket is not connected.");

            return stream.BeginRead(buffer, offset, size, new AsyncCallback(callback), state);
        }
        public override int EndReceive(IAsyncResult ar)
        {
            if (stream == null)
                throw new InvalidOperationException("The socket is not initialized.");

            if (!Connected)
                throw new InvalidOperationException("The socket is not connected.");

            // EndRead returns 0 at end of stream.
            return stream.EndRead(ar);
        }
        public override void Close()
        {
            if (stream != null)
            {
                stream.Close();
                stream = null;
            }
        }
        public override bool Connected
        {
            // A stream counts as connected only while it can both read and write, so a read-only
            // or write-only stream fails every Send and receive call.
            get => stream != null && stream.CanRead && stream.CanWrite;
            internal set => throw new NotImplementedException("The Connected property is read-only and determined by the socket's state.");
        }
    }
}
