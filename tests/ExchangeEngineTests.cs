namespace Alvovio.GIR.MessageObjectProcessor.Tests
{
    using Alvovio.GIR.GIRObjects;
    using System;
    using Xunit;

    public sealed class ExchangeEngineTests
    {
        [Fact]
        public void StartingWithoutTheShimServiceReportsItsPath()
        {
            ExchangeEngine engine = ExchangeEngine.Instance;

            Assert.Equal(ErrorList.ERROR_SHIMSERVICE_PATH_NOT_FOUND, engine.StartEngine());
            Assert.Equal(ErrorList.ERROR_SHIMSERVICE_32BIT_PATH_NOT_FOUND, engine.Start32bitEngine());

            engine.StopEngine();
            Assert.Equal(ErrorList.ERROR_SHIMSERVICE_PATH_NOT_FOUND, engine.StartEngine());
        }

        [Fact]
        public void Is64BitProcessIsFalseInA64BitProcess()
        {
            Assert.True(Environment.Is64BitProcess);
            Assert.False(RemoteConnector.Is64BitProcess());
        }
    }
}
