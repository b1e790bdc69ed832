/*
 * Wraps an exception from a T-SQL command as an IErrorModel with ErrorID TransientExceptionRetry.
 * Unlike the other error models, it has a single constructor that requires a scope, and it fills
 * its summary and causes from the exception message.
 */
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Migration.Schema.Contracts.ErrorHandling;
using System;

namespace Microsoft.SqlServer.Migration.Schema.ErrorHandling
{
    /// <summary>
    /// Represents an error encountered while executing a tsql command
    /// </summary>
    public class TransientErrorModel : IErrorModel
    {
        private string _guidance;

        public ErrorID ErrorID => ErrorID.TransientExceptionRetry;

        public string Message { get; private set; }

        /// <summary>
        /// ErrorSummary mirrors Message, so it holds the exception text rather than an empty
        /// string.
        /// </summary>
        public string ErrorSummary => Message;

        public string PossibleCauses { get;  set; }

        public string Guidance 
        { 
            get
            {
                if (!String.IsNullOrEmpty(_guidance))
                {
                    return _guidance;
                }
                return String.Empty;
            }

            set => _guidance = value;
        }
        public ErrorScope Scope { get; set; }
        public Exception RawException { get; set; }

        public TransientErrorModel(Exception ex, ErrorScope scope)
        {
            Scope = scope;
            Message = ex.Message;
            // PossibleCauses starts as the same exception text, but as a plain auto-property it
            // can be overwritten or set to null later.
            PossibleCauses = ex.Message;
            RawException = ex;
        }
    }
}
