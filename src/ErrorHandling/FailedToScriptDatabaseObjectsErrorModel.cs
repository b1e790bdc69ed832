/*
 * Carries a failure met while scripting database objects as an IErrorModel with ErrorID
 * ScriptingObjectsFailure. The message is copied from the exception at construction and cannot be
 * changed afterwards, while PossibleCauses, Guidance, Scope and RawException stay settable.
 */
using System;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using Microsoft.SqlServer.Migration.Schema.Contracts.ErrorHandling;

namespace Microsoft.SqlServer.Migration.Schema.ErrorHandling
{
    /// <summary>
    /// Represents a failure when scripting Database Objects
    /// </summary>
    public class FailedToScriptDatabaseObjectsErrorModel : IErrorModel
    {
        private string _possibleCauses;
        private string _guidance;
        /// <summary>
        /// Fixed identifier that tells this failure apart from the other error models.
        /// </summary>
        public ErrorID ErrorID => ErrorID.ScriptingObjectsFailure;

        public string Message { get; private set; }

        public string ErrorSummary => string.Empty;

        public string PossibleCauses
        {
            get
            {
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
                // The null-or-empty check makes the getter return String.Empty rather than null.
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

        public FailedToScriptDatabaseObjectsErrorModel(Exception ex)
        {
            // Message is a snapshot of ex.Message, so later setting RawException to another
            // exception does not change it.
            Message = ex.Message;
            RawException = ex;
        }

        public FailedToScriptDatabaseObjectsErrorModel(Exception ex, ErrorScope scope) : this(ex)
        {
            Scope = scope;
        }
    }
}
