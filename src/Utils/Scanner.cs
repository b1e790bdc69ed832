/*
 * Tokenizes T-SQL text just far enough to find batch separators. It recognizes line breaks,
 * whitespace, comments, quoted strings, bracketed names, integers and separator-like words, and
 * returns each as an int token code. Scan chooses a sub-scanner from the comment nesting level and
 * entryState, which persist between calls, so strings, bracketed names and multiline comments can
 * span lines and resume on the next call. atomStartIndex and atomEndIndex delimit the current
 * token, and ScanForBatchTokens reports them while turning line-ending whitespace into EOL tokens.
 */
namespace Microsoft.SqlServer.Migration.Schema.Utils
{
    using System;

    /// <summary>
    /// Class to scan a string as a series of tokens. 
    /// It defines token for EOL, EOF, digits, batch serparation sign, tics, brockets aso.
    /// It scan the script looking for the defined token
    /// </summary>
    internal class Scanner
    {
        /// <summary>
        /// Token codes start at 128, above the codes of '-' (45) and '/' (47), which
        /// ScanCompoundOperator returns as tokens, so the two ranges never collide.
        /// </summary>
        public const int EOF = 128;
        public const int LEX_INTEGER_CONST = 129;
        public const int TIC_STRING = 130;
        public const int LEX_BRACKETED = 131;
        public const int ERROR = 132;
        public const int WHITESPACE = 133;
        public const int EOL = 134;
        public const int ENDOFLINE_COMMENT = 135;
        public const int MULTILINE_COMMENT = 136;
        public const int LEX_BATCH_SEPERATOR = 137;
        /// <summary>
        /// Accumulator tokens mark a string or bracketed name that continues past a line break.
        /// Their codes lie strictly between these two bounds.
        /// </summary>
        private const int LEX_ACCUMULATOR_START = 138;
        public const int LEX_BRACKETED_ACCUMULATOR = 139;
        public const int LEX_STRING_ACCUMULATOR = 140;
        private const int LEX_ACCUMULATOR_END = 142;

        /// <summary>
        /// Digits of Int32.MaxValue, compared one character at a time by
        /// IsValueTooLargeForTokenInteger.
        /// </summary>
        private const string int32MaxValueString = "2147483647";

        private readonly string batchSeparator;
        /// <summary>
        /// Offset of the last consumed line-break character, -1 before any. Scan uses it at end of
        /// input to count an unterminated last line.
        /// </summary>
        private int lastEOLOffset;
        /// <summary>
        /// Starts at -1 and is incremented for each consumed line break, so it becomes 0 after the
        /// first break.
        /// </summary>
        private int currentLineNumber;
        private readonly string source;
        private int atomStartIndex;
        private int atomEndIndex;
        private int commentLevel;
        private EntryStateValues entryState;

        public Scanner(string source, string batchSeparator)
        {
            this.entryState = EntryStateValues.Base;
            this.source = source;
            this.atomStartIndex = -1;
            // Upper-cased once so that KeywordEquals can compare case-insensitively against the
            // raw text.
            this.batchSeparator = batchSeparator.ToUpperInvariant();
            this.currentLineNumber = -1;
            this.lastEOLOffset = -1;
        }

