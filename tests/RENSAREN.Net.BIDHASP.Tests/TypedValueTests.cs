/*
 * Round-trips typed values from a spoke to the hub, sharing one hub and connected spoke through an
 * xUnit class fixture. Each value is sent with DataSender<T> in the given style and caught by
 * whichever of the hub's string or binary events fires. It is then decoded with DataReceiver<T>.
 * The theory reaches the generic RoundTrip by reflection because its data arrives as object. A
 * second test swaps in a counting serializer to show that the Binary style goes through
 * ExternalBinarySerializationManager.
 */
using System.Reflection;
using System.Text.Json;
using RENSAREN.Net.BIDHASP.Core;
using RENSAREN.Net.BIDHASP.Hub;
using RENSAREN.Net.BIDHASP.Spoke;
using Xunit;

namespace RENSAREN.Net.BIDHASP.Tests;

/// <summary>
/// One hub and one connected spoke, shared by the typed value tests.
/// </summary>
public sealed class ConnectedSpoke : IDisposable
{
    /// <summary>
    /// Started as soon as the fixture is built, before any test of the class runs.
    /// </summary>
    public HubManager Hub { get; } = Loopback.StartHub();
    public SpokeManager Spoke { get; }

    /// <summary>
    /// Connecting here means each test starts with a spoke that already has its id.
    /// </summary>
    public ConnectedSpoke() => Spoke = Hub.ConnectSpoke();

    /// <summary>
    /// Runs once, after every test of the class.
    /// </summary>
    public void Dispose() => Hub.Stop();
}

public class TypedValueTests(ConnectedSpoke link) : IClassFixture<ConnectedSpoke>
{
    private sealed class CountingJsonSerializer : IExternalBinarySerializer
    {
        /// <summary>
        /// Counts both directions together.
        /// </summary>
        public int Calls;

        public byte[] SerializeToBinary(Type type, object item)
        {
            Calls++;
            return JsonSerializer.SerializeToUtf8Bytes(item, type);
        }

        public object DeserializeFromBinary(Type type, byte[] data)
        {
            Calls++;
            return JsonSerializer.Deserialize(data, type)!;
        }
    }

    /// <summary>
    /// Every integral width at a value the next narrower signed type cannot hold, for example
    /// 4000000000u beyond int. Also floats, decimal, char, bool, DateTime, bytes, text, and a Point
    /// in both styles.
    /// </summary>
    public static TheoryData<object, ObjectCommunicationStyle> Values => new()
    {
        { (sbyte)-5, ObjectCommunicationStyle.JSON }, { (byte)200, ObjectCommunicationStyle.JSON },
        { (short)-300, ObjectCommunicationStyle.JSON }, { (ushort)60000, ObjectCommunicationStyle.JSON },
        { -70000, ObjectCommunicationStyle.JSON }, { 4000000000u, ObjectCommunicationStyle.JSON },
        { -5L << 40, ObjectCommunicationStyle.JSON }, { ulong.MaxValue, ObjectCommunicationStyle.JSON },
        { 1.5f, ObjectCommunicationStyle.JSON }, { Math.PI, ObjectCommunicationStyle.JSON },
        { true, ObjectCommunicationStyle.JSON }, { 'é', ObjectCommunicationStyle.JSON },
        { -12.345m, ObjectCommunicationStyle.JSON }, { new DateTime(2026, 12, 14, 9, 30, 0), ObjectCommunicationStyle.JSON },
        { new byte[] { 1, 2, 3 }, ObjectCommunicationStyle.JSON }, { "text ü", ObjectCommunicationStyle.JSON },
        { new Point { X = 1, Y = -2 }, ObjectCommunicationStyle.JSON }, { new Point { X = 3, Y = 4 }, ObjectCommunicationStyle.Binary },
    };

    [Theory]
    [MemberData(nameof(Values))]
    public void TypedValuesArriveAsSent(object value, ObjectCommunicationStyle style)
    {
        // RoundTrip is a private instance method, hence NonPublic and Instance.
        MethodInfo roundTrip = GetType().GetMethod(nameof(RoundTrip), BindingFlags.NonPublic | BindingFlags.Instance)!;

        // The runtime type picks T, so (sbyte)-5 runs RoundTrip<sbyte> rather than
        // RoundTrip<object>.
        Assert.Equal(value, roundTrip.MakeGenericMethod(value.GetType()).Invoke(this, [value, style]));
    }

    [Fact]
    public void BinaryStyleGoesThroughTheRegisteredSerializer()
    {
        CountingJsonSerializer serializer = new();
        // The registration is process-wide, one reason test parallelization is turned off.
        ExternalBinarySerializationManager.RegisterExternalBinarySerializer(serializer);
        try
        {
            Assert.Equal(new Point { X = 5, Y = 6 }, RoundTrip(new Point { X = 5, Y = 6 }, ObjectCommunicationStyle.Binary));
            // Two calls: one to serialize at the spoke and one to deserialize at the hub.
            Assert.Equal(2, serializer.Calls);
        }
        finally
        {
            // Restores NETBinarySerializer so later tests do not go through the counting instance.
            ExternalBinarySerializationManager.RegisterExternalBinarySerializer(new NETBinarySerializer());
        }
    }

    /// <summary>
    /// Sends the value from the spoke and decodes what the hub receives.
    /// </summary>
    private T RoundTrip<T>(T value, ObjectCommunicationStyle style)
    {
        // TrySetResult keeps only the first event. Asynchronous continuations keep the waiting
        // test off the thread that raises the event.
        TaskCompletionSource<EventArgs> received = new(TaskCreationOptions.RunContinuationsAsynchronously);
        ReceiveStringDataHandler onString = (sender, e) => received.TrySetResult(e);
        ReceiveBinaryDataHandler onBinary = (sender, e) => received.TrySetResult(e);
        link.Hub.ReceiveStringData += onString;
        link.Hub.ReceiveBinaryData += onBinary;
        try
        {
            // Message type 7 is checked again on the received side below.
            new DataSender<T>(link.Spoke.Hub, style).Send(7, value);

            EventArgs args = received.Wait();
            // The event that fired decides which DataReceiver constructor decodes it.
            DataReceiver<T> receiver = args is ReceiveStringEventArgs text ? new(text) : new((ReceiveBinaryEventArgs)args);
            Assert.Equal(7, receiver.MessageType);
            return receiver.Data!;
        }
        finally
        {
            // The hub is shared by all tests of the class, so the handlers are removed to stop
            // them piling up.
            link.Hub.ReceiveStringData -= onString;
            link.Hub.ReceiveBinaryData -= onBinary;
        }
    }
}
