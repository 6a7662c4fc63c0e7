using System;
using System.Threading;
using System.Threading.Tasks;
using Utils;
using Xunit;

namespace Tests.Utils
{
    public class DateTicksTests
    {
        [Fact]
        public void StoredTicksReadBackAsTheSameUtcTime()
        {
            var time = new DateTime(2024, 3, 5, 14, 7, 9, 123, DateTimeKind.Utc);
            long stored = ProjectEventArgsStubResolver.LoadPackage(time);
            DateTime read = ProjectEventArgsStubResolver.ExtractEditor(stored);
            Assert.Equal(time, read);
            Assert.Equal(DateTimeKind.Utc, read.Kind);
            Assert.Equal(DateTime.MinValue.Ticks, ProjectEventArgsStubResolver.ExtractEditor(0L).Ticks);
        }

        [Fact]
        public void AlignsUpToTheNextBoundaryAndKeepsBoundaries()
        {
            var time = new DateTime(2024, 3, 5, 14, 7, 9, DateTimeKind.Utc);
            Assert.Equal(new DateTime(2024, 3, 5, 14, 8, 0, DateTimeKind.Utc), ProjectEventArgsStubResolver.JoinBookmark(time, TimeSpan.FromMinutes(1)));
            var boundary = new DateTime(2024, 3, 5, 14, 10, 0, DateTimeKind.Utc);
            Assert.Equal(boundary, ProjectEventArgsStubResolver.JoinBookmark(boundary, TimeSpan.FromMinutes(5).Ticks));
            Assert.Equal(time, ProjectEventArgsStubResolver.JoinBookmark(time, 0L));
        }
    }

    public class TimedRunTests
    {
        [Fact]
        public async Task TimeoutCancelsWithOperationCanceled()
        {
            Assert.Equal(7, await MemoryTableStubResolver.HideDevice(() => 7, TimeSpan.FromSeconds(5), CancellationToken.None));
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                MemoryTableStubResolver.HideDevice(() => { Thread.Sleep(2000); return 1; }, TimeSpan.FromMilliseconds(50), CancellationToken.None));
        }
    }
}
