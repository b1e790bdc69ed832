/*
 * Declares the text-formatting operations used to build a generated migration script. These cover
 * the script header with a count of objects that failed scripting, per-object headers, scripting
 * error text, and section headers for role membership, default schemas, database permissions,
 * ownership restoration and view indexes.
 */
using System;

using Microsoft.SqlServer.Migration.Schema.Contracts.Engine;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Actions.GenerateSchemaScripts
{
    public interface ISchemaMigrationScriptFormatter
    {
        string FormatScriptHeader(int numObjectsWithErrors);
        string FormatObjectHeader(ISchemaMigrationObjectInfo schemaObject);
        string FormatScriptingError(Exception scriptingError);
        string FormatAddMembersToUserDefinedRoleHeader(string roleName);
        string FormatAddMemberToFixedDatabaseRolesHeader(string principalName);
        string FormatSetUsersDefaultSchemasHeader();
        string FormatDatabaseLevelPermissionsHeader();
        string FormatDatabaseLevelPermissionsForPrincipalHeader(string principalName);
        string FormatRestoreObjectOwnershipHeader();
        string FormatViewIndexesHeader();
    }
}
