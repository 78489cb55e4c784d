/*
 * Runs either a hub or a spoke over the library, depending on the first argument. Optional
 * arguments overwrite the process-wide host and port in APIConfigurationManager before the manager
 * is constructed, because the parameterless constructors take their settings from there. The hub
 * registers the upper-case transaction and sends every string it receives back out to all spokes.
 * The spoke connects and waits for its assigned id. For each non-empty line typed, it then calls
 * the transaction and sends the line as a text message.
 */
using RENSAREN.Net.BIDHASP.Core;
using RENSAREN.Net.BIDHASP.Hub;
using RENSAREN.Net.BIDHASP.Spoke;

namespace RENSAREN.Net.BIDHASP.Example
{
    /// <summary>
    /// The example's one transaction: answers a text with the same text upper-cased.
    /// </summary>
    public class UpperCaseTransaction : AtomicTransactionBase<string, string>
    {
        /// <summary>
        /// The message type the hub registers the transaction under and the spoke calls. It differs
        /// from TEXT_MESSAGE_TYPE, so typed lines are relayed rather than answered as calls.
        /// </summary>
        public const ushort MESSAGE_TYPE = 100;

        public UpperCaseTransaction() : base(MESSAGE_TYPE, "UpperCase")
        {
        }

        /// <summary>
        /// Uses the invariant culture, so "abc" gives "ABC" whatever the machine's locale.
        /// </summary>
        public override string Function(string parameters) => parameters.ToUpperInvariant();
    }

    /// <summary>
    /// "hub [port]" runs a hub until Enter; "spoke [host] [port]" connects a spoke that calls the
    /// transaction for each line typed and sends the line for the hub to relay.
    /// </summary>
    public static class Program
    {
        private const ushort TEXT_MESSAGE_TYPE = 1;

        public static int Main(string[] args)
        {
            // With no arguments FirstOrDefault yields null, which falls to the usage branch and
            // exit code 1.
            switch (args.FirstOrDefault())
            {
                case "hub":
                    RunHub(args);
                    return 0;
                case "spoke":
                    RunSpoke(args);
                    return 0;
                default:
                    Console.WriteLine("Usage: hub [port] | spoke [host] [port]");
                    return 1;
            }
        }

        private static void RunHub(string[] args)
        {
            if (args.Length > 1)
            {
                // int.Parse throws on a non-numeric port, before anything is started.
                APIConfigurationManager.Port = int.Parse(args[1]);
            }

            HubManager hub = new();
            hub.MessagePosted += (sender, e) => Console.WriteLine(e);
            hub.SpokeWorkflowEvent += (sender, e) => Console.WriteLine($"Spoke {e.Spoke.Id} '{e.Spoke.Name}': {e.EventType}");
            hub.RegisterAtomicTransaction(new UpperCaseTransaction());
            // Every string a spoke sends goes back out to all spokes.
            hub.ReceiveStringData += (sender, e) => hub.Send(e.MessageType, e.Data);

            hub.Start();
            // Blocks until Enter is pressed on the console; Stop then closes the listener and
            // every spoke.
            hub.WaitForExitOnConsole();
            hub.Stop();
        }

        private static void RunSpoke(string[] args)
        {
            if (args.Length > 1)
            {
                APIConfigurationManager.HubHost = args[1];
            }
            if (args.Length > 2)
            {
                APIConfigurationManager.Port = int.Parse(args[2]);
            }

            SpokeManager spoke = new();
            spoke.MessagePosted += (sender, e) => Console.WriteLine(e);
            spoke.Hub.ReceiveStringData += (sender, e) => Console.WriteLine($"Received (message type {e.MessageType}): {e.Data}");

            using ManualResetEventSlim assigned = new();
            // Subscribed before Connect so the assigned id cannot arrive before a handler is
            // listening.
            spoke.Hub.AssignedIdReceived += (sender, e) => assigned.Set();
            spoke.Hub.Connect();
            // Spoke.Hub.Id is only read after this wait, so it holds the id the hub assigned.
            assigned.Wait();
            Console.WriteLine($"Assigned id {spoke.Hub.Id}");

            DataSender<string, string> upperCase = new(spoke.Hub, ObjectCommunicationStyle.JSON);
            // An empty line, or the end of input where ReadLine returns null, ends the loop.
            while (Console.ReadLine() is string line && line.Length > 0)
            {
                // Call blocks until the hub's transaction replies, so typing "abc" prints "Reply:
                // ABC".
                Console.WriteLine($"Reply: {upperCase.Call(UpperCaseTransaction.MESSAGE_TYPE, line)}");
                // The hub relays this to every spoke, this one included, so the line comes back
                // here as "Received (message type 1)".
                spoke.Hub.Send(TEXT_MESSAGE_TYPE, line);
            }
        }
    }
}
