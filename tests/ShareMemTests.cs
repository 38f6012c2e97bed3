using Xunit;

namespace ShareMem.Tests
{
    public class ShareMemTests
    {
        [Fact]
        public void InitWithEmptyNameReturns1()
        {
            ShareMem objShareMem = new ShareMem();
            Assert.Equal(1, objShareMem.Init("", 0));
        }
    }
}
