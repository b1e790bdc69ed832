/*
 * Wraps an exception raised while validating the migrated schema as an error model. The message
 * comes from the exception, the error ID is fixed, and the summary is always empty. Possible
 * causes and guidance are set by the caller, and they read back as empty strings while they are
 * unset or null.
 */
using System;
using Microsoft.SqlServer.Migration.Schema.Contracts.ErrorHandling;

namespace Microsoft.SqlServer.Migration.Schema.ErrorHandling
{
    /// <summary>
    /// Represents a failure while validating the migrated schema on the target.
    /// </summary>
    public class FailedToValidateSchemaErrorModel : IErrorModel
    {
        private string _possibleCauses;
        private string _guidance;

        public ErrorID ErrorID => ErrorID.ValidatingSchemaFailure;

        public string Message { get; private set; }

        public string ErrorSummary => string.Empty;

        public string PossibleCauses
        {
            get
            {
                // Null and empty both read as String.Empty, so callers never get null from this
                // property or from Guidance.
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

        public FailedToValidateSchemaErrorModel(Exception ex)
        {
            // A null exception throws NullReferenceException here.
            Message = ex.Message;
            RawException = ex;
        }

        /// <summary>
        /// Scope is set after the one-argument constructor has filled Message and RawException.
        /// </summary>
        public FailedToValidateSchemaErrorModel(Exception ex, ErrorScope scope) : this(ex)
        {
            Scope = scope;
        }
    }
}
