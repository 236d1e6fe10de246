using System;
using System.Data;

namespace Torvoza.Core
{
    /// <summary>
    /// Wraps the DataSet that a query method has assembled.
    /// </summary>
    public class ResultDataSet
    {
        public DataSet Result { get; set; }
    }
}
