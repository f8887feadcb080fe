using System;
using Z.Expressions.Compiler.Shared;
using Z.Expressions.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Z.Expressions.CodeCompiler.CSharp {
    /// <summary>
    /// The expression parser
    /// </summary>
    [ComVisible(false)]
    public class ExpressionParser {
        /// <summary>
        /// Parses on an inline copy of the scope, then builds the body typed to resultType.
        /// </summary>
        public static System.Linq.Expressions.Expression ParseSyntax(ExpressionScope scope, SyntaxNode node, System.Type resultType) {
            // Clone scope to keep the expected type for recursive call
            var opScope = scope.CreateInlineScope();
            // Set on the clone only, so the caller's scope keeps its own expected type.
            opScope.labelType = resultType;

            // Parse lambda to expression
            ConstantFolder.BuildExpression(opScope, node, null, true);

            // Check Max Length if has no licence    
            if (!scope.IsLinq && (string.IsNullOrEmpty(scope.OriginalCode) || scope.OriginalCode.Length > 50)) {
                LicenseGuard.IsLicenseValid();
            }
            
            return opScope.CreateBody(true, resultType);
        }
    }
}
