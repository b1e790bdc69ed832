using System;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Models
{
    /// <summary>
    /// Defines a model to establish a Object migration eligibility for a Schema migration
    /// </summary>
    public class ObjectMigrationEligibility
    {
        public bool IsEligibleForMigration { get; private set; }
        public string Explanation { get; private set; }

        /// <summary>
        /// Immutable after construction; the explanation gives the reason for either outcome.
        /// </summary>
        public ObjectMigrationEligibility(bool isEligibleForMigration, string explanation)
        {
            IsEligibleForMigration = isEligibleForMigration;
            Explanation = explanation;
        }
    }
}