        /// <summary>
        /// Scan tokens until a consumable batch token is found
        /// </summary>
        /// <returns>The current token</returns>
        public int ScanForBatchTokens(out int tokenStartIndex, out int tokenEndIndex, out int eolLength)
        {
            // Scan has already advanced atomEndIndex, so these indexes span the token just
            // scanned.
            int token = this.Scan();
            tokenStartIndex = this.atomStartIndex;
            tokenEndIndex = this.atomEndIndex;
            eolLength = 0;
            switch (token)
            {
                case Scanner.WHITESPACE:
                    // Only the last character is checked. A '\n' is a break, counted as two
                    // characters when a '\r' precedes it.
                    char ch = this.source[tokenEndIndex - 1];
                    switch (ch)
                    {
                        case '\n':
                            eolLength = 1;
                            // For 'A\r\nB' the '\n' token ends at 3 and source[1] is '\r', so
                            // eolLength is 2 and the state machine records no offset for
                            // normalization.
                            if (tokenEndIndex > 1 && this.source[tokenEndIndex - 2] == '\r')
                            {
                                ++eolLength;
                            }
                            token = Scanner.EOL;
                            break;
                        case '\r':
                            // A '\r' is a break only when another character follows and that
                            // character is not '\n'. A '\r' at the very end of the source stays
                            // WHITESPACE.
                            if (tokenEndIndex < source.Length && this.source[tokenEndIndex] != '\n')
                            {
                                eolLength = 1;
                                token = Scanner.EOL;
                                break;
                            }
                            break;
                    }
                    break;
                // Comment tokens keep their type, so the state machine still ignores them.
                // eolLength is still reported when the comment token consumed a line break, so a
                // single-character break inside a comment is recorded for NormalizedContent.
                case Scanner.MULTILINE_COMMENT:
                    switch (this.source[tokenEndIndex - 1])
                    {
                        case '\r':
                            eolLength = 1;
                            break;
                        case '\n':
                            eolLength = 1;
                            if (tokenEndIndex > 1 && this.source[tokenEndIndex - 2] == '\r')
                            {
                                ++eolLength;
                                break;
                            }
                            break;
                    }
                    break;
            }
            return token;
        }

        public int CurrentLineNumber
        {
            get
            {
                return this.currentLineNumber;
            }
        }

        private void IncrementLineCount()
        {
            ++this.currentLineNumber;
        }

        /// <summary>
        /// For example, 'GO' passes, while '2GO' and 'GO-' fail.
        /// </summary>
        public static bool ValidateBatchSeparator(string batchSeparator)
        {
            bool isValid = batchSeparator.Length > 0 && !IsDigit(batchSeparator[0]);
            if (isValid)
            {
                for (int i = 0; i < batchSeparator.Length; i++)
                {
                    isValid = IsValidCharacterForBatchSeparator(batchSeparator[i]);
                    if (!isValid)
                    {
                        break;
                    }
                }
            }
            return isValid;
        }

        private static bool IsValidCharacterForBatchSeparator(char ch)
        {
            // Each of these characters starts whitespace, a string, a comment or a bracketed name
            // in ScanBase, or an ERROR token for '$', so a separator run stops at any of them.
            switch (ch)
            {
                case '\t':
                case '\n':
                case '\r':
                case ' ':
                case '"':
                case '$':
                case '\'':
                case '-':
                case '/':
                case '[':
                    return false;
                default:
                    return true;
            }
        }

        private Tokens GetIdToken(string buffer, int startIndex, int length)
        {
            Tokens token = Tokens.TOKEN_ID;
            // Only a run whose whole length matches counts, so 'GOTO' and 'GO;' give TOKEN_ID.
            if (CompareUtils.KeywordEquals(this.batchSeparator, buffer, startIndex, length))
            {
                token = Tokens.LEX_BATCH_SEPERATOR;
            }
            return token;
        }

        private enum EntryStateValues
        {
            Base,
            TicString,
            Quoted,
            Bracketed
        }

        /// <summary>
        /// Predicate delegate used by AdvanceWhile. It is used to detect the character which do not belong to the script
        /// </summary>
        /// <param name="c"></param>
        private delegate bool AdvancePredicate(char c);

