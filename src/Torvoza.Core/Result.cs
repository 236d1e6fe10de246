using System;

namespace Torvoza.Core
{
    /// <summary>
    /// Outcome of an operation that reports a code and a message instead of throwing (for example
    /// deleting or splitting a retail order).
    /// </summary>
    public class Result
    {
        /// <summary>The outcome code; its meaning is set by each operation.</summary>
        public int Code { get; set; }

        /// <summary>Text for the user, or data such as JSON, depending on the operation.</summary>
        public string Message { get; set; }
    }
}
