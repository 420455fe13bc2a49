// Stand-in for the communication library's entry point: the main driver and the main channel.
using System;
using com.garrarel.snowstorm.communication.driver;

namespace com.garrarel.snowstorm.communication
{
    public static class Communication
    {
        private static CommunicationDriverBase mainDriver;

        /// <summary>
        /// Raised with the driver each time a driver is set as main driver.
        /// </summary>
        public static event Action<CommunicationDriverBase> OnMainDriverSet;

        public static CommunicationDriverBase MainDriver
        {
            get { return mainDriver; }
            set
            {
                mainDriver = value;
                if (value != null && OnMainDriverSet != null)
                    OnMainDriverSet(value);
            }
        }

        public static readonly CommunicationChannel MainChannel = new CommunicationChannel();
    }

    /// <summary>
    /// Stand-in for a channel to the server; the caller sets Connected to go online or offline.
    /// </summary>
    public class CommunicationChannel
    {
        public bool Connected { get; set; }
    }
}