        /// <summary>
        /// Private class that contain bare metal
        /// </summary>
        private static class CompareUtils
        {
            /// <summary>
            /// This is used internally when the type of the atom scanned is already known.
            /// </summary>
            public static bool KeywordEquals(string keyword, string buffer, int startIndex, int length)
            {
                if (keyword.Length != length)
                {
                    return false;
                }

                for (int i = 0; i < keyword.Length; ++i)
                {
                    char kw = keyword[i];

                    // The keyword is normalized to UPPER CASE so if we've got a miss-match
                    // check if it's a lower case match
                    char ch = buffer[i + startIndex];
                    // 'go', 'Go' and 'GO' all match the keyword 'GO'.
                    if (ch != kw && char.ToUpperInvariant(ch) != kw)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Return the next valid token from the input stream
        /// </summary>
        /// <returns>The token, EOF at the end of the input</returns>
        private int Scan()
        {
            this.atomStartIndex = this.atomEndIndex;
            int result;
            // At end of input, if the last consumed character was not a line break, the
            // unterminated last line is counted. For 'A' the difference is 1 - (-1) = 2, so the
            // line count becomes 0.
            if (this.TestEof())
            {
                result = Scanner.EOF;
                if (this.atomEndIndex - this.lastEOLOffset > 1)
                {
                    this.IncrementLineCount();
                }
            }
            else if (this.commentLevel > 0)
            {
                // An open multiline comment takes priority over entryState.
                result = this.ScanMultilineComment();
            }
            else
            {
                // A string or bracketed name left open by a line break resumes here on the next
                // line.
                switch (this.entryState)
                {
                    case EntryStateValues.TicString:
                        result = this.ScanTicString();
                        break;
                    case EntryStateValues.Quoted:
                        result = this.ScanQuoted();
                        break;
                    case EntryStateValues.Bracketed:
                        result = this.ScanBracketed();
                        break;
                    default:
                        result = this.ScanBase();
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// Check if the end of the source is reached
        /// </summary>
        private bool TestEof()
        {
            return this.atomEndIndex >= this.source.Length;
        }

        private int ScanMultilineComment()
        {
            // Skips everything except '*' and '/' up to the next line break, since only those two
            // characters can open or close a comment.
            this.AdvanceWhile(new AdvancePredicate(NotStarOrSlash), true);
            char c;
            // A line break is consumed and counted, and it ends the token while commentLevel stays
            // positive, so the next Scan resumes the comment on the following line.
            if (this.TestEndOfLineOrFile(out c))
            {
                if (IsEOL(c))
                {
                    this.lastEOLOffset = this.atomEndIndex;
                    ++this.atomEndIndex;
                    this.IncrementLineCount();
                }
                return Scanner.MULTILINE_COMMENT;
            }
            ++this.atomEndIndex;
            char c2;
            // If the '*' or '/' just consumed was the last character before a line break or the
            // end of input, no pair can form and the comment token ends here.
            if (this.TestEndOfLineOrFile(out c2))
            {
                if (IsEOL(c))
                {
                    this.lastEOLOffset = this.atomEndIndex;
                    ++this.atomEndIndex;
                    this.IncrementLineCount();
                }
                return Scanner.MULTILINE_COMMENT;
            }

            // Check for the end of '*/' which will indicates the multiline comment end
            if (c == '*' && c2 == '/')
            {
                ++this.atomEndIndex;
                if (this.DecrementMultilineNesting() == 0)
                {
                    return Scanner.MULTILINE_COMMENT;
                }
            }
            else if (c == '/' && c2 == '*')
            {
                ++this.atomEndIndex;
                this.IncrementMultilineNesting();
            }
            // Any other character continues the scan from the current position.
            return this.ScanMultilineComment();
        }

        private int IncrementMultilineNesting()
        {
            ++this.commentLevel;
            return this.commentLevel;
        }

        private int DecrementMultilineNesting()
        {
            --this.commentLevel;
            return this.commentLevel;
        }

        private int ScanBase()
        {
            if (!this.TestEndOfLine(this.atomEndIndex))
            {
                char c = this.source[this.atomEndIndex++];
                switch (c)
                {
                    case '"':
                        this.entryState = EntryStateValues.Quoted;
                        return this.ScanQuoted();
                    case '\'':
                        this.entryState = EntryStateValues.TicString;
                        return this.ScanTicString();
                    case '-':
                    case '/':
                        return this.ScanCompoundOperator(c);
                    case '[':
                        this.entryState = EntryStateValues.Bracketed;
                        return this.ScanBracketed();
                    default:
                        if (IsWhiteSpace(c))
                        {
                            return this.ScanWhiteSpace();
                        }
                        if (IsBatchSeparatorStart(c))
                        {
                            return this.ScanBatchSeparator();
                        }
                        if (IsDigit(c))
                        {
                            return this.ScanInteger();
                        }
                        // Only '$' reaches this point, because every other character is either
                        // handled above or accepted as a separator start.
                        return Scanner.ERROR;
                }
            }
            else
            {
                // A line break becomes its own one-character WHITESPACE token, which
                // ScanForBatchTokens turns into EOL. For '\r\n' only the '\n' gets here.
                this.lastEOLOffset = this.atomEndIndex;
                ++this.atomEndIndex;
                this.IncrementLineCount();
                return Scanner.WHITESPACE;
            }
        }

        private int ScanCompoundOperator(char current)
        {
            char c;
            // The return value is ignored. At end of input c is '\0', which matches neither '*'
            // nor '-'.
            this.TestEndOfLineOrFile(out c);
            if (current == '/' && c == '*')
            {
                ++this.atomEndIndex;
                this.commentLevel = 1;
                return this.ScanMultilineComment();
            }
            if (current != '-' || c != '-')
            {
                // A lone '-' or '/' is returned as its own character code.
                return current;
            }
            ++this.atomEndIndex;
            return this.ScanEndOfLineComment();
        }

        private bool TestEndOfLineOrFile(out char next)
        {
            // Returns true at end of input, with next set to '\0', or when the character at
            // atomEndIndex is a line break. That character is not consumed.
            if (this.atomEndIndex < source.Length)
            {
                next = source[this.atomEndIndex];
                return this.TestEndOfLine(this.atomEndIndex);
            }
            next = '\0';
            return true;
        }

        private bool TestEndOfLine(int index)
        {
            char c = this.source[index];
            bool result;
            switch (c)
            {
                case '\n':
                    result = true;
                    break;
                case '\r':
                    // '\r\n' breaks once, at the '\n', and a final '\r' is not a break.
                    result = (index + 1 < this.source.Length && this.source[index + 1] != '\n');
                    break;
                default:
                    result = false;
                    break;
            }
            return result;
        }

        private static bool ToEOL(char c)
        {
            // Always true, so AdvanceWhile stops only at a line break or at end of input.
            return true;
        }

        private int ScanEndOfLineComment()
        {
            // The comment runs to the end of the line but excludes the line break, which the next
            // Scan returns on its own.
            this.AdvanceWhile(new AdvancePredicate(ToEOL), true);
            return Scanner.ENDOFLINE_COMMENT;
        }

        private int ScanInteger()
        {
            this.AdvanceWhile(new AdvancePredicate(IsDigit), true);
            // Overflowing values become ERROR, so the state machine's int.Parse only sees values
            // that fit in an Int32.
            if (Scanner.IsValueTooLargeForTokenInteger(this.source, this.atomStartIndex, this.atomEndIndex))
            {
                return Scanner.ERROR;
            }
            return Scanner.LEX_INTEGER_CONST;
        }

        internal static bool IsValueTooLargeForTokenInteger(string source, int atomStartIndex, int atomEndIndex)
        {
            // More than ten digits is always too large. With exactly ten, the first differing
            // digit decides: '2147483648' differs at the last digit, where 8 > 7, so it is too
            // large, while '2147483647' passes.
            int length = atomEndIndex - atomStartIndex;
            if (length > 10)
            {
                return true;
            }
            if (length == 10)
            {
                for (int i = 0; i < 10; i++)
                {
                    int diff = source[atomStartIndex + i].CompareTo(int32MaxValueString[i]);
                    if (diff > 0)
                    {
                        return true;
                    }
                    if (diff < 0)
                    {
                        return false;
                    }
                }
                // The loop over; this means value equals Int32.MaxValue; which is okay for this function
            }
            return false;
        }

        private int ScanWhiteSpace()
        {
            this.AdvanceWhile(new AdvancePredicate(IsWhiteSpace), true);
            return Scanner.WHITESPACE;
        }

        private int ScanBatchSeparator()
        {
            // Scan parameters letter by letter
            this.AdvanceWhile(new AdvancePredicate(IsValidCharacterForBatchSeparator), true);
            // Compares the whole run of separator-allowed characters with the separator. In 'GO 2'
            // the run is 'GO', while 'GO2' is a single run and does not match.
            return (int)GetIdToken(this.source, this.atomStartIndex, this.atomEndIndex - this.atomStartIndex);
        }

        private void AdvanceWhile(AdvancePredicate predicate, bool condition)
        {
            int length = this.source.Length;
            while (this.atomEndIndex < length)
            {
                char c = this.source[this.atomEndIndex];
                // Stops at the first character whose predicate result differs from condition, at a
                // line break, or at end of input, so tokens built with this never cross a line
                // break.
                if (predicate(c) != condition || this.TestEndOfLine(this.atomEndIndex))
                {
                    break;
                }
                ++this.atomEndIndex;
            }
        }

        private static bool IsAccumulatorToken(int tokenId)
        {
            // True for codes strictly between 138 and 142, which covers both accumulator
            // constants.
            return tokenId > Scanner.LEX_ACCUMULATOR_START && tokenId < Scanner.LEX_ACCUMULATOR_END;
        }

        private static int GetTerminatorId(int accumulatorId)
        {
            // Maps an accumulator to the token that closes the same construct. Other ids pass
            // through unchanged.
            if (accumulatorId == Scanner.LEX_BRACKETED_ACCUMULATOR)
            {
                return Scanner.LEX_BRACKETED;
            }
            if (accumulatorId == Scanner.LEX_STRING_ACCUMULATOR)
            {
                return Scanner.TIC_STRING;
            }
            return accumulatorId;
        }

        private int ScanSequence(AdvancePredicate terminatorCharPredicate, int accumlatorId, int terminatorId)
        {
            char c;
            while (true)
            {
                // Coming from ScanBase the opening character is already consumed; when resuming,
                // the scan starts at the new line.
                this.AdvanceWhile(terminatorCharPredicate, false);
                // Stopped at a line break or at end of input with the construct still open.
                if (this.TestEndOfLineOrFile(out c))
                {
                    break;
                }
                this.atomEndIndex++;
                char c2;
                // A terminator followed by anything other than a second terminator closes the
                // construct. A doubled terminator, as in 'it''s' or ']]', is an escaped character,
                // and the loop continues.
                if (this.TestEndOfLineOrFile(out c2) || !terminatorCharPredicate(c2))
                {
                    this.entryState = EntryStateValues.Base;
                    return terminatorId;
                }
                this.atomEndIndex++;
            }
            // At a line break (c is not '\0') the break is consumed and counted, and entryState
            // stays set, so the next Scan continues the construct on the next line.
            if (c != '\0')
            {
                this.lastEOLOffset = this.atomEndIndex;
                this.atomEndIndex++;
                this.IncrementLineCount();
            }
            return accumlatorId;
        }

        private int ScanTicString()
        {
            return this.ScanSequence(new AdvancePredicate(IsTic), LEX_STRING_ACCUMULATOR, TIC_STRING);
        }

        private int ScanQuoted()
        {
            // Double-quoted text uses the same token codes as tic strings.
            return this.ScanSequence(new AdvancePredicate(IsQuote), LEX_STRING_ACCUMULATOR, TIC_STRING);
        }

        private int ScanBracketed()
        {
            return this.ScanSequence(new AdvancePredicate(IsCloseBracket), LEX_BRACKETED_ACCUMULATOR, LEX_BRACKETED);
        }

        private static bool IsCloseBracket(char c)
        {
            return c == ']';
        }

        private static bool IsDigit(char c)
        {
            return IsAsciiDigit(c);
        }

        private static bool IsEOL(char c)
        {
            return c == '\n' || c == '\r';
        }

        private static bool IsBatchSeparatorStart(char c)
        {
            return IsValidCharacterForBatchSeparator(c) && !IsDigit(c);
        }

        private static bool IsQuote(char c)
        {
            return c == '"';
        }

        private static bool IsWhiteSpace(char c)
        {
            return IsControlOrSpace(c);
        }

        private static bool IsTic(char c)
        {
            return c == '\'';
        }

        private static bool NotStarOrSlash(char c)
        {
            return c != '*' && c != '/';
        }

        private static bool IsControlOrSpace(char c)
        {
            // Every character up to and including space counts, so tab, CR, LF and other control
            // characters are all whitespace.
            return c <= ' ';
        }

        private static bool IsAsciiDigit(char c)
        {
            return c >= '0' && c <= '9';
        }
    }
}
