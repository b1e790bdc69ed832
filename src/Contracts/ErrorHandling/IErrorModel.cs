using System;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.ErrorHandling
{
    /// <summary>
    /// This interface defines the contract for the class which could be used
    /// to represent the error
    /// </summary>
    public interface IErrorModel
    {
        /// <summary>
        /// Unique identifier for each error
        /// </summary>
        ErrorID ErrorID { get; }

        /// <summary>
        /// error message
        /// </summary>
        string Message { get; }

        /// <summary>
        /// summary description of the error
        /// </summary>
        string ErrorSummary { get; }

        /// <summary>
        /// possible cause description string of the error
        /// </summary>
        string PossibleCauses { get; set; }

        /// <summary>
        /// guide description string of the error
        /// </summary>
        string Guidance { get; set; }

        /// <summary>
        /// scope level of the error
        /// </summary>
        ErrorScope Scope { get; set; }

        /// <summary>
        /// raw exception associated with the error
        /// </summary>
        System.Exception RawException { get; set; }
    }

}
