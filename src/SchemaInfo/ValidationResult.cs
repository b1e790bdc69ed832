using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SqlServer.Migration.Schema.SchemaInfo
{
    /// <summary>
    /// Outcome of one validation step: it succeeds when it found no difference to report.
    /// </summary>
    public class ValidationResult
    {
        public bool IsSuccess => !Messages.Any();

        /// <summary>
        /// One message for each difference found
        /// </summary>
        public IList<string> Messages { get; } = new List<string>();
    }
}
