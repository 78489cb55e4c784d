/*
 * Runs real hubs and spokes over loopback TCP, using the Loopback helpers to start hubs on free
 * ports, connect spokes and wait with bounded timeouts. Covers the hub's start and stop, id
 * assignment and the order of workflow events. Also covers routing in both directions and calls
 * answered by the far end's transactions. Events are gathered in concurrent or blocking
 * collections because their handlers are raised off the test thread. Each test stops its hub in
 * finally so a failed assertion leaves no listener behind.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using RENSAREN.Net.BIDHASP.Core;
using Xunit;

namespace RENSAREN.Net.BIDHASP.Tests;

using RENSAREN.Net.BIDHASP.Hub;
using RENSAREN.Net.BIDHASP.Spoke;

public class HubSpokeTests
{
    /// <summary>
    /// The message type defaults to 100; subclasses and tests can pass another.
    /// </summary>
    internal class Upper(ushort messageType = 100) : AtomicTransactionBase<string, string>(messageType, "upper")
    {
        public override string Function(string parameters) => parameters.ToUpperInvariant();
    }

    /// <summary>
    /// Two levels below AtomicTransactionBase, and reads the unit that answers.
    /// </summary>
    private sealed class UpperWithUnitId() : Upper(105)
    {
        /// <summary>
        /// UnitBase is the unit the request arrived on. At the hub that is the spoke's unit, Id 1
        /// for the first spoke, so "abc" becomes "ABC1".
        /// </summary>
        public override string Function(string parameters) => base.Function(parameters) + UnitBase.Id;
    }

    private sealed class Mirror() : AtomicTransactionBase<Point, Point>(101, "mirror")
    {
        public override Point Function(Point parameters) => new() { X = parameters.Y, Y = parameters.X };
    }

    private sealed class Length() : AtomicTransactionBase<string, int>(103, "length")
    {
        public override int Function(string parameters) => parameters.Length;
    }

    private sealed class Label() : AtomicTransactionBase<int, string>(104, "label")
    {
        public override string Function(int parameters) => "n" + parameters;
    }

    /// <summary>
    /// Implements IAtomicTransaction but derives from List&lt;int&gt;, not AtomicTransactionBase,
    /// so registration must refuse it.
    /// </summary>
    private sealed class NotATransaction : List<int>, IAtomicTransaction
    {
        public string Name => "not a transaction";
        public ushort MessageType => 9;
        public void Respond(BIDCommunicationsUnitBase unitBase, TransactedData transactedData) { }
    }

    /// <summary>
    /// Implements only the interface, with no base class at all.
    /// </summary>
    private sealed class PlainNotATransaction : IAtomicTransaction
    {
        public string Name => "plain";
        public ushort MessageType => 9;
        public void Respond(BIDCommunicationsUnitBase unitBase, TransactedData transactedData) { }
    }

    [Fact]
    public void HubStartsOnTheConfiguredPortAndStopClosesEverySpoke()
    {
        // The port and console are process-wide, so both are restored in finally.
        int savedPort = APIConfigurationManager.Port;
        TextReader savedIn = Console.In;
        int port = Loopback.FreePort();
        APIConfigurationManager.Port = port;
        try
        {
            HubManager hub = new();
            ConcurrentQueue<Spoke> disconnected = new();
            hub.SpokeWorkflowEvent += (sender, e) =>
            {
                if (e.EventType == SpokeWorkflowEventType.DISCONNECTED) disconnected.Enqueue(e.Spoke);
            };
            hub.Start();
            // One spoke from the configured defaults, one through ConnectSpoke, and below a raw
            // socket closed at once: three clients in all.
            new SpokeManager().Connect();
            hub.ConnectSpoke();
            // A client that leaves on its own is reported as it goes, and stays listed until Stop.
            using (Socket leaving = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                leaving.Connect(IPAddress.Loopback, port);
            }
            // The raw client must be reported while the hub still runs, apart from the two spokes
            // that Stop closes.
            Assert.True(SpinWait.SpinUntil(() => !disconnected.IsEmpty, Loopback.Timeout));

            // One newline on the console lets WaitForExitOnConsole return immediately.
            Console.SetIn(new StringReader(Environment.NewLine));
            hub.WaitForExitOnConsole();
            hub.Stop();
            // Waiting for the listener to close makes the refused connection below deterministic.
            hub.WaitForListeningSocketClose();

            Assert.Empty(hub.SpokeUnits);
            // Distinct counts spokes, not events: all three clients are reported disconnected,
            // whether they left alone or were closed by Stop.
            Assert.Equal(3, disconnected.Distinct().Count());
            using Socket late = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            Assert.Throws<SocketException>(() => late.Connect(IPAddress.Loopback, port));
        }
        finally
        {
            APIConfigurationManager.Port = savedPort;
            Console.SetIn(savedIn);
        }
    }

    [Fact]
    public void SpokesAreGivenTheNextIdAndTheirHostName()
    {
        ConcurrentQueue<SpokeWorkflowEventType> workflow = new();
        ConcurrentQueue<string> hubMessages = new();
        // Flipped by Interlocked.Exchange so Length is registered once, from the first
        // REGISTER_ATOMIC_TXN event only.
        int registeredMeanwhile = 0;
        HubManager hub = Loopback.StartHub(h =>
        {
            h.RegisterAtomicTransaction(new Upper());
            h.SpokeWorkflowEvent += (sender, e) =>
            {
                workflow.Enqueue(e.EventType);
                // Registered while the first spoke is being accepted: handed to the second only.
                if (e.EventType == SpokeWorkflowEventType.REGISTER_ATOMIC_TXN && Interlocked.Exchange(ref registeredMeanwhile, 1) == 0)
                {
                    h.RegisterAtomicTransaction(new Length());
                }
            };
            h.MessagePosted += (sender, e) => hubMessages.Enqueue(e.Message);
        });
        try
        {
            SpokeManager first = new("localhost", hub.Port);
            ConcurrentQueue<string> spokeMessages = new();
            first.MessagePosted += (sender, e) => spokeMessages.Enqueue(e.Message);
            first.Connect();
            // Ids are handed out from 1 in order of connection.
            SpokeManager second = hub.ConnectSpoke();

            Assert.Equal(1, first.Hub.Id);
            Assert.Equal(2, second.Hub.Id);
            // The hub names a spoke's unit after the host name the spoke reports.
            Assert.Equal(Dns.GetHostName(), hub.UnitFor(first).Name);
            // The first spoke's events in order. There is one REGISTER_ATOMIC_TXN because only
            // Upper existed when it was accepted.
            Assert.Equal(
                [SpokeWorkflowEventType.NEW, SpokeWorkflowEventType.REGISTER_ATOMIC_TXN, SpokeWorkflowEventType.CONNECTED, SpokeWorkflowEventType.ASSIGNED_ID],
                workflow.Take(4));
            // Three in all: Upper for the first spoke, and Upper plus Length for the second.
            Assert.Equal(3, workflow.Count(type => type == SpokeWorkflowEventType.REGISTER_ATOMIC_TXN));
            // The units' diagnostics reach their managers.
            Assert.Contains(hubMessages, m => m.Contains("Spoke") && m.Contains("Changed state to Connected"));
            Assert.Contains(spokeMessages, m => m.Contains("Changed state to Connected"));
        }
        finally
        {
            hub.Stop();
        }
    }

    [Fact]
    public void ASlowWorkflowHandlerDoesNotLoseTheNameRequest()
    {
        // The NEW handler outlasts the spoke's settle time, so its name request is already waiting
        // when the hub starts the channel.
        HubManager hub = Loopback.StartHub(h => h.SpokeWorkflowEvent += (sender, e) =>
        {
            // One second is longer than the spoke waits before sending its name.
            if (e.EventType == SpokeWorkflowEventType.NEW) Thread.Sleep(1000);
        });
        try
        {
            // The spoke still gets id 1, so its name request was not dropped during the delay.
            Assert.Equal(1, hub.ConnectSpoke().Hub.Id);
        }
        finally
        {
            hub.Stop();
        }
    }

    [Fact]
    public void SpokeMessagesReachTheHubWithTheSpokesIdAndType()
    {
        BlockingCollection<(int, ushort, DetailedDataType, string)> received = new();
        HubManager hub = Loopback.StartHub(h =>
        {
            h.ReceiveStringData += (sender, e) => received.Add((e.Id, e.MessageType, e.DetailedDataType, e.Data));
            h.ReceiveBinaryData += (sender, e) => received.Add((e.Id, e.MessageType, e.DetailedDataType, Convert.ToHexString(e.Data)));
        });
        try
        {
            // The spoke's Hub unit is its end of the link; whatever it sends arrives at the hub.
            Hub link = hub.ConnectSpoke().Hub;

            // A string send arrives as PlainString and a byte array as ByteArray.
            link.Send(1, "text");
            link.Send(2, [1, 2]);
            // The Basic and Core sends keep the detailed type they are given.
            link.BasicStringSend(DetailedDataType.JSONSerialization, 3, "\"json\"");
            link.BasicBinarySend(DetailedDataType.UInt8, 4, [5]);
            link.CoreSend(BasicDataType.Binary, DetailedDataType.Int8, 5, [6]);

            // Each event carries the sender's assigned id 1.
            Assert.Equal(
                [(1, 1, DetailedDataType.PlainString, "text"), (1, 2, DetailedDataType.ByteArray, "0102"),
                 (1, 3, DetailedDataType.JSONSerialization, "\"json\""), (1, 4, DetailedDataType.UInt8, "05"), (1, 5, DetailedDataType.Int8, "06")],
                received.Take(5));
        }
        finally
        {
            hub.Stop();
        }
    }

    [Fact]
    public void HubSendsReachEverySpokeAndASpokeUnitOnlyItsOwn()
    {
        HubManager hub = Loopback.StartHub();
        try
        {
            SpokeManager first = hub.ConnectSpoke();
            SpokeManager second = hub.ConnectSpoke();
            // The collectors are attached after both spokes have connected, so they see only the
            // sends below.
            BlockingCollection<(ushort, string)> atFirst = Collect(first.Hub);
            BlockingCollection<(ushort, string)> atSecond = Collect(second.Hub);

            hub.Send(1, "all");
            hub.Send(2, [9]);
            // Sent on one hub-side spoke unit, so only the second spoke receives it.
            hub.UnitFor(second).Send(3, "second only");
            hub.Send(4, "end");

            // Message 4 arrives third at the first spoke, showing message 3 never reached it.
            Assert.Equal([(1, "all"), (2, "09"), (4, "end")], atFirst.Take(3));
            Assert.Equal([(1, "all"), (2, "09"), (3, "second only"), (4, "end")], atSecond.Take(4));
        }
        finally
        {
            hub.Stop();
        }
    }

    [Fact]
    public async Task CallsAreAnsweredByTheOtherEndsTransactions()
    {
        ConcurrentQueue<ushort> raised = new();
        HubManager hub = Loopback.StartHub(h =>
        {
            h.RegisterAtomicTransaction(new Upper());
            h.RegisterAtomicTransaction(new Mirror());
            h.RegisterAtomicTransaction(new Length());
            h.RegisterAtomicTransaction(new Label());
            h.RegisterAtomicTransaction(new UpperWithUnitId());
            h.ReceiveStringData += (sender, e) => raised.Enqueue(e.MessageType);
            h.ReceiveBinaryData += (sender, e) => raised.Enqueue(e.MessageType);
        });
        try
        {
            SpokeManager spoke = hub.ConnectSpoke();

            // The same transaction answers JSON and default-style calls, blocking and async.
            Assert.Equal("ABC", new DataSender<string, string>(spoke.Hub, ObjectCommunicationStyle.JSON).Call(100, "abc"));
            Assert.Equal("DEF", await new DataSender<string, string>(spoke.Hub).CallAsync(100, "def"));
            // In Binary style the Point goes through the registered binary serializer both ways.
            Assert.Equal(new Point { X = 2, Y = 1 }, new DataSender<Point, Point>(spoke.Hub, ObjectCommunicationStyle.Binary).Call(101, new Point { X = 1, Y = 2 }));
            // The reply's basic type follows R and the request's, not the caller's style alone.
            Assert.Equal(4, new DataSender<string, int>(spoke.Hub).Call(103, "abcd"));
            Assert.Equal("n7", new DataSender<int, string>(spoke.Hub, ObjectCommunicationStyle.Binary).Call(104, 7));
            // A subclass two levels down is registered too, and its Function sees the answering unit.
            Assert.Equal("ABC1", new DataSender<string, string>(spoke.Hub).Call(105, "abc"));
            // A registered MessageType is answered by its transaction, not raised as a receive event.
            Assert.Empty(raised);

            // The other way round, under a message type the hub has not registered.
            spoke.Hub.RegisterAtomicTransaction(new Upper(102));
            // A hub-side unit calls the spoke, which answers with its own transaction at 102.
            Assert.Equal("XYZ", new DataSender<string, string>(hub.UnitFor(spoke)).Call(102, "xyz"));
        }
        finally
        {
            hub.Stop();
        }
    }

    [Fact]
    public void RegistrationRefusesAClassNotDerivedFromAtomicTransactionBase()
    {
        // A hub that was never started refuses the class as well as a bare unit does.
        Assert.Throws<ArgumentException>(() => new HubManager(0).RegisterAtomicTransaction(new NotATransaction()));
        Assert.Throws<ArgumentException>(() => new BIDCommunicationsUnitBase("unit").RegisterAtomicTransaction(new NotATransaction()));
        Assert.Throws<ArgumentException>(() => new BIDCommunicationsUnitBase("unit").RegisterAtomicTransaction(new PlainNotATransaction()));
    }

    /// <summary>
    /// Binary payloads are turned into hex so both kinds of event compare as strings.
    /// </summary>
    private static BlockingCollection<(ushort, string)> Collect(BIDCommunicationsUnitBase unit)
    {
        BlockingCollection<(ushort, string)> received = new();
        unit.ReceiveStringData += (sender, e) => received.Add((e.MessageType, e.Data));
        unit.ReceiveBinaryData += (sender, e) => received.Add((e.MessageType, Convert.ToHexString(e.Data)));
        return received;
    }
}
