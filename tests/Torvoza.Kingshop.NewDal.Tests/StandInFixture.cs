using System;
using System.IO;
using System.Text;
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

        private static readonly string LogFile = Path.Combine(AppContext.BaseDirectory, "Torvoza.log");

        /// <summary>The log file's length in bytes, to read what a test adds after it.</summary>
        protected static long LogLength()
        {
            return File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
        }

        /// <summary>What was written to the log after it had the given length.</summary>
        protected static string LogSince(long before)
        {
            byte[] bytes = File.Exists(LogFile) ? File.ReadAllBytes(LogFile) : new byte[0];
            return Encoding.UTF8.GetString(bytes, (int)before, bytes.Length - (int)before);
        }

        public void Dispose()
        {
            StandInFactory.Reset();
        }
    }
}
