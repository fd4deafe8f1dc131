namespace Alvovio.GIR.MessageObjectProcessor
{
    using Alvovio.GIR.GIRObjects;
    using System.Windows.Forms;

    /// <summary>
    /// Asks the user whether the Visual C++ 2005 SP1 x64 runtime may be installed.
    /// </summary>
    public delegate DialogResult RunTime2005SP1Delegate();

    /// <summary>
    /// Starts and stops the shim service that hosts the Exchange database engine.
    /// </summary>
    public sealed class ExchangeEngine
    {
        private static ExchangeEngine instance = new ExchangeEngine();

        //********************************************************************
        //The one connector to the shim service.
        private RemoteConnector remoteConnector = new RemoteConnector();

        //********************************************************************
        //Set by the caller to ask the user before the runtime is installed.
        private RunTime2005SP1Delegate runTime2005SP1 = null;

        private ExchangeEngine()
        {
        }

        /// <summary>
        /// the one ExchangeEngine
        /// </summary>
        public static ExchangeEngine Instance
        {
            get
            {
                return ExchangeEngine.instance;
            }
        }

        /// <summary>
        /// asks the user whether the Visual C++ 2005 SP1 x64 runtime may be installed
        /// </summary>
        public RunTime2005SP1Delegate RunTime2005SP1
        {
            get
            {
                return this.runTime2005SP1;
            }
            set
            {
                this.runTime2005SP1 = value;
            }
        }

        /// <summary>
        /// start the 64-bit shim service
        /// </summary>
        public ErrorList StartEngine()
        {
            return this.remoteConnector.StartEngine();
        }

        /// <summary>
        /// start the 32-bit shim service
        /// </summary>
        public ErrorList Start32bitEngine()
        {
            return this.remoteConnector.Start32bitEngine();
        }

        /// <summary>
        /// stop the shim services
        /// </summary>
        public void StopEngine()
        {
            this.remoteConnector.StopEngine();
        }
    }
}
