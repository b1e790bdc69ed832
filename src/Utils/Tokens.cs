/*
 * Token and lexer-state codes for the batch script lexer, numbered from 128 through 142.
 */
namespace Microsoft.SqlServer.Migration.Schema.Utils
{
    internal enum Tokens
    {
        EOF = 128,		// eof
        TOKEN_INTEGER = 129,
        TOKEN_STRING = 130,
        TOKEN_ID = 131,
        TOKEN_EVERYTHING_ELSE = 132,

        LEX_WHITE = 133,
        LEX_NEWLINE = 134,
        LEX_END_OF_LINE_COMMENT = 135,
        LEX_MULTILINE_COMMENT = 136,
        LEX_BATCH_SEPERATOR = 137,
        accumulators = 138,
        LEX_ACCUMULATE_ID = 139,	// Must be after LEX_WHITE, LEX_NEWLINE, LEX_END_OF_LINE_COMMENT, LEX_MULTILINE_COMMENT
        LEX_ACCUMULATE_STRING = 140,
        LEX_ACCUMULATE_BINARY = 141,


        /// <summary>
        /// LAST_TOKEN is one past the highest real code, 141, so it marks the upper bound of the
        /// range.
        /// </summary>
        LAST_TOKEN = 142


    }
}
