namespace Microsoft.SqlServer.Migration.Schema.Utils
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// Class to match a sql batch with its properties
    /// </summary>
    public sealed class SqlBatch
    {
        /// <summary>
        /// Offsets and counts index into the whole script, which is shared by every batch from one
        /// parse.
        /// </summary>
        private readonly string script;

        private readonly int startOffset;

        private readonly int charCount;

        private readonly int startLine;

        private readonly int lineCount;

        private readonly int executionCount;

        /// <summary>
        /// These are offsets of single-character line endings inside this batch, in ascending
        /// order, as gathered by ScanBatch.
        /// </summary>
        private readonly IList<int> eolOffsets;

        // Stores the batch text
        private string batchContent;

        // Stores the batch text with single-character line endings replaced by new line chars
        private string normalizedContent;

        internal SqlBatch(
            string script,
            int startOffset,
            int charCount,
            int startLine,
            int lineCount,
            int executionCount,
            IList<int> eolOffsets)
        {
            this.script = script;
            this.batchContent = null;
            this.startOffset = startOffset;
            this.charCount = charCount;
            this.startLine = startLine;
            this.lineCount = lineCount;
            this.executionCount = executionCount;
            this.eolOffsets = eolOffsets;
        }

        /// <summary>
        /// Execution Count for the batch
        /// </summary>
        public int ExecutionCount
        {
            get
            {
                return this.executionCount;
            }
        }

        /// <summary>
        /// The line the batch starts at (0-based)
        /// </summary>
        public int StartLine
        {
            get
            {
                return this.startLine;
            }
        }

        /// <summary>
        /// Number of lines in the batch
        /// </summary>
        public int LineCount
        {
            get
            {
                return this.lineCount;
            }
        }

        /// <summary>
        /// The offset the batch starts at
        /// </summary>
        public int StartOffset
        {
            get
            {
                return this.startOffset;
            }
        }

        /// <summary>
        /// Character count of the batch
        /// </summary>
        public int CharCount
        {
            get
            {
                return this.charCount;
            }
        }

        /// <summary>
        /// Unmodified text of the batch
        /// </summary>
        public string Content
        {
            get
            {
                if (this.batchContent == null)
                {
                    this.batchContent = this.script.Substring(this.startOffset, this.charCount);
                }

                return this.batchContent;
            }
        }

        /// <summary>
        /// Text of the batch where single-character line endings
        /// are replaced with the environment's new line.
        /// </summary>
        public string NormalizedContent
        {
            get
            {
                if (this.normalizedContent == null)
                {
                    string result;

                    // Rebuild string to normalize line endings
                    if (this.eolOffsets.Count > 0)
                    {
                        var builder = new StringBuilder(this.charCount + this.eolOffsets.Count);
                        var currentOffset = this.startOffset;

                        foreach (var eolOffset in this.eolOffsets)
                        {
                            builder.Append(this.script, currentOffset, eolOffset - currentOffset);
                            builder.AppendLine();
                            currentOffset = eolOffset + 1;
                        }

                        // Copies whatever text follows the last replaced line ending.
                        if (currentOffset - this.startOffset < charCount)
                        {
                            builder.Append(this.script, currentOffset, charCount - (currentOffset - this.startOffset));
                        }

                        result = builder.ToString();
                    }
                    else
                    {
                        result = this.Content;
                    }

                    this.normalizedContent = result;
                }

                return this.normalizedContent;
            }
        }
    }
}
