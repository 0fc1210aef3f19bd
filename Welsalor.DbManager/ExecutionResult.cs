using System;

namespace Welsalor.DbManager
{
    /// <summary>
    /// Outcome of an execution; Data holds any returned value and RowsAffected the changed row
    /// count.
    /// </summary>
    public class ExecutionResult
    {
        /// <summary>
        /// Gets or sets Success
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Gets or sets Exception
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// Gets or sets ShortMessage
        /// </summary>
        public string ShortMessage { get; set; }

        /// <summary>
        /// Gets or sets LongMessage
        /// </summary>
        public string LongMessage { get; set; }

        /// <summary>
        /// Gets or sets Data
        /// </summary>
        public object Data { get; set; }

        /// <summary>
        /// Gets or sets RowsAffected
        /// </summary>
        public int RowsAffected { get; set; }
    }
}
