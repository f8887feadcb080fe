/*
 * Holds the settings that SyntaxParser reads.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace Z.Expressions.CodeAnalysis.CSharp
{
    [ComVisible(false)]
    public class SyntaxParserOptions
    {
        /// <summary>
        /// When true, ParseNodes and Tokenize re-kind every Char token as String before use.
        /// </summary>
        public bool ForceCharAsString { get; set; }
        public bool UseEqualsAssignmentAsEqualsOperator { get; set; }
        public bool UseCaretForExponent { get; set; }
        public ConcurrentDictionary<string, Type> AliasTypes { get; set; }
        public ConcurrentDictionary<string, string> AliasKeywords { get; set; }
    }
}
