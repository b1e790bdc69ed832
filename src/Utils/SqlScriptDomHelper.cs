/*
 * Turns a ScriptDom statement back into T-SQL text with Sql100ScriptGenerator and its default
 * options. A null statement throws ArgumentNullException.
 */
namespace Microsoft.SqlServer.Migration.Schema.Utils
{
    using System;

    using Microsoft.SqlServer.TransactSql.ScriptDom;

    internal class SqlScriptDomHelper
    {
        public static string GetScript(TSqlStatement fragment)
        {
            if (fragment == null)
            {
                throw new ArgumentNullException("fragment");
            }

            string script;
            SqlScriptGenerator scriptGenerator = new Sql100ScriptGenerator();
            scriptGenerator.GenerateScript(fragment, out script);
            return script;
        }
    }
}
