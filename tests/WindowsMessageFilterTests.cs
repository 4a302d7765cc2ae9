/*
 * Checks the answers WindowsMessageFilter gives COM through IOleMessageFilter.
 */
using System;
using TorreVan.Utils;
using Xunit;

namespace TorreVan.Tests
{
    public class WindowsMessageFilterTests
    {
        private readonly IOleMessageFilter filter = new WindowsMessageFilter();

        [Theory]
        [InlineData(2, 99)]
        [InlineData(1, -1)]
        public void RejectedCallIsRetriedAtOnceOnlyWhenTheServerAsksToRetryLater(int rejectType, int expected)
        {
            // Reject type 2 (retry later) gives 99, an immediate retry; any other gives -1, which
            // cancels the call.
            Assert.Equal(expected, filter.RetryRejectedCall(IntPtr.Zero, 0, rejectType));
        }

        [Fact]
        public void IncomingCallsAreHandledAndPendingMessagesProcessedByDefault()
        {
            Assert.Equal(0, filter.HandleInComingCall(0, IntPtr.Zero, 0, IntPtr.Zero));
            Assert.Equal(2, filter.MessagePending(IntPtr.Zero, 0, 0));
        }
    }
}
