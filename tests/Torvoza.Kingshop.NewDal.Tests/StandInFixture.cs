using System;
using SqlServerStandIn;
using Xunit;

// The SQL Server stand-in records into one shared list, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torvoza.Kingshop.NewDal.Tests
{
    /// <summary>
    /// Base of every test class: registers the stand-in, points DB_PROVIDER at it and starts each
    /// test with no answers and nothing recorded.
    /// </summary>
    public abstract class StandInTest : IDisposable
    {
        protected StandInTest()
        {
            StandInFactory.Register();
            StandInFactory.Reset();
        }

        public void Dispose()
        {
            StandInFactory.Reset();
        }
    }
}
