using Xunit;

namespace C3DAutomation.Tests
{
    public class CoreTests : Automation
    {
        [Fact]
        public void PingAndUnknownAction()
        {
            Assert.True((bool)Call("ping")["success"]);
            Assert.False((bool)Call("no_such_action")["success"]);
        }
    }
}
