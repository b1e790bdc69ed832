using System;
using System.Globalization;

namespace Microsoft.SqlServer.Migration.Schema.ErrorHandling
{
    /// <summary>
    /// Exception that is thrown when a malformed user name is encountered.
    /// </summary>
    [Serializable]
    public class MalformedAccountNameException: Exception
    {
        /// <summary>
        /// The domain name is placed into the resource message. This constructor sets no inner
        /// exception.
        /// </summary>
        public MalformedAccountNameException(string domainName): base(string.Format(CultureInfo.CurrentCulture, Resources.MalformedAccountNameErrorMessage,domainName)) { }
    }
}
