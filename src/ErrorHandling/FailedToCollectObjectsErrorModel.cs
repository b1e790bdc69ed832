/*
 * Wraps an exception from schema object collection as an IErrorModel whose ErrorID is
 * CollectObjectsFailure. It copies the exception's message and keeps the exception itself in
 * RawException. PossibleCauses and Guidance start empty and are filled through their setters, and
 * ErrorSummary is always empty.
 */
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using Microsoft.SqlServer.Migration.Schema.Contracts.ErrorHandling;
using System;

namespace Microsoft.SqlServer.Migration.Schema.ErrorHandling
{
    /// <summary>
    /// Represents a failure during schema objects collection
    /// </summary>
    public class FailedToCollectObjectsErrorModel : IErrorModel
    {
        private string _possibleCauses;
        private string _guidance;

        public ErrorID ErrorID => ErrorID.CollectObjectsFailure;

        public string Message { get; private set; }

        public string ErrorSummary => string.Empty;

        public string PossibleCauses 
        { 
            get
            {
                // Null and empty both read back as String.Empty, so callers never get null from
                // this getter.
                if (!String.IsNullOrEmpty(_possibleCauses))
                {
                    return _possibleCauses;
                }
                return String.Empty;
            }

            set => _possibleCauses = value;
        }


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

        public FailedToCollectObjectsErrorModel(Exception ex)
        {
            // Because ex.Message is read first, a null ex throws NullReferenceException here.
            Message = ex.Message;
            RawException = ex;
        }

        /// <summary>
        /// Scope is set after the chained constructor has copied the message, so both overloads
        /// fill Message and RawException the same way.
        /// </summary>
        public FailedToCollectObjectsErrorModel(Exception ex, ErrorScope scope) : this(ex)
        {
            Scope = scope;
        }
    }
}
