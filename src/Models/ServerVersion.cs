using System;

namespace Microsoft.SqlServer.Migration.Schema.Models
{
    /// <summary>
    /// A server version read from a version string such as 15.0.2000.5
    /// </summary>
    public class ServerVersion
    {
        public ServerVersion(string version)
        {
            if (string.IsNullOrEmpty(version))
            {
                throw new ArgumentNullException(nameof(version));
            }

            Version = Version.Parse(version);
        }

        public Version Version { get; private set; }
    }
}
