/*
 * Holds the outcome of running one script command: its text, its number out of the total count,
 * whether it succeeded, and its exception and message.
 */
using System;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Models
{
    public interface IScriptDeploymentResult
    {
        string CommandText { get; }
        int CommandNumber { get; }
        int TotalCommandCount { get; }
        bool ExecutionSucceeded { get; }
        Exception Exception { get; }
        string ResultMessage { get; }
    }

}
