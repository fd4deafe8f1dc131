/*
 * Checks how the engine starts when the shim service executable is absent, when it is present but
 * exits at once, and that the WOW64 check is false in a 64-bit process.
 */
namespace Alvovio.GIR.MessageObjectProcessor.Tests
{
    using Alvovio.GIR.GIRObjects;
    using System;
    using System.IO;
    using System.Threading;
    using Xunit;

    public sealed class ExchangeEngineTests
    {
        [Fact]
        public void StartingWithoutTheShimServiceReportsItsPath()
        {
            ExchangeEngine engine = ExchangeEngine.Instance;

            Assert.Equal(ErrorList.ERROR_SHIMSERVICE_PATH_NOT_FOUND, engine.StartEngine());
            Assert.Equal(ErrorList.ERROR_SHIMSERVICE_32BIT_PATH_NOT_FOUND, engine.Start32bitEngine());

            // Stopping and then starting again gives the same missing-path result.
            engine.StopEngine();
            Assert.Equal(ErrorList.ERROR_SHIMSERVICE_PATH_NOT_FOUND, engine.StartEngine());
        }

        [Fact]
        public void AServiceThatExitsBeforeItIsReadyFailsTheStart()
        {
            // An assembly without an entry point starts under Mono and exits at once.
            string service = Path.Combine(Path.GetDirectoryName(typeof(RemoteConnector).Assembly.Location), RemoteConnector.WinShimServiceExePath);
            // A file under the service's name passes the path check. It is deleted in finally so
            // the other tests still find no service.
            File.Copy(typeof(ExchangeEngineTests).Assembly.Location, service);

            try
            {
                RemoteConnector connector = new RemoteConnector();
                ErrorList result = ErrorList.ERROR_SUCCESS;
                // Running the start on a background thread lets Join bound a hang to 30 seconds
                // without keeping the process alive.
                Thread start = new Thread(delegate() { result = connector.StartEngine(); });
                start.IsBackground = true;
                start.Start();

                Assert.True(start.Join(30000));
                Assert.Equal(ErrorList.ERROR_SHIMSERVICE_START_FAILED, result);
            }
            finally
            {
                File.Delete(service);
            }
        }

        [Fact]
        public void IsWow64IsFalseInA64BitProcess()
        {
            Assert.True(Environment.Is64BitProcess);
            Assert.False(RemoteConnector.IsWow64());
        }
    }
}
