/*
 * Joins two bare BIDCommunicationsUnitBase units over a loopback TCP connection, with no hub or
 * spoke managers, using socket pipes or NetworkStream pipes. Covers messages, typed values and
 * transactions in both directions, and empty and large payloads. Also covers cancelling an
 * unanswered call and refusing pipes that are not sockets or streams, or not connected.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using RENSAREN.Net.BIDHASP.Core;
using Xunit;

namespace RENSAREN.Net.BIDHASP.Tests;

public class LinkTests
{
    /// <summary>
    /// Two plain units on the two ends of a loopback connection, over socket or stream pipes.
    /// </summary>
    private static (BIDCommunicationsUnitBase, BIDCommunicationsUnitBase) Link(bool overStreams = false)
    {
        // Port 0 lets the system pick a free port, read back from LocalEndpoint.
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        Socket near = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        near.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        Socket far = listener.AcceptSocket();
        // Stopping the listener leaves the accepted socket open.
        listener.Stop();

        BIDCommunicationsUnitBase a = new("a");
        BIDCommunicationsUnitBase b = new("b");
        // The true argument makes each NetworkStream own its socket.
        Assert.True(a.Establish(overStreams ? BidiDataPipeFactory<Stream>.Create(new NetworkStream(near, true)) : BidiDataPipeFactory<Socket>.Create(near)));
        Assert.True(b.Establish(overStreams ? BidiDataPipeFactory<Stream>.Create(new NetworkStream(far, true)) : BidiDataPipeFactory<Socket>.Create(far)));
        return (a, b);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void PlainUnitsExchangeMessagesValuesAndTransactions(bool overStreams)
    {
        (BIDCommunicationsUnitBase a, BIDCommunicationsUnitBase b) = Link(overStreams);
        BlockingCollection<EventArgs> atA = new();
        BlockingCollection<EventArgs> atB = new();
        a.ReceiveBinaryData += (sender, e) => atA.Add(e);
        b.ReceiveStringData += (sender, e) => atB.Add(e);
        // Only b answers message type 100, so a's call below is answered by b.
        b.RegisterAtomicTransaction(new HubSpokeTests.Upper());

        a.Send(1, "hello");
        // Sent from b to a as a decimal, so it reaches a's binary event.
        new DataSender<decimal>(b).Send(2, 7.25m);

        Assert.Equal("hello", ((ReceiveStringEventArgs)atB.Take(1)[0]).Data);
        Assert.Equal(7.25m, new DataReceiver<decimal>((ReceiveBinaryEventArgs)atA.Take(1)[0]).Data);
        Assert.Equal("ABC", new DataSender<string, string>(a).Call(100, "abc"));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(200_000)]
    public void EmptyAndLargePayloadsArriveWhole(int size)
    {
        (BIDCommunicationsUnitBase a, BIDCommunicationsUnitBase b) = Link();
        BlockingCollection<byte[]> atB = new();
        b.ReceiveBinaryData += (sender, e) => atB.Add(e.Data);
        byte[] payload = new byte[size];
        Random.Shared.NextBytes(payload);

        a.Send(1, payload);
        // A one-byte frame right after the first.
        a.Send(2, [42]);

        // The frame after it arrives too, so receiving goes on past this payload.
        Assert.Equal([payload, [42]], atB.Take(2));
    }

    [Fact]
    public async Task CancelledCallEndsInTaskCanceled()
    {
        (BIDCommunicationsUnitBase a, _) = Link();
        using CancellationTokenSource cancel = new(TimeSpan.FromMilliseconds(200));

        // b has no transaction for 100, so no reply comes. The token cancels after 200 ms and the
        // call ends in TaskCanceledException.
        await Assert.ThrowsAsync<TaskCanceledException>(() => new DataSender<string, string>(a).CallAsync(100, "unanswered", cancel.Token));
    }

    [Fact]
    public void OnlySocketsAndStreamsMakePipesAndOnlyConnectedPipesAreEstablished()
    {
        // A string is neither a Socket nor a Stream.
        Assert.Throws<ArgumentException>(() => BidiDataPipeFactory<string>.Create("not a link"));

        using Socket unconnected = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        BIDCommunicationsUnitBase unit = new("unit");
        ConcurrentQueue<BIDHASPMessageEventArgs> messages = new();
        unit.MessagePosted += (sender, e) => messages.Enqueue(e);

        // An unconnected socket makes a pipe, but Establish refuses it.
        Assert.False(unit.Establish(BidiDataPipeFactory<Socket>.Create(unconnected)));
        // The helper posts an Error through the owner instead of throwing.
        APIConfigurationManager.EstablishCommunicationsChannelFromSocket(unit, unconnected, unit);

        // A refused channel leaves the unit Disconnected.
        Assert.Equal(CommunicationsUnitState.Disconnected, unit.State);
        Assert.Contains(messages, m => m.Level == BIDHASPMessageLevel.Error);
    }
}
