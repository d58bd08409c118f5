/*
 * Tests for RstCsLibraryClass.Start, with and without a ReplyDataEvent handler.
 */
using RstCsLibrary;
using Xunit;

namespace Tests
{
    public class RstCsLibraryClassTests
    {
        [Fact]
        public void StartHandsTextAndDataBackThroughTheEvent()
        {
            RstCsLibraryClass library = new RstCsLibraryClass();
            string reply = null;
            byte[] data = null;
            library.ReplyDataEvent += (Reply, Data) => { reply = Reply; data = Data; };
            // The assertions run right after Start, so the handler must have been called before
            // Start returns.
            library.Start("hello", new byte[] { 1, 2, 3 });
            Assert.Equal("hello", reply);
            Assert.Equal(new byte[] { 1, 2, 3 }, data);
        }

        [Fact]
        public void StartWithNoHandlerReturns()
        {
            // The test passes as long as Start throws nothing when no handler is attached.
            new RstCsLibraryClass().Start("hello", new byte[0]);
        }
    }
}
