/*
 * Records the outcome of running one command of a deployed script, with its position as
 * CommandNumber out of TotalCommandCount and any exception raised.
 */
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using System;

namespace Microsoft.SqlServer.Migration.Schema.Models
{
    public class ScriptDeploymentResult : IScriptDeploymentResult
    {
        public string CommandText { get; set; }
        public int CommandNumber { get; set; }
        public int TotalCommandCount { get; set; }
        public bool ExecutionSucceeded { get; set; }
        public Exception Exception { get; set; }
        public string ResultMessage { get; set; }
    }
}
