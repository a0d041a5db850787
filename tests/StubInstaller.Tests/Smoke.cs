using Xunit;
[assembly: CollectionBehavior(DisableTestParallelization = true)]
namespace StubInstaller.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Runs() { Assert.Equal(1, StubInstaller.Program.Main(new string[0])); }
    }
}
