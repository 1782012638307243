using Xunit;

namespace UipBase.Tests
{
    public class SmokeTest
    {
        [Fact]
        public void ModesLiveInUipBase() =>
            Assert.Equal("UipBase", typeof(torneTec.Visualization.Layouter.MixedMode).Assembly.GetName().Name);
    }
}
