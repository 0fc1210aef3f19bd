using System;
using System.Collections.Generic;

namespace Welsalor.DbManager
{
    /// <summary>
    /// Details of a failed execution, including the SQL text and parameters last run.
    /// </summary>
    public class ExecutionError
    {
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
        /// Gets or sets LastSql
        /// </summary>
        public string LastSql { get; set; }

        /// <summary>
        /// Gets or sets LastParams
        /// </summary>
        public List<DbParam> LastParams { get; set; }
    }
}
