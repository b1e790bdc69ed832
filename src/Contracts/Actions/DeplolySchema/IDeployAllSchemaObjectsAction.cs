/*
 * Declares an internal asynchronous deployment step that takes a cancellation token and returns
 * the schema migration model.
 */
namespace Microsoft.SqlServer.Migration.Schema.Contracts.Actions.DeplolySchema
{
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.SqlServer.Migration.Schema.Contracts.Models;

    internal interface IDeployAllSchemaObjectsAction
    {
        Task<ISchemaMigrationModel> ExecuteAsync(CancellationToken cancellationToken);
    }
}
