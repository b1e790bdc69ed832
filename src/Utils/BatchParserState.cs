/*
 * Internal states of the script batch parser, such as batch count received, separator received,
 * end of file received and batch complete.
 */
namespace Microsoft.SqlServer.Migration.Schema.Utils
{
    internal enum BatchParserState
    {
        None,
        BatchCountReceived,
        BatchSeparatorTokenReceived,
        EofReceived,
        ValidStartDetected,
        BatchComplete,
        EofNotReceived
    }
}
