/*
 * Builds the comment text for generated T-SQL migration scripts: a script-wide header, per-object
 * headers, error notes, and section headers for role membership, default schemas, permissions,
 * ownership and view indexes. Every method fills a resource format string using the current
 * culture, and most stamp the local time read from DateTime.Now at the moment of the call. Except
 * for the object header, each result passes through AsComment. The class keeps no state, so its
 * methods can be called in any order.
 */
using Microsoft.SqlServer.Migration.Schema.Contracts.Actions.GenerateSchemaScripts;
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using System;

namespace Microsoft.SqlServer.Migration.Schema.Actions.GenerateSchemaScripts
{
    public class SchemaMigrationScriptFormatter : ISchemaMigrationScriptFormatter
    {
        /// <summary>
        /// Generates the header comment for a script. The header comment contains the time
        /// the script was generated and, if any, the number of objects that failed to script.
        /// </summary>
        /// <returns>Script header comment string.</returns>
        public string FormatScriptHeader(int numObjectsWithErrors)
        {
            // AppendLine ends each header line with a line break, so the result always ends in
            // one, and with no errors it holds a single line.
            System.Text.StringBuilder headerComment = new System.Text.StringBuilder();

            // The name comes from the assembly that contains this formatter, and the time uses
            // current-culture formatting, so output differs between machines with other regional
            // settings.
            headerComment.AppendLine(AsComment(string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Resources.ScriptHeaderFormat,
                typeof(SchemaMigrationScriptFormatter).Assembly.GetName().Name,
                DateTime.Now.ToString(System.Globalization.CultureInfo.CurrentCulture))));

            // Zero or negative counts add nothing; a count of 3 adds a second comment line
            // carrying "3".
            if (numObjectsWithErrors > 0)
                headerComment.AppendLine(AsComment(string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    Resources.ScriptHeaderErrorsCountFormat,
                    numObjectsWithErrors.ToString(System.Globalization.CultureInfo.CurrentCulture))));

            return headerComment.ToString();
        }

        public string FormatObjectHeader(ISchemaMigrationObjectInfo schemaObject)
        {
            // A null or empty schema gives "[Orders]", while schema "dbo" gives "[dbo].[Orders]";
            // the parts are bracketed as given, with no escaping of "]" inside them.
            string objectNameString = string.IsNullOrEmpty(schemaObject.SchemaName) ?
                string.Format(System.Globalization.CultureInfo.InvariantCulture, "[{0}]", schemaObject.ObjectName) :
                string.Format(System.Globalization.CultureInfo.InvariantCulture, "[{0}].[{1}]", schemaObject.SchemaName, schemaObject.ObjectName);

            // Replace any sequences that may be interpreted as the start or end of a T-SQL comment
            if (objectNameString.Contains("/*") || objectNameString.Contains("*/"))
            {
                objectNameString = objectNameString.Replace("/*", "/ *");
                objectNameString = objectNameString.Replace("*/", "* /");
            }

            // This result is not passed through AsComment, unlike the other headers; only the
            // object name has been escaped, not the object type.
            return string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Resources.ObjectHeaderFormat,
                schemaObject.ObjectType,
                objectNameString,
                DateTime.Now.ToString(System.Globalization.CultureInfo.CurrentCulture));
        }

        public string FormatScriptingError(Exception scriptingError)
        {
            // Only the exception's short type name and its own Message are written; inner
            // exceptions and the stack trace are left out.
            return AsComment(string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Resources.ScriptingErrorCommentFormat,
                scriptingError.GetType().Name,
                scriptingError.Message));
        }

        /// <summary>
        /// The role name goes into the text as given, with no bracketing, unlike object names.
        /// </summary>
        public string FormatAddMembersToUserDefinedRoleHeader(string roleName)
        {
            return AsComment(string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Resources.AddMembersToUserDefinedRoleScriptHeaderFormat,
                roleName,
                DateTime.Now.ToString(System.Globalization.CultureInfo.CurrentCulture)));
        }

        public string FormatAddMemberToFixedDatabaseRolesHeader(string principalName)
        {
            // The principal name is inserted as given, and AsComment then breaks up any comment
            // delimiters inside it.
            return AsComment(string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Resources.AddPrincipalToFixedRolesScriptHeaderFormat,
                principalName,
                DateTime.Now.ToString(System.Globalization.CultureInfo.CurrentCulture)));
        }

        public string FormatSetUsersDefaultSchemasHeader()
        {
            // Only the current time is supplied to this format.
            return AsComment(string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Resources.SetUsersDefaultSchemasHeaderScriptFormat,
                DateTime.Now.ToString(System.Globalization.CultureInfo.CurrentCulture)));
        }

        public string FormatDatabaseLevelPermissionsHeader()
        {
            return AsComment(string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Resources.ScriptDatabaseLevelPermissionsHeaderFormat,
                DateTime.Now.ToString(System.Globalization.CultureInfo.CurrentCulture)));
        }

        public string FormatDatabaseLevelPermissionsForPrincipalHeader(string principalName)
        {
            return AsComment(string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Resources.ScriptDatabaseLevelPermissionsForPrincipalHeaderFormat,
                principalName,
                DateTime.Now.ToString(System.Globalization.CultureInfo.CurrentCulture)));
        }

        public string FormatRestoreObjectOwnershipHeader()
        {
            return AsComment(string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Resources.ScriptObjectOwnershipHeaderFormat,
                DateTime.Now.ToString(System.Globalization.CultureInfo.CurrentCulture)));
        }

        public string FormatViewIndexesHeader()
        {
            return AsComment(string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Resources.ScriptViewIndexesHeaderFormat,
                DateTime.Now.ToString(System.Globalization.CultureInfo.CurrentCulture)));
        }

        /// <summary>
        /// Makes a header or message a T-SQL block comment, so the script stays runnable.
        /// </summary>
        private static string AsComment(string text)
        {
            return "/* " + text.Replace("/*", "/ *").Replace("*/", "* /") + " */";
        }
    }
}
