/*
 * Splits a script into batches line by line. The Scanner supplies tokens, whitespace and comments
 * are skipped, and a line whose first significant token is the separator ends the current batch,
 * provided that separator is followed only by an optional integer count. ScanBatch is called
 * repeatedly and keeps its progress in the fields, so each call resumes where the previous
 * separator line ended. Batch boundaries are recorded as character and line offsets and handed to
 * SqlBatch, together with the positions of single-character line breaks for later normalization.
 */
namespace Microsoft.SqlServer.Migration.Schema.Utils
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;

    /// <summary>
    /// Class used to detect the batches of a given script 
    /// </summary>
    internal class BatchParserStateMachine
    {
        /// <summary>
        /// ValidStartDetected, BatchComplete and EofNotReceived are handled alike: each means the
        /// next significant token is the first on its line.
        /// </summary>
        private BatchParserState state;

        private readonly Scanner scanner;

        private readonly string script;

        /// <summary>
        /// Character offset and 0-based line of the first character of the batch being scanned.
        /// </summary>
        private int batchStartOffset;

        private int batchStartLineNumber;

        /// <summary>
        /// Where the batch text ends if the current line turns out to hold the separator. It is
        /// moved to just after each line break seen at a line start or in None state.
        /// </summary>
        private int batchSeparatorStartOffset;

        private int batchSeparatorStartLineNumber;

        public BatchParserStateMachine(string script, ParseOptions parseOptions)
        {
            Debug.Assert(script != null);
            Debug.Assert(parseOptions != null);

            this.script = script;
            this.scanner = new Scanner(script, parseOptions.BatchSeparator);

            // The start of the script counts as a line start, so a separator on the first line
            // ends an empty first batch.
            this.MoveTo(BatchParserState.ValidStartDetected);
            this.InitOffsets(0, 0);
        }

        private void MoveTo(BatchParserState newState)
        {
            this.state = newState;

            switch (this.state)
            {
                // Entering None clears the separator offsets to -1. They are set again by the EOL
                // that leaves None or by the EOF that ends the batch, so -1 never reaches
                // PrepareSqlBatch.
                case BatchParserState.None:
                    this.SetBatchSeparatorOffsets(-1, -1);
                    break;
    
                default:
                    break;
            }
        }

        private void SetBatchSeparatorOffsets(int startOffset, int startLineNumber)
        {
            this.batchSeparatorStartOffset = startOffset;
            this.batchSeparatorStartLineNumber = startLineNumber;
        }

        private void InitOffsets(int charOffset, int lineOffset)
        {
            this.batchStartOffset = charOffset;
            this.batchStartLineNumber = lineOffset;
            // Setting the separator start equal to the batch start makes a separator on the
            // batch's first line yield a zero-length batch.
            this.SetBatchSeparatorOffsets(charOffset, lineOffset);
        }

        /// <summary>
        /// Start State
        /// </summary>
        private bool TransitionFromValidStartState(int token, int tokenEndOffset)
        {
            bool wasBatchTerminated = false;

            switch (token)
            {
                // EOF
                case Scanner.EOF:
                {
                    this.MoveTo(BatchParserState.EofReceived);
                    this.SetBatchSeparatorOffsets(tokenEndOffset, scanner.CurrentLineNumber + 1);
                    wasBatchTerminated = true;
                    break;
                }

                // EOL
                case Scanner.EOL:
                {
                    this.MoveTo(BatchParserState.ValidStartDetected);
                    // After a line break the batch runs only up to the start of the next line, so
                    // the separator line itself is never part of the batch text.
                    this.SetBatchSeparatorOffsets(tokenEndOffset, scanner.CurrentLineNumber + 1);
                    break;
                }

                // BATCH SEPERATOR
                case Scanner.LEX_BATCH_SEPERATOR:
                {
                    // ignore the current batch and look for the batch count
                    this.MoveTo(BatchParserState.BatchSeparatorTokenReceived);
                    break;
                }

                // Any other significant token makes this line ordinary SQL, and the state stays
                // None until the next line break.
                default:
                {
                    // ignore the current batch
                    this.MoveTo(BatchParserState.None);
                    break;
                }
            }

            return wasBatchTerminated;
        }

        /// <summary>
        /// State if a batch separator was encountered 
        /// </summary>
        private bool TransitionFromBatchSeparatorTokenReceivedState(
            int token, int tokenStartOffset, int tokenEndOffset, out int batchExecutionCount)
        {
            // The count defaults to 1 and is 1 on every path that does not read an integer.
            batchExecutionCount = 1;
            bool wasBatchTerminated = false;
            switch (token)
            {
                // BATCH COUNT
                case Scanner.LEX_INTEGER_CONST:
                {
                    string strBatchCount = this.script.Substring(tokenStartOffset, (tokenEndOffset - tokenStartOffset));
                    // Scanner returns LEX_INTEGER_CONST only for digit runs no larger than
                    // Int32.MaxValue, so this parse does not overflow. For example, 'GO 5' gives a
                    // count of 5 and 'GO 0' gives 0.
                    batchExecutionCount = int.Parse(strBatchCount, CultureInfo.InvariantCulture);
                    this.MoveTo(BatchParserState.BatchCountReceived);
                    break;
                }

                // EOF or EOL
                case Scanner.EOF:
                case Scanner.EOL:
                {
                    // The terminating line break stays outside the batch. When the token ends
                    // exactly at the end of the script, the state becomes EofNotReceived rather
                    // than EofReceived. Parse therefore asks for one more batch, which starts at
                    // the script end and has no characters.
                    this.MoveTo(tokenEndOffset == this.script.Length ? BatchParserState.EofNotReceived : BatchParserState.BatchComplete);
                    wasBatchTerminated = true;
                    break;
                }

                default:
                {
                    // Text after the separator, as in 'GO x', makes the line ordinary SQL.
                    this.MoveTo(BatchParserState.None);
                    break;
                }
            }

            return wasBatchTerminated;
        }

        /// <summary>
        /// State if a batch count was encountered
        /// </summary>
        private bool TransitionFromBatchCountReceivedState(int token, int tokenEndOffset, ref int batchExecutionCount)
        {
            bool wasBatchTerminated = false;
            // A count must be followed only by the line end. Anything else, as in 'GO 5 x', drops
            // the count back to 1 and treats the line as SQL.
            if (token == Scanner.EOF || token == Scanner.EOL)
            {
                this.MoveTo(tokenEndOffset == this.script.Length ? BatchParserState.EofNotReceived : BatchParserState.BatchComplete);
                wasBatchTerminated = true;
            }
            else
            {
                batchExecutionCount = 1;
                this.MoveTo(BatchParserState.None);
            }

            return wasBatchTerminated;
        }

        /// <summary>
        /// Default Nothing has been found
        /// </summary>
        private bool TransitionFromNoneState(int token, int tokenEndOffset)
        {
            bool wasBatchTerminated = false;
            switch (token)
            {
                // EOF
                case Scanner.EOF:
                {
                    // In None the batch still ends at end of input, covering the unfinished line.
                    this.MoveTo(BatchParserState.EofReceived);
                    this.SetBatchSeparatorOffsets(tokenEndOffset, scanner.CurrentLineNumber + 1);
                    wasBatchTerminated = true;
                    break;
                }

                // EOL
                case Scanner.EOL:
                {
                    // A line break ends the ordinary line and makes the next line a candidate
                    // separator line.
                    this.MoveTo(BatchParserState.ValidStartDetected);
                    this.SetBatchSeparatorOffsets(tokenEndOffset, scanner.CurrentLineNumber + 1);
                    break;
                }
            }

            return wasBatchTerminated;
        }

        /// <summary>
        /// Scan a batch 
        /// </summary>
        /// <param name="isLastBatch"></param>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "It is a state based algorithm hence its cyclomatic complexity is high")]
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Loads of checks for terminating a batch represented through if stmts.")]
        public SqlBatch ScanBatch(out bool isLastBatch)
        {
            // Only the separator transitions change this count.
            int batchExecutionCount = 1;

            // A list of EOL offsets in the batch used to generate normalized batch content
            List<int> eolOffsets = new List<int>();

            // Default
            int charOffset = -1;
            bool wasBatchTerminated = false;

            while (!wasBatchTerminated)
            {
                int tokenStart;
                int tokenEnd;
                int eolLength;
                // Line breaks inside strings, bracketed names and multiline comments come back as
                // other token types, not EOL, so they do not return the state to a line start.
                int token = this.scanner.ScanForBatchTokens(out tokenStart, out tokenEnd, out eolLength);
                charOffset = tokenEnd;
                // Whitespace and comments are ignored here, so '  GO -- note' still counts as a
                // separator line.
                if ((token != Scanner.WHITESPACE)
                    && (token != Scanner.MULTILINE_COMMENT)
                    && (token != Scanner.ENDOFLINE_COMMENT))
                {
                    switch (this.state)
                    {
                        case BatchParserState.None:
                            wasBatchTerminated = this.TransitionFromNoneState(token, tokenEnd);
                            break;

                        case BatchParserState.BatchCountReceived:
                            wasBatchTerminated = this.TransitionFromBatchCountReceivedState(token, tokenEnd, ref batchExecutionCount);
                            break;

                        case BatchParserState.BatchSeparatorTokenReceived:
                            wasBatchTerminated = this.TransitionFromBatchSeparatorTokenReceivedState(token, tokenStart, tokenEnd, out batchExecutionCount);
                            break;

                        case BatchParserState.ValidStartDetected:
                        case BatchParserState.BatchComplete:
                        case BatchParserState.EofNotReceived:
                            wasBatchTerminated = this.TransitionFromValidStartState(token, tokenEnd);
                            break;
                    }
                }

                // If we see a terminator token, stash the char offset of previous char
                if (!wasBatchTerminated && eolLength == 1)
                {
                    // NOTE: we always use the offset of the last char
                    eolOffsets.Add(tokenEnd - 1);
                }
            }

            // Only an EOF seen at a line start or in None produces EofReceived, which ends the
            // enumeration in Parse.
            isLastBatch = this.state == BatchParserState.EofReceived;
            // This must run before InitOffsets, which overwrites the start and separator offsets
            // for the next batch.
            var result = this.PrepareSqlBatch(batchExecutionCount, eolOffsets);
            var nextBatchStart = charOffset;

            // Offsets are set to the end of the current token so we can pick it up next time
            this.InitOffsets(nextBatchStart, this.scanner.CurrentLineNumber + 1);
            return result;
        }

        private SqlBatch PrepareSqlBatch(int batchExecutionCount, IList<int> eolOffsets)
        {
            // CharCount and LineCount are the distances from the batch start to the start of the
            // separator line, or to the end of input.
            return new SqlBatch(this.script,
                this.batchStartOffset, this.batchSeparatorStartOffset - this.batchStartOffset,
                this.batchStartLineNumber, this.batchSeparatorStartLineNumber - this.batchStartLineNumber, batchExecutionCount, eolOffsets);
        }

        /// <summary>
        /// debugging utility
        /// </summary>
        private bool ExpectState(BatchParserState expectedState)
        {
            // Reports whether the machine is in the given state and changes nothing.
            return this.state == expectedState;
        }
    }
}
