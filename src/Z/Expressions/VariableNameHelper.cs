/*
 * Renames parameters whose names are not valid identifiers so the expression code can refer to
 * them. Each invalid name gets a generated zzz_ alias in the parameter dictionary, the
 * alias-to-original pair is added to aliasVariableNamesDict, and each whole-word occurrence of the
 * trimmed name in the code is replaced by the alias. When the code has quotes, it is tokenized so
 * that matches inside string tokens stay untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeAnalysis.CSharp;
namespace Z.Expressions {
    
    /// <summary>
    /// Class VariableNameHelper.
    /// </summary>
    [ComVisible(false)]
    public class VariableNameHelper
    {
        #region Static

        internal static bool IsValidIdentifier(string variableName) {
            var isValid = !string.IsNullOrEmpty(variableName);
            if (isValid) {
                // Placeholders such as {0} count as valid; {} or {a} fall through to the checks
                // below and fail on the leading brace.
                if (variableName.StartsWith("{") && variableName.EndsWith("}")
                    && int.TryParse(variableName.Substring(1, variableName.Length - 2), out _)) {
                    return isValid;
                }

                // Names with the zzzexpando; prefix skip the character checks and stay valid.
                if (!variableName.StartsWith("zzzexpando;")) {
                    // Only the first character may be @; e.g. @x passes, while x@ fails in the
                    // loop below.
                    isValid = variableName[0] == '@' || char.IsLetter(variableName[0]) || variableName[0] == '_';
                    if (isValid) {
                        for (int i = 1; i < variableName.Length; i++) {
                            var c = variableName[i];
                            if (!char.IsLetterOrDigit(c) && c != '_') {
                                return false;
                            }
                        }
                    }
                }
            }

            return isValid;
        }

        /// <summary>
        /// The result is zzz_ plus a lowercase GUID with underscores for dashes, so it passes
        /// IsValidIdentifier.
        /// </summary>
        internal static string GenerateUniqueVariableName() =>
            "zzz_" + Guid.NewGuid().ToString().ToLowerInvariant().Replace("-", "_");

        /// <summary>
        /// Resolves the invalid variable name.
        /// </summary>
        /// <param name="parameterTypes">Types of the parameters.</param>
        /// <param name="code">The code.</param>
        /// <param name="aliasVariableNamesDict">The alias variable names dictionary.</param>
        /// <param name="syntaxParserOptions">The syntax parser options.</param>
        /// <exception cref="Exception"></exception>
        public static void ResolveInvalidVariableName(IDictionary<string, Type> parameterTypes, ref string code,
            ref Dictionary<string, string> aliasVariableNamesDict, SyntaxParserOptions syntaxParserOptions)
        {
            if (parameterTypes == null) {
                return;
            }

            // Invalid names are collected first because the dictionary is changed below, which
            // cannot be done while enumerating its keys.
            var invalidNames = new List<string>();
            foreach (var parameterName in parameterTypes.Keys) {
                if (!IsValidIdentifier(parameterName)) {
                    invalidNames.Add(parameterName);
                }
            }

            foreach (var invalidName in invalidNames) {
                // The trimmed name is searched for in the code, but the untrimmed key is the one
                // moved and recorded as the original.
                var name = invalidName.Trim();
                if (string.IsNullOrEmpty(name)) {
                    throw new Exception("Oops! An empty variable name has been passed in parameters.");
                }

                var aliasName = GenerateUniqueVariableName();
                // The type moves to the alias key. Add throws if the alias is already present or
                // if aliasVariableNamesDict is null.
                parameterTypes[aliasName] = parameterTypes[invalidName];
                parameterTypes.Remove(invalidName);
                aliasVariableNamesDict.Add(aliasName, invalidName);

                // tokens being null means the code must be tokenized again; tokenizeFailed stops
                // further attempts.
                var i = 0;
                List<TokenInfo> tokens = null;
                var tokenizeFailed = false;
                bool? hasQuotes = null;

                while (i != -1) {
                    i = code.IndexOf(name, i, StringComparison.Ordinal);
                    if (i != -1) {
                        // E.g. for name "a b" in "x+a b*2" both boundaries hold, while in "xa b"
                        // the start fails because 'x' is a letter.
                        var isStartBoundary = i == 0 || (!char.IsLetterOrDigit(code[i - 1]) && code[i - 1] != '_');
                        var isEndBoundary = code.Length == i + name.Length
                                            || (!char.IsLetterOrDigit(code[i + name.Length]) && code[i + name.Length] != '_');

                        if (isStartBoundary && isEndBoundary) {
                            if (!hasQuotes.HasValue) {
                                // Computed once per name: replacements insert only alias
                                // characters, never quotes.
                                hasQuotes = code.Contains('\'') || code.Contains('"');
                            }

                            if (hasQuotes.Value && tokens == null && !tokenizeFailed) {
                                try {
                                    // Each replacement clears this list, so the code is tokenized
                                    // again and the offsets match its current text.
                                    tokens = SyntaxParser.Tokenize(syntaxParserOptions, code, true);
                                }
                                catch (Exception) {
                                    // If tokenizing fails, every whole-word match is replaced,
                                    // including any inside strings.
                                    tokenizeFailed = true;
                                }
                            }

                            TokenInfo tokenFound = null;
                            if (hasQuotes.Value && !tokenizeFailed) {
                                // Takes the token starting at or before the match, treating it as
                                // the token that holds the match.
                                tokenFound = tokens.Where(p => p.Offset <= i).OrderBy(p => p.Offset).LastOrDefault();
                            }

                            // A match inside a string token is skipped by moving one character on
                            // and searching again.
                            if (tokenFound != null && tokenFound.Value.Contains(name) && tokenFound.Kind == SyntaxKind.String) {
                                i++;
                                continue;
                            }

                            // E.g. for code "a b+1" and name "a b": i is 0, the code becomes the
                            // alias plus "+1", and the search resumes after the alias.
                            code = code.Substring(0, i) + aliasName + code.Substring(i + name.Length);
                            tokens = null;
                            i = i + aliasName.Length;
                            continue;
                        }

                        // A match without word boundaries advances one character; the loop ends
                        // when IndexOf returns -1.
                        i++;
                    }
                }
            }
        }

        #endregion
    }
}
