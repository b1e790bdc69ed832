using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Actions.GenerateSchemaScripts
{
    /// <summary>
    /// Database Migration Script Generator Action interface.
    /// </summary>
    public interface IGenerateSchemaMigrationScriptAction
    {
        /// <summary>
        /// Executes the action of generating database migration script.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        Task<string> ExecuteAsync(CancellationToken cancellationToken);
    }
}
