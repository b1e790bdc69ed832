/*
 * Represents a failed connection to SQL Server as an IErrorModel with ErrorID SqlConnectivity,
 * built from an exception whose message becomes Message.
 */
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using System;
using Microsoft.SqlServer.Migration.Schema.Contracts.ErrorHandling;

namespace Microsoft.SqlServer.Migration.Schema.ErrorHandling
{
    /// <summary>
    /// Represents a failure connecting to a sql server database.
    /// </summary>
    public class SqlConnectivityErrorModel : IErrorModel
    {
        private string _possibleCauses;
        private string _guidance;

        public ErrorID ErrorID => ErrorID.SqlConnectivity;

        /// <summary>
        /// Only the constructor sets Message, reading it from the exception's Message at that time.
        /// </summary>
        public string Message { get;  private set; }

        public string ErrorSummary => string.Empty;

        public string PossibleCauses {
            get
            {
                // Empty and null stored values both fall through to String.Empty.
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

        /// <summary>
        /// A null ex throws NullReferenceException on the first line, before RawException is set.
        /// </summary>
        public SqlConnectivityErrorModel(Exception ex)
        {
            Message = ex.Message;
            RawException = ex;
        }

        /// <summary>
        /// Use this overload when the scope is known; it runs the single-argument constructor
        /// first.
        /// </summary>
        public SqlConnectivityErrorModel(Exception ex, ErrorScope scope) : this(ex)
        {
            Scope = scope;
        }
    }
}
