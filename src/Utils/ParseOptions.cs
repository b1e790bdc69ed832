/*
 * Carries the batch separator keyword for the parser, checked at construction with
 * Scanner.ValidateBatchSeparator. Default is one shared instance using 'GO'.
 */
namespace Microsoft.SqlServer.Migration.Schema.Utils
{
    using System;

    public class ParseOptions
    {
        private const string DefaultBatchSeparator = "GO";

        private readonly string batchSeparator;

        private static ParseOptions DefaultParseOptions = new ParseOptions(DefaultBatchSeparator);

        public ParseOptions(string batchSeparator)
        {
            if (batchSeparator == null)
            {
                throw new ArgumentNullException("batchSeparator");
            }

            // Rejects an empty separator, one that starts with a digit, and one that contains tab,
            // space, a line break, a quote, '$', '-', '/' or '['.
            if (!Scanner.ValidateBatchSeparator(batchSeparator))
            {
                throw new ArgumentException("batchSeparator");
            }

            this.batchSeparator = batchSeparator;
        }

        public string BatchSeparator
        {
            get
            {
                return batchSeparator;
            }
        }

        /// <summary>
        /// Default parse option
        /// </summary>
        public static ParseOptions Default
        {
            get
            {
                return DefaultParseOptions;
            }
        }
    }
}
