/*
 * Base subscriber type that adds nothing to SchemaMigrationProgressSubscriberBase.
 */
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;

namespace Microsoft.SqlServer.Migration.Schema.Monitor
{
    public class DefaultSchemaMigrationProgressSubscriber : SchemaMigrationProgressSubscriberBase
    {
    }
}
