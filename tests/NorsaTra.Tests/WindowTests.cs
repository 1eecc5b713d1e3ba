using Xunit;
namespace NorsaTra.Tests
{
    public class WindowTests
    {
        [Fact]
        public void Placeholder() { Assert.Equal("1.8.59.0", typeof(LauncherForm).Assembly.GetName().Version.ToString()); }
    }
}
