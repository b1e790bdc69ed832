namespace Microsoft.SqlServer.Migration.Schema.Utils
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Static class used to Partse a script and to split it into SqlBatches
    /// </summary>
    public static class BatchParser
    {
        /// <summary>
        /// Static method used to partse a script and to split it into SqlBatches
        /// To detect the batches it identify the batch separation criteria, which is the inputted BatchSeparator. 
        /// It could be a white space, comment, new line char ('\n' or '\r') or if it provided in the script, 
        /// and does not parse the script. To overcome this it used a scanner which treat the script as a series of tokens
        /// and detect the batches of the script.
        /// </summary>
        /// <param name="script">Thr script to be parsed</param>
        /// <param name="parseOptions">Parse optionj which define the BatchSperator criteria</param>
        /// <returns>list of SqlBatches and their properties</returns>
        public static IEnumerable<SqlBatch> Parse(string script, ParseOptions parseOptions)
        {
            // Argument checks run only on the first MoveNext, because this is an iterator method.
            if (script == null)
            {
                throw new ArgumentNullException("script");
            }

            if (parseOptions == null)
            {
                throw new ArgumentNullException("parseOptions");
            }

            var stateMachine = new BatchParserStateMachine(script, parseOptions);
            bool isLastBatch;
            // At least one batch is always yielded, so an empty script gives one empty batch.
            do
            {
                yield return stateMachine.ScanBatch(out isLastBatch);
            }
            while (!isLastBatch);
        }
    }
}
