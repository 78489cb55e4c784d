using RENSAREN.Net.BIDHASP.Core;

namespace RENSAREN.Net.BIDHASP.Spoke
{
    /// <summary>
    /// Class SpokeManager
    /// </summary>
    /// <seealso cref="RENSAREN.Net.BIDHASP.Core.ICanPostMessages" />
    public class SpokeManager : ICanPostMessages
    {
        /// <summary>
        /// Created lazily by the Hub getter so the Hub constructor reads HubHostname and Port only
        /// after a constructor has set them.
        /// </summary>
        private Hub hub_instance;

        public event BIDHASPMessageHandler? MessagePosted;

        /// <summary>
        /// Gets the hub.
        /// </summary>
        /// <value>The hub.</value>
        public Hub Hub
        {
            get
            {
                // Not locked, so two threads reading Hub for the first time at once can each build
                // a separate Hub.
                if (hub_instance == null)
                {
                    hub_instance = new Hub(this);
                }

                return hub_instance;
            }
        }

        /// <summary>
        /// Gets the name of the hub hostname where hub is located on the network
        /// for establishing connection.
        /// </summary>
        /// <value>The name of the hub hostname:port.</value>
        public string? HubHostname { get; private set; }
        /// <summary>
        /// Gets the port for the hub to listen on or communicate via network channel.
        /// </summary>
        /// <value>The port.</value>
        public int Port { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SpokeManager"/> class.
        /// </summary>
        public SpokeManager()
        {
            // The parameterless constructor takes both values from APIConfigurationManager; the
            // other constructor takes them from the caller.
            string hubName = APIConfigurationManager.HubHost;
            int hubPort = APIConfigurationManager.Port;

            // This runs inside the constructor, before any caller could subscribe, so
            // MessagePosted is always null here and the message reaches no one.
            OnMessagePosted(new BIDHASPMessageEventArgs(BIDHASPMessageLevel.Verbose, $"Initializing SpokeManager with HubHostname: {hubName}, Port: {hubPort}"));

            HubHostname = hubName;
            Port = hubPort;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SpokeManager"/> class.
        /// </summary>
        /// <param name="hubHostname">The hub hostname:port to set.</param>
        /// <param name="port">The port to set.</param>
        public SpokeManager(string hubHostname, int port)
        {
            OnMessagePosted(new BIDHASPMessageEventArgs(BIDHASPMessageLevel.Verbose, $"Initializing SpokeManager with HubHostname: {hubHostname}, Port: {port}"));
            HubHostname = hubHostname;
            Port = port;
        }
        public virtual void PostMessage(string message, BIDHASPMessageLevel level = BIDHASPMessageLevel.Information, Exception? ex = null)
        {
            OnMessagePosted(new BIDHASPMessageEventArgs(level, message, ex));
        }

        internal virtual void OnMessagePosted(BIDHASPMessageEventArgs e)
        {
            try
            {
                // Handler exceptions are swallowed so a failing subscriber never breaks the caller
                // that posted the message.
                MessagePosted?.Invoke(this, e);
            }
            catch (Exception)
            {
            }
        }
    }
}
