/*
 * Carries the result of looking for one input file to the UI: the spec sought, where and as which
 * variant it was found, its hashes, and whether it passed, with a message.
 */
using System.Collections.Generic;

namespace RecompCook
{
    /// <summary>What was looked for and what was found, summarised for the UI.</summary>
    public sealed class MatchedInput
    {
        public InputSpec Spec      { get; init; }
        public string FullPath     { get; init; }
        public string RelPath      { get; init; }
        public InputVariant Variant { get; init; }
        /// <summary>
        /// Starts as an empty dictionary rather than null when no hashes are given.
        /// </summary>
        public IReadOnlyDictionary<string, string> Hashes { get; init; }
                                   = new Dictionary<string, string>();
        public bool Ok             { get; init; }
        public string Message      { get; init; } = "";
        public string Detail       { get; init; }
        public bool Skipped        { get; init; }
    }

}
