/*
 * Tests the static DataAccessPool. GetDataAccess hands out up to three instances and reuses a
 * disposed one. QueueDataAccess blocks callers while the DsQueue count is at three. Blocking calls
 * run on tasks with timeouts, so a stuck pool fails the test instead of hanging it.
 */
using System.Threading.Tasks;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// DAPoolQty is 3 in the tests' App.config.
    /// </summary>
    public class PoolTests
    {
        [Fact]
        public void PoolGrowsToItsSizeThenHandsOutADisposedInstanceAgain()
        {
            var first = DataAccessPool.GetDataAccess();
            DataAccessPool.GetDataAccess();
            DataAccessPool.GetDataAccess();
            // A DataAccess created directly takes no pool place.
            using (new DataAccess()) { }
            first.Dispose();
            Assert.False(first.LogicOpen);

            var fourth = Task.Run(() => DataAccessPool.GetDataAccess());
            Assert.True(fourth.Wait(5000), "the pool did not hand out its free instance");
            Assert.Same(first, fourth.Result);
            Assert.True(first.LogicOpen);
            Assert.Equal("1", first.GetStringValue("select 1"));
        }

        [Fact]
        public void QueueWaitsWhileFullUntilAPlaceIsGivenBack()
        {
            for (int i = 0; i < 3; i++)
                Assert.Equal("1", DataAccessPool.QueueDataAccess().GetStringValue("select 1"));
            Assert.Equal(3, DataAccessPool.DsQueue);

            var waiting = Task.Run(() => DataAccessPool.QueueDataAccess());
            Assert.False(waiting.Wait(500));
            DataAccessPool.DeQueue();
            Assert.True(waiting.Wait(5000));
            Assert.NotNull(waiting.Result);
            for (int i = 0; i < 3; i++) DataAccessPool.DeQueue();
            Assert.Equal(0, DataAccessPool.DsQueue);

            // Setting the counter to 200000 and decrementing it from parallel threads checks that
            // no decrement is lost.
            DataAccessPool.DsQueue = 200000;
            Parallel.For(0, 200000, i => DataAccessPool.DeQueue());
            Assert.Equal(0, DataAccessPool.DsQueue);
        }
    }
}
