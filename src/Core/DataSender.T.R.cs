namespace RENSAREN.Net.BIDHASP.Core
{
    /// <summary>
    /// Adds request/response on top of DataSender: sends T and waits for a reply of type R on the
    /// same message type.
    /// </summary>
    public class DataSender<T,R>:DataSender<T>
    {
        public DataSender(IBIDCommunicationUnit output, ObjectCommunicationStyle objectStyle = ObjectCommunicationStyle.JSON)
            :base(output, objectStyle){}
        /// <summary>
        /// Blocks the calling thread until a reply arrives or the 30-second timeout ends. Calling
        /// it on a thread that the reply's completion needs can deadlock.
        /// </summary>
        public R Call(ushort messageType, T item)
        {
            // Call the same as CallAsync but wait for the task synchronously not just cast back into a non-async call
            return CallAsync(messageType, item).GetAwaiter().GetResult();
        }
        /// <summary>
        /// The reply is matched only by unit Id and message type. Two concurrent calls with the
        /// same message type on one unit both complete on the first matching reply.
        /// </summary>
        public async Task<R> CallAsync(ushort messageType, T item, CancellationToken cancellationToken = default)
        {
            // Why both a string and binary handler?
            // When passing in a string or serialized object, we want to receive it back as such to deserailize that object
            // When passing in a nun-string type, we want to receive that type back as it is known
            // So we need two handlers to cover both cases.

            BIDCommunicationsUnitBase? unitBase = Unit as BIDCommunicationsUnitBase;
            // The receive events live on BIDCommunicationsUnitBase, so a bare
            // IBIDCommunicationUnit cannot be waited on.
            if (unitBase == null)
            {
                throw new InvalidOperationException("The IBIDCommunicationUnit is not of the BIDCommunicationsUnitBase base class which is required for the Call method to work.");
            }

            CancellationTokenSource? timeoutCts = null;
            CancellationTokenSource? linkedCts = null;
            
            var registration = default(CancellationTokenRegistration);

            ReceiveStringDataHandler? stringHandler = null;
            ReceiveBinaryDataHandler? binaryHandler = null;

            try
            {

                // The other end answers a String request in JSON style and any other in Binary
                // style, so wait on the basic type that DataSender<R> picks for that style.
                if (new DataSender<R>(Unit, BasicDataType == BasicDataType.String ? ObjectCommunicationStyle.JSON : ObjectCommunicationStyle.Binary).BasicDataType == BasicDataType.String)
                {
                    var tcs = new TaskCompletionSource<ReceiveStringEventArgs>();

                    // Create a local instance of the event handler
                    stringHandler = (sender, e) =>
                    {
                        if (e.Id != this.Unit.Id) return;
                        if (e.MessageType != messageType) return;
                        tcs.TrySetResult(e);
                    };

                    // Subscribe
                    unitBase.ReceiveStringData += stringHandler;

                    // Setup timeout + linked cancellation
                    timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                    // Either the caller's token or the 30-second timer cancels the wait. Both end
                    // as TaskCanceledException, not TimeoutException.
                    linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

                    // Register cancellation before sending
                    registration = linkedCts.Token.Register(() => tcs.TrySetCanceled());

                    // Send
                    Send(messageType, item);

                    // A reply that arrived after subscribing but before the send completed is
                    // still caught, because the handler was attached first.
                    var receiver = new DataReceiver<R>(await tcs.Task.ConfigureAwait(false));

                    return receiver.Data;

                }
                else
                {
                    var tcs = new TaskCompletionSource<ReceiveBinaryEventArgs>();

                    // Create a local instance of the event handler
                    binaryHandler = (sender, e) =>
                    {
                        if (e.Id != this.Unit.Id) return;
                        if (e.MessageType != messageType) return;
                        tcs.TrySetResult(e);
                    };

                    // Subscribe
                    unitBase.ReceiveBinaryData += binaryHandler;

                    // Setup timeout + linked cancellation
                    timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                    linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

                    // Register cancellation before sending
                    registration = linkedCts.Token.Register(() => tcs.TrySetCanceled());

                    // Send
                    Send(messageType, item);


                    var receiver = new DataReceiver<R>(await tcs.Task.ConfigureAwait(false));

                    return receiver.Data;
                }
            }
            finally
            {
                // Cleanup order releases the callback registration before its token sources are
                // disposed. Unsubscribing also stops later replies reaching a finished
                // TaskCompletionSource.
                registration.Dispose();
                linkedCts?.Dispose();
                timeoutCts?.Dispose();

                if (stringHandler != null)
                    unitBase.ReceiveStringData -= stringHandler;

                if (binaryHandler != null)
                    unitBase.ReceiveBinaryData -= binaryHandler;
            }
        }

    }
}
