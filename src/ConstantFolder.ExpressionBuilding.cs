/*
 * Lowers one parsed syntax node, and recursively its children, into a System.Linq.Expressions tree
 * by switching on the node kind. Literals and type keywords become constants, statements become
 * blocks, loops, labels and try expressions built in child scopes, and operators are handed to
 * helper builders with an Expression factory. The ExpressionScope passed down holds declared
 * variables, labels, the statement list being collected and mode flags; several cases set a flag
 * (overflow mode, const building, names-as-types, expected declaration type) around a recursive
 * call and put it back afterwards. The instance argument carries the value that a member access,
 * call, index or cast applies to, and the UnaryContainer case walks an access chain by feeding
 * each result back in as the next instance. With isStatement set, the result is appended to
 * scope.Expressions at the end unless the case already placed its own statements.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using Z.Expressions.CodeCompiler.CSharp;
using Z.Expressions.CodeAnalysis.CSharp;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeCompiler.CSharp.Helper;
using Z.Expressions.Compiler.Shared;
using System.Diagnostics;
using System.Reflection;
using System.Dynamic;

internal static partial class ConstantFolder
{
    /// <summary>
    /// Returns null when a name, member or construct produces nothing, and callers rely on that:
    /// UnaryContainer falls back to reading the head of a chain as a type, and
    /// ErrorMessages.RequireExpression is called wherever a value must be present. Some cases
    /// rewrite node.Kind on the shared node and call back in to reuse another case.
    /// </summary>
    internal static System.Linq.Expressions.Expression BuildExpression(Z.Expressions.CodeCompiler.CSharp.ExpressionScope scope, Z.Expressions.CodeAnalysis.SyntaxNode node, System.Linq.Expressions.Expression instance = null, bool isStatement = false)
    {
        // Set by cases that have already put their statements into scope.Expressions themselves
        // (else and statement-mode containers), so the final isStatement step does not append
        // their result, which may be null or a duplicate.
        bool handled = false;
        System.Linq.Expressions.Expression result = null;
        Z.Expressions.CodeAnalysis.SyntaxKind kind = node.Kind;
        switch (kind)
        {
            case Z.Expressions.CodeAnalysis.SyntaxKind.Literal:
                // Declaration with a written type: node.Expression is the type part, so "int x"
                // resolves int and creates a variable x. A UnaryContainer type part (a dotted or
                // generic type name) is always taken as a type, while a simple type part spelled
                // "var" skips this branch.
                if (node.Expression != null && (node.Expression.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.UnaryContainer || node.Expression.Token.Value != "var"))
                {
                    result = scope.CreateVariable(ResolveTypeNode(scope, node.Expression, true), node.Token.Value);
                    break;
                }
                // Reached for "var x" and for a bare name. Inside a comma declaration the
                // CommaContainer case sets expectedType from the first declarator, so in "int a =
                // 1, b" the name b becomes a new int variable instead of a lookup.
                if (scope.expectedType != null)
                {
                    result = scope.CreateVariable(scope.expectedType, node.Token.Value);
                    break;
                }
                // resolveNamesAsTypes is set only by the UnaryContainer retry further down. In that pass a
                // bare name is taken as a type and becomes a Type constant, not a variable lookup;
                // a name that is no type gives null, so the UnaryContainer reports it.
                if (scope.resolveNamesAsTypes)
                {
                    var compiledType = ResolveTypeNode(scope, node, true);
                    result = compiledType == null ? null : Expression.Constant(compiledType);
                    break;
                }
                // Ordinary use of a name: it is looked up as a variable or other value of the
                // scope, and null comes back when nothing matches, which lets an enclosing
                // UnaryContainer try the name as a type.
                result = scope.GetValueExpressionOrNull(scope, node.Token.Value, false);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.Char:
                // Character literal: the first character of the token text becomes a char
                // constant, so the token must hold at least one character or the indexing throws.
                result = Expression.Constant(node.Token.Value[0]);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.String:
                result = Expression.Constant(node.Token.Value);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.Hexadecimal:
                {
                    // Unsuffixed hexadecimal literals first honour the outermost scope's
                    // DefaultNumberType, but only its four integral settings are checked here; a
                    // Float, Double or Decimal default falls through to the standard ladder below.
                    var useDefaultType = node.Token.SuffixKind == Z.Expressions.CodeAnalysis.SyntaxKind.None
                        && scope.outermostScope.DefaultNumberType != DefaultNumberType.None;

                    if (useDefaultType)
                    {
                        // AllowHexSpecifier parses the digits as a raw bit pattern, so "FFFFFFFF"
                        // parses as int -1. The >= 0 test refuses such values so they move on to
                        // the regular ladder, where 0xFFFFFFFF becomes uint 4294967295 as in C#.
                        if (scope.outermostScope.DefaultNumberType == DefaultNumberType.Int && int.TryParse(node.Token.Value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var defaultInt) && defaultInt >= 0)
                        { result = Expression.Constant(defaultInt); break; }

                        if (scope.outermostScope.DefaultNumberType == DefaultNumberType.UInt && uint.TryParse(node.Token.Value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var defaultUInt))
                        { result = Expression.Constant(defaultUInt); break; }

                        if (scope.outermostScope.DefaultNumberType == DefaultNumberType.Long && long.TryParse(node.Token.Value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var defaultLong) && defaultLong >= 0)
                        { result = Expression.Constant(defaultLong); break; }

                        if (scope.outermostScope.DefaultNumberType == DefaultNumberType.ULong && ulong.TryParse(node.Token.Value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var defaultULong))
                        { result = Expression.Constant(defaultULong); break; }
                    }

                    // Standard C# ladder for hex: int, then uint, then long, then ulong, taking
                    // the first type that fits. A suffix limits the steps: U allows uint and
                    // ulong, L allows long and ulong, UL only ulong. Example 0x80000000: int gives
                    // a negative value and is refused, uint gives 2147483648.
                    if (node.Token.SuffixKind == Z.Expressions.CodeAnalysis.SyntaxKind.None && int.TryParse(node.Token.Value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var hexInt) && hexInt >= 0)
                    { result = Expression.Constant(hexInt); break; }

                    if ((node.Token.SuffixKind == Z.Expressions.CodeAnalysis.SyntaxKind.None || node.Token.SuffixKind == Z.Expressions.CodeAnalysis.SyntaxKind.NumberU) && uint.TryParse(node.Token.Value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var hexUInt))
                    { result = Expression.Constant(hexUInt); break; }

                    // Same sign test as for int: 0x8000000000000000 parses as a negative long and
                    // is passed on to ulong.
                    if ((node.Token.SuffixKind == Z.Expressions.CodeAnalysis.SyntaxKind.None || node.Token.SuffixKind == Z.Expressions.CodeAnalysis.SyntaxKind.NumberL) && long.TryParse(node.Token.Value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var hexLong) && hexLong >= 0)
                    { result = Expression.Constant(hexLong); break; }

                    if ((node.Token.SuffixKind == Z.Expressions.CodeAnalysis.SyntaxKind.None || node.Token.SuffixKind == Z.Expressions.CodeAnalysis.SyntaxKind.NumberU || node.Token.SuffixKind == Z.Expressions.CodeAnalysis.SyntaxKind.NumberL || node.Token.SuffixKind == Z.Expressions.CodeAnalysis.SyntaxKind.NumberUL) && ulong.TryParse(node.Token.Value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var hexULong))
                    { result = Expression.Constant(hexULong); break; }

                    // Reached when no allowed type holds the digits, for instance seventeen hex
                    // digits, or when the suffix kind matches none of the branches above.
                    throw ErrorMessages.CreateEvalException("Integral constant is too large", node);
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.Number:
                {
                    // Decimal integer digits are parsed with NumberStyles.None, so no sign,
                    // spaces, group separators or decimal point are accepted; a leading minus is a
                    // separate unary node applied to the positive constant.
                    var noSuffix = node.Token.SuffixKind == Z.Expressions.CodeAnalysis.SyntaxKind.None;

                    // With a DefaultNumberType set, an unsuffixed integer literal takes that type
                    // when it parses into it: with Double, "5" becomes the double 5.0. If it does
                    // not fit, such as 3000000000 with Int, the literal falls through to the
                    // ladder below and becomes uint.
                    if (noSuffix && scope.outermostScope.DefaultNumberType != DefaultNumberType.None)
                    {
                        if (scope.outermostScope.DefaultNumberType == DefaultNumberType.Int && int.TryParse(node.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var defaultInt))
                        { result = Expression.Constant(defaultInt); break; }

                        if (scope.outermostScope.DefaultNumberType == DefaultNumberType.UInt && uint.TryParse(node.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var defaultUInt))
                        { result = Expression.Constant(defaultUInt); break; }

                        if (scope.outermostScope.DefaultNumberType == DefaultNumberType.Long && long.TryParse(node.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var defaultLong))
                        { result = Expression.Constant(defaultLong); break; }

                        if (scope.outermostScope.DefaultNumberType == DefaultNumberType.ULong && ulong.TryParse(node.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var defaultULong))
                        { result = Expression.Constant(defaultULong); break; }

                        if (scope.outermostScope.DefaultNumberType == DefaultNumberType.Float && float.TryParse(node.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var defaultFloat))
                        { result = Expression.Constant(defaultFloat); break; }

                        if (scope.outermostScope.DefaultNumberType == DefaultNumberType.Double && double.TryParse(node.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var defaultDouble))
                        { result = Expression.Constant(defaultDouble); break; }

                        if (scope.outermostScope.DefaultNumberType == DefaultNumberType.Decimal && decimal.TryParse(node.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var defaultDecimal))
                        { result = Expression.Constant(defaultDecimal); break; }
                    }

                    // C# ladder for unsuffixed decimal integers: int, uint, long, ulong in that
                    // order, so 2147483648 becomes uint and 4294967296 becomes long. U, L and UL
                    // suffixes skip the steps they exclude, as in the hexadecimal case.
                    if (noSuffix && int.TryParse(node.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var intValue))
                    { result = Expression.Constant(intValue); break; }

                    if ((noSuffix || node.Token.SuffixKind == Z.Expressions.CodeAnalysis.SyntaxKind.NumberU) && uint.TryParse(node.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var uintValue))
                    { result = Expression.Constant(uintValue); break; }

                    if ((noSuffix || node.Token.SuffixKind == Z.Expressions.CodeAnalysis.SyntaxKind.NumberL) && long.TryParse(node.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var longValue))
                    { result = Expression.Constant(longValue); break; }

                    if ((noSuffix || node.Token.SuffixKind == Z.Expressions.CodeAnalysis.SyntaxKind.NumberU || node.Token.SuffixKind == Z.Expressions.CodeAnalysis.SyntaxKind.NumberL || node.Token.SuffixKind == Z.Expressions.CodeAnalysis.SyntaxKind.NumberUL) && ulong.TryParse(node.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var ulongValue))
                    { result = Expression.Constant(ulongValue); break; }

                    // Integer digits with an F, D or M suffix become float, double or decimal, so
                    // "5m" is the decimal 5 and "5f" the float 5.
                    if (node.Token.SuffixKind == Z.Expressions.CodeAnalysis.SyntaxKind.NumberF && float.TryParse(node.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var floatValue))
                    { result = Expression.Constant(floatValue); break; }

                    if (node.Token.SuffixKind == Z.Expressions.CodeAnalysis.SyntaxKind.NumberD && double.TryParse(node.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var doubleValue))
                    { result = Expression.Constant(doubleValue); break; }

                    if (node.Token.SuffixKind == Z.Expressions.CodeAnalysis.SyntaxKind.NumberM && decimal.TryParse(node.Token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var decimalValue))
                    { result = Expression.Constant(decimalValue); break; }

                    // The same message is raised for any integer literal that no branch accepts,
                    // including an M-suffixed value too large for decimal.
                    throw ErrorMessages.CreateEvalException("Integral constant is too large", node);
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.Real:
                {
                    // Real literals carry a decimal point or an exponent; parsing allows exactly
                    // those two features and no sign.
                    var noSuffix = node.Token.SuffixKind == Z.Expressions.CodeAnalysis.SyntaxKind.None;

                    // Only the Float, Double and Decimal default types apply to real literals;
                    // with an integral default such as Int, "1.5" still falls through and becomes
                    // the double 1.5.
                    if (noSuffix && scope.outermostScope.DefaultNumberType != DefaultNumberType.None)
                    {
                        if (scope.outermostScope.DefaultNumberType == DefaultNumberType.Float && float.TryParse(node.Token.Value, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var defaultFloat))
                        { result = Expression.Constant(defaultFloat); break; }

                        if (scope.outermostScope.DefaultNumberType == DefaultNumberType.Double && double.TryParse(node.Token.Value, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var defaultDouble))
                        { result = Expression.Constant(defaultDouble); break; }

                        if (scope.outermostScope.DefaultNumberType == DefaultNumberType.Decimal && decimal.TryParse(node.Token.Value, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var defaultDecimal))
                        { result = Expression.Constant(defaultDecimal); break; }
                    }

                    if (node.Token.SuffixKind == Z.Expressions.CodeAnalysis.SyntaxKind.NumberF && float.TryParse(node.Token.Value, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var floatValue))
                    { result = Expression.Constant(floatValue); break; }

                    // Without a suffix a real literal is a double, as in C#; F selects float and M
                    // decimal, so "1.5m" gives the decimal 1.5.
                    if ((noSuffix || node.Token.SuffixKind == Z.Expressions.CodeAnalysis.SyntaxKind.NumberD) && double.TryParse(node.Token.Value, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var doubleValue))
                    { result = Expression.Constant(doubleValue); break; }

                    if (node.Token.SuffixKind == Z.Expressions.CodeAnalysis.SyntaxKind.NumberM && decimal.TryParse(node.Token.Value, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var decimalValue))
                    { result = Expression.Constant(decimalValue); break; }

                    throw ErrorMessages.CreateEvalException("Integral constant is too large", node);
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.FalseKeyword:
                result = Expression.Constant(false);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.NullKeyword:
                result = Expression.Constant(null);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.TrueKeyword:
                result = Expression.Constant(true);
                break;
            // Type keywords become constants whose value is a Type. Expression.Constant(object)
            // takes its static type from the value's runtime type, a runtime subclass of Type
            // rather than typeof(Type) itself; the member and method access cases use that
            // difference to treat int.MaxValue as a static access, while typeof(int) yields a
            // constant typed exactly Type.
            case Z.Expressions.CodeAnalysis.SyntaxKind.BoolKeyword:
                result = Expression.Constant(typeof(bool));
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.ByteKeyword:
                result = Expression.Constant(typeof(byte));
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.CharKeyword:
                result = Expression.Constant(typeof(char));
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.DecimalKeyword:
                result = Expression.Constant(typeof(decimal));
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.DoubleKeyword:
                result = Expression.Constant(typeof(double));
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.FloatKeyword:
                result = Expression.Constant(typeof(float));
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.IntKeyword:
                result = Expression.Constant(typeof(int));
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.LongKeyword:
                result = Expression.Constant(typeof(long));
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.ObjectKeyword:
                result = Expression.Constant(typeof(object));
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.SByteKeyword:
                result = Expression.Constant(typeof(sbyte));
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.ShortKeyword:
                result = Expression.Constant(typeof(short));
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.StringKeyword:
                result = Expression.Constant(typeof(string));
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.UIntKeyword:
                result = Expression.Constant(typeof(uint));
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.ULongKeyword:
                result = Expression.Constant(typeof(ulong));
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.UShortKeyword:
                result = Expression.Constant(typeof(ushort));
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.VoidKeyword:
                result = Expression.Constant(typeof(void));
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.AsKeyword:
                {
                    // as: the target type comes from node.Body and LowerTypeOperation applies
                    // Expression.TypeAs to the operand; Expression.TypeAs refuses a value-type
                    // target other than Nullable<T>.
                    var asType = ResolveTypeNode(scope, node.Body, false);
                    result = LowerTypeOperation(scope, node, asType, Expression.TypeAs);
                    break;
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.AwaitKeyword:
                {
                    // await is lowered to operand.GetAwaiter().GetResult(), which waits for the
                    // result in place instead of suspending; for a Task<int> operand the
                    // expression type becomes int.
                    result = BuildExpression(scope, node.Target, null, false);
                    ErrorMessages.RequireExpression(result, node.Target);
                    // Type.GetMethod finds only an instance GetAwaiter declared on the operand's
                    // type, not an extension method; without one the null MethodInfo makes
                    // Expression.Call throw.
                    var getAwaiter = result.Type.GetMethod("GetAwaiter");
                    result = Expression.Call(result, getAwaiter);
                    var getResult = result.Type.GetMethod("GetResult");
                    result = Expression.Call(result, getResult);
                    break;
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.BreakKeyword:
                result = Expression.Break(scope.GetBreakLabel(null));
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.CheckedKeyword:
                // checked(expr) form: the overflow mode of the current scope is switched only
                // while the inner expression is built, so operators inside it pick their checked
                // variants, and the previous mode is put back afterwards.
                if (node.Condition != null)
                {
                    var previousMode = scope.scopeKind;
                    scope.scopeKind = OverflowMode.Checked;
                    result = BuildExpression(scope, node.Condition, null, false);
                    scope.scopeKind = previousMode;
                    break;
                }
                // checked { ... } block form: the statements are built in a child scope whose kind
                // is Checked, so the mode stays with that block and the current scope is
                // untouched.
                result = CreateExpressionBody(scope.CreateChildScopeOfKind(OverflowMode.Checked), node.Target, null, true);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.ConstKeyword:
                // isBuildingConst is set to true while the const body is built and then reset to
                // false. The const body is otherwise lowered like the node it wraps.
                scope.isBuildingConst = true;
                result = BuildExpression(scope, node.Body, instance, isStatement);
                scope.isBuildingConst = false;
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.ContinueKeyword:
                result = Expression.Continue(scope.GetContinueLabel(null));
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.DefaultKeyword:
                // default(T) produces the zero or null value of the resolved type, such as 0 for
                // int.
                result = Expression.Default(ResolveTypeNode(scope, node.Condition, false));
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.DoKeyword:
                {
                    // do-while: the loop scope owns the break and continue labels. AddLoopGuard
                    // receives the enclosing scope and the loop scope before the body's statements
                    // are added, as in every loop case here.
                    var loopScope = scope.CreateChildScope(true, true);
                    AddLoopGuard(scope, loopScope);
                    BuildExpression(loopScope, node.Target, null, true);
                    // A continue label is emitted only if the body used continue; it sits after
                    // the body and before the test, so continue still evaluates the condition.
                    if (loopScope.IsContinueLabelCreated())
                        loopScope.Expressions.Add(Expression.Label(loopScope.GetContinueLabel(null)));
                    // The test runs at the end of each pass: true yields an empty step and the
                    // loop repeats, false breaks out. The condition is built in the enclosing
                    // scope, not in the loop scope.
                    var condition = Expression.IfThenElse(BuildExpression(scope, node.Condition, null, false), Expression.Empty(), Expression.Break(loopScope.GetBreakLabel(null)));
                    loopScope.Expressions.Add(condition);
                    // The break label handed to Expression.Loop marks the point after the loop,
                    // where both break statements and a false condition land.
                    result = Expression.Loop(loopScope.CreateBody(false, null), loopScope.GetBreakLabel(null));
                    break;
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.ElseKeyword:
                // else: the branch's statements are built straight into the current scope as
                // statements; handled is set because result is not an expression to append.
                BuildExpression(scope, node.Target, null, true);
                handled = true;
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.ForKeyword:
                {
                    // for: forScope holds the initializer's variables so the test, increment and
                    // body see them but code after the loop does not. Condition.Arguments holds
                    // initializer, test and an optional increment, so at least two entries are
                    // read.
                    var forScope = scope.CreateChildScope(false, false);
                    var initializer = BuildExpression(forScope, node.Condition.Arguments[0], null, false);
                    var loopScope = forScope.CreateChildScope(true, true);
                    AddLoopGuard(scope, loopScope);
                    // Test and increment are built in the loop scope; when there is no third
                    // argument the increment is Expression.Empty().
                    var test = BuildExpression(loopScope, node.Condition.Arguments[1], null, false);
                    var increment = node.Condition.Arguments.Count == 3 ? BuildExpression(loopScope, node.Condition.Arguments[2], null, false) : Expression.Empty();
                    BuildExpression(loopScope, node.Target, null, true);
                    // The continue label, if used, is placed after the body and before the
                    // increment, so continue still runs the increment, as C# does; the increment
                    // is appended last in each pass.
                    if (loopScope.IsContinueLabelCreated())
                        loopScope.Expressions.Add(Expression.Label(loopScope.GetContinueLabel(null)));
                    loopScope.Expressions.Add(increment);
                    var body = loopScope.CreateBody(false, null);
                    Expression exit = Expression.Break(loopScope.GetBreakLabel(null));
                    // Each pass runs the body only while the test is true and otherwise breaks; a
                    // null test, as for an empty condition, repeats the body until an explicit
                    // break.
                    Expression loop = Expression.Loop(test != null ? Expression.IfThenElse(test, body, exit) : body, loopScope.GetBreakLabel(null));
                    // The initializer runs once before the loop; both are then wrapped by forScope
                    // so its variables are declared in the resulting block.
                    result = initializer != null ? Expression.Block(initializer, loop) : loop;
                    forScope.Expressions.Add(result);
                    result = forScope.CreateBody(false, null);
                    break;
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.ForEachKeyword:
                {
                    // foreach: the collection is node.Condition.Arguments[0].Operand.Body. A range
                    // literal such as 1..3 builds as a Block of constants, whose value alone would
                    // be only its last item, so it is turned into a List<int> initialised with 1,
                    // 2 and 3 that the loop can enumerate.
                    var foreachScope = scope.CreateChildScope(false, false);
                    var collection = default(Expression);
                    if (node.Condition.Arguments[0].Operand.Body != null && node.Condition.Arguments[0].Operand.Body.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.RangeArrayExpression)
                    {
                        var range = BuildExpression(foreachScope, node.Condition.Arguments[0].Operand.Body, null, false);

                        // Only a range whose items are all constants is turned into a list;
                        // elementType is the Block's type, which is the type of its last item, int
                        // for ranges.
                        if (range is BlockExpression && ((BlockExpression)range).Expressions != null
                            && ((BlockExpression)range).Expressions.All(x => x.NodeType == ExpressionType.Constant))
                        {
                            var values = ((BlockExpression)range).Expressions;
                            var elementType = ((BlockExpression)range).Type;
                            collection = Expression.ListInit(Expression.New(typeof(List<>).MakeGenericType(new Type[] { elementType }).GetConstructor(new Type[] { })), values);
                        }
                        else
                            collection = range;
                    }
                    else
                        collection = BuildExpression(foreachScope, node.Condition.Arguments[0].Operand.Body, null, false);

                    ErrorMessages.RequireExpression(collection, node);
                    // The enumerator method is looked up on the collection's static type, falling
                    // back to the non-generic IEnumerable.GetEnumerator. Type.GetMethod does not
                    // search inherited interfaces, so for a collection typed as IList<int> the
                    // fallback is used and Current is object.
                    var getEnumerator = collection.Type.GetMethod("GetEnumerator");
                    if (getEnumerator == null)
                        getEnumerator = typeof(System.Collections.IEnumerable).GetMethod("GetEnumerator");

                    // A collection typed object is cast to IEnumerable so the fallback method can
                    // be called on it; a value that is not enumerable fails at that cast when the
                    // code runs.
                    if (collection.Type == typeof(object))
                        collection = Expression.Convert(collection, typeof(System.Collections.IEnumerable));

                    var enumeratorCall = Expression.Call(collection, getEnumerator);
                    // The enumerator is stored once, before the loop, in a variable of the call's
                    // return type, and MoveNext and Current are read from that variable on every
                    // pass.
                    var enumerator = foreachScope.CreateVariable(enumeratorCall.Type);
                    foreachScope.Expressions.Add(Expression.Assign(enumerator, enumeratorCall));
                    // When the enumerator type is an interface such as IEnumerator<T>, MoveNext is
                    // declared on the non-generic IEnumerator and GetMethod on the generic
                    // interface misses it, hence this second lookup.
                    var moveNextMethod = enumeratorCall.Type.GetMethod("MoveNext");
                    if (moveNextMethod == null)
                    {
                        if (typeof(System.Collections.IEnumerator).IsAssignableFrom(enumeratorCall.Type))
                            moveNextMethod = typeof(System.Collections.IEnumerator).GetMethod("MoveNext");
                    }

                    var moveNext = Expression.Call(enumerator, moveNextMethod);
                    // Current is read with GetProperty on the same type; for IEnumerator<T> this
                    // finds the typed Current, for IEnumerator it is object.
                    var currentProperty = enumeratorCall.Type.GetProperty("Current");
                    var current = Expression.Property(enumerator, currentProperty);
                    // With "var" the item takes Current's type; otherwise the written type is
                    // resolved. The item variable is named by the declaration's token and lives in
                    // foreachScope.
                    var itemType = node.Condition.Arguments[0].Operand.Expression.Expression.Token.Value == "var" ? current.Type : ResolveTypeNode(foreachScope, node.Condition.Arguments[0].Operand.Expression.Expression, false);
                    var item = foreachScope.CreateVariable(itemType, node.Condition.Arguments[0].Operand.Expression.Token.Value);
                    var bodyScope = foreachScope.CreateChildScope(true, true);
                    AddLoopGuard(scope, bodyScope);
                    // A written item type that differs from Current's type is reached through
                    // Expression.Convert, so foreach (int x in list) over an object-typed Current
                    // unboxes each element to int.
                    var assignItem = item.Type != current.Type ? Expression.Assign(item, Expression.Convert(current, item.Type)) : Expression.Assign(item, current);
                    bodyScope.Expressions.Add(assignItem);
                    BuildExpression(bodyScope, node.Target, null, true);
                    var body = bodyScope.CreateBody(false, null);
                    var exit = Expression.Break(bodyScope.GetBreakLabel(null));
                    // Each pass calls MoveNext: true runs the item assignment and body, false
                    // breaks. A continue label, when the body used one, is given to
                    // Expression.Loop, which places it at the loop start so continue goes straight
                    // to the next MoveNext.
                    var step = Expression.IfThenElse(moveNext, body, exit);
                    result = bodyScope.IsContinueLabelCreated() ? Expression.Loop(step, bodyScope.GetBreakLabel(null), bodyScope.GetContinueLabel(null)) : Expression.Loop(step, bodyScope.GetBreakLabel(null));
                    foreachScope.Expressions.Add(result);
                    result = foreachScope.CreateBody(false, null);
                    break;
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.GotoKeyword:
                // goto looks the label up by name and creates it if absent, so a goto may come
                // before the label statement that the ColonToken case declares under the same
                // name.
                result = Expression.Goto(scope.FindOrCreateLabel(node.Body.Token.Value));
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.IfKeyword:
                {
                    // if: an object-typed test is converted to bool, which unboxes at run time and
                    // throws if the value is not a bool. The then and else branches each get their
                    // own child scope, so variables declared in a branch stay inside it.
                    var test = BuildExpression(scope, node.Condition, null, false);

                    if (test != null)
                        if (test.Type == typeof(object))
                            test = Expression.Convert(test, typeof(bool));

                    var thenScope = scope.CreateChildScope(false, false);
                    BuildExpression(thenScope, node.Target, null, true);

                    if (node.Body != null)
                    {
                        var elseScope = scope.CreateChildScope(false, false);
                        BuildExpression(elseScope, node.Body, null, true);
                        result = Expression.IfThenElse(test, thenScope.CreateBody(false, null), elseScope.CreateBody(false, null));
                        break;
                    }
                    result = Expression.IfThen(test, thenScope.CreateBody(false, null));
                    break;
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.IsKeyword:
            case Z.Expressions.CodeAnalysis.SyntaxKind.IsNotKeyword:
                {
                    // is / is not: the right side is first tried as a type, with any resolution
                    // error swallowed. A type gives a TypeIs test, negated with IsFalse for is
                    // not, so "x is string" is a type test.
                    var checkedType = default(Type);
                    try
                    {
                        checkedType = ResolveTypeNode(scope, node.Body, false);
                    }
                    catch { }

                    if (checkedType != null)
                    {
                        if (node.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.IsNotKeyword)
                        {
                            result = Expression.IsFalse(LowerTypeOperation(scope, node, checkedType, Expression.TypeIs));
                            break;
                        }
                        result = LowerTypeOperation(scope, node, checkedType, Expression.TypeIs);
                        break;
                    }

                    // No type came back: the right side is treated as a value and compared through
                    // the binary overload, NotEqual for is not and Equal for is, so "x is null"
                    // becomes x == null.
                    if (node.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.IsNotKeyword)
                    {
                        result = BuildExpression(scope, node, Expression.NotEqual);
                        break;
                    }

                    result = BuildExpression(scope, node, Expression.Equal);
                    break;
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.NameofKeyword:
                {
                    // nameof takes exactly one argument; zero or several raise an error.
                    if (node.Condition.Arguments.Count == 0 || node.Condition.Arguments.Count > 1)
                        throw ErrorMessages.CreateEvalException("Oops! The 'nameof' keyword requires exactly one argument.", node);

                    var argument = node.Condition.Arguments[0];
                    // A simple name yields its own text, so nameof(count) is the constant "count".
                    if (argument.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.Literal)
                    {
                        result = Expression.Constant(argument.Token.Value);
                        break;
                    }

                    // For a dotted chain the head name is the start; if any access step is not a
                    // generic type expression, the name becomes the last step's target, so
                    // nameof(a.b.c) gives "c". Other argument kinds are rejected below.
                    if (argument.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.UnaryContainer)
                    {
                        var name = argument.Target.Token.Value;
                        foreach (var part in argument.Body.Arguments)
                        {
                            if (part.Kind != Z.Expressions.CodeAnalysis.SyntaxKind.GenericTypeExpression)
                                name = argument.Body.Arguments.Last().Target.Token.Value;
                        }
                        result = Expression.Constant(name);
                        break;
                    }

                    throw ErrorMessages.CreateEvalException($"Oops! The 'nameof' keyword use un unsupported SyntaxKind: '{argument.Kind}'", node);
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.NewKeyword:
                result = CreateNewExpression(scope, node);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.ReturnKeyword:
                // return with a value: GetOrCreateReturnLabel is asked with the value's type, and
                // the value is then converted to whatever type the returned label has, so every
                // return into the same label carries one type.
                if (node.Target != null)
                {
                    var returnValue = BuildExpression(scope, node.Target, null, false);

                    ErrorMessages.RequireExpression(returnValue, node.Target);

                    var returnLabel = scope.GetOrCreateReturnLabel(returnValue.Type ?? typeof(object));
                    var returnType = returnLabel.Type;
                    returnValue = ConvertExpression(returnValue, returnType);
                    result = Expression.Return(returnLabel, returnValue);
                    break;
                }
                // A bare return jumps to the label from EnsureAnyReturnLabel without a value.
                result = Expression.Return(scope.EnsureAnyReturnLabel());
                break;

            case Z.Expressions.CodeAnalysis.SyntaxKind.SizeOfKeyword:
                // sizeof is answered at build time from the resolved type's TypeCode with C#'s
                // fixed sizes: bool, sbyte and byte 1; char and the 16-bit integers 2; int, uint
                // and float 4; long, ulong and double 8; decimal 16.
                switch (ReflectionHelper.GetTypeCodeOf(ResolveTypeNode(scope, node.Condition, false)))
                {
                    case TypeCode.Boolean:
                        result = Expression.Constant(1);
                        break;

                    case TypeCode.Char:
                        result = Expression.Constant(2);
                        break;

                    case TypeCode.SByte:
                        result = Expression.Constant(1);
                        break;

                    case TypeCode.Byte:
                        result = Expression.Constant(1);
                        break;

                    case TypeCode.Int16:
                        result = Expression.Constant(2);
                        break;

                    case TypeCode.UInt16:
                        result = Expression.Constant(2);
                        break;

                    case TypeCode.Int32:
                        result = Expression.Constant(4);
                        break;

                    case TypeCode.UInt32:
                        result = Expression.Constant(4);
                        break;

                    case TypeCode.Int64:
                        result = Expression.Constant(8);
                        break;

                    case TypeCode.UInt64:
                        result = Expression.Constant(8);
                        break;

                    case TypeCode.Single:
                        result = Expression.Constant(4);
                        break;

                    case TypeCode.Double:
                        result = Expression.Constant(8);
                        break;

                    case TypeCode.Decimal:
                        result = Expression.Constant(16);
                        break;

                    // Any other type code, such as Object for structs and classes or String, is
                    // refused with an error.
                    default:
                        throw ErrorMessages.CreateErrorWithContext("Cannot take the size of a variable of a managed type {0}", node);
                }
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.SwitchKeyword:
                {
                    // switch: the break label of switchScope is placed right after the Switch
                    // expression, so a break inside a case body leaves the switch. The switch
                    // value, case bodies and test values are all built in that scope.
                    var switchScope = scope.CreateChildScope(true, false);
                    var switchValue = BuildExpression(switchScope, node.Condition, null, false);
                    var defaultBody = default(Expression);
                    var cases = new List<SwitchCase>();
                    // Each case node's Target is its body and its Arguments are the case labels,
                    // whose Target holds the test value, so several labels share one body.
                    foreach (var caseNode in node.Arguments)
                    {
                        var caseBody = BuildExpression(switchScope, caseNode.Target, null, false);
                        var testValues = caseNode.Arguments.Select(x => BuildExpression(switchScope, x.Target, null, false));
                        var switchCase = Expression.SwitchCase(caseBody, testValues);
                        cases.Add(switchCase);
                    }
                    // node.Body, when present, is the default section; a null default leaves
                    // Expression.Switch without one.
                    if (node.Body != null)
                        defaultBody = BuildExpression(switchScope, node.Body, null, false);

                    switchScope.Expressions.Add(Expression.Switch(switchValue, defaultBody, cases.ToArray()));

                    switchScope.Expressions.Add(Expression.Label(switchScope.GetBreakLabel(null)));
                    result = switchScope.CreateBody(false, null);
                    break;
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.ThrowKeyword:
                // throw with an operand throws that value; a bare throw becomes Rethrow, which
                // Expression accepts only inside a catch body.
                if (node.Target != null)
                {
                    result = Expression.Throw(BuildExpression(scope, node.Target, null, false));
                    break;
                }
                result = Expression.Rethrow();
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.TryKeyword:
                {
                    // try: the protected body is built in its own scope first, because each catch
                    // and finally body is later created with tryBody.Type as its required type.
                    var tryScope = scope.CreateChildScope(false, false);
                    BuildExpression(tryScope, node.Target, null, true);
                    var tryBody = tryScope.CreateBody(false, null);
                    var hasCatch = node.Arguments != null && node.Arguments.Count != 0;
                    var catches = new List<CatchBlock>();
                    if (hasCatch)
                        foreach (var catchNode in node.Arguments)
                        {
                            ParameterExpression exceptionParameter = null;
                            var exceptionType = default(Type);
                            // The catch's exception type comes from its condition: an argument
                            // with a type part ("Exception ex") resolves that part; a lone
                            // argument ("Exception") is itself the type; any other non-empty list
                            // resolves the whole condition. No condition or an empty one leaves
                            // the type null, meaning catch-all.
                            if (catchNode.Condition != null)
                            {
                                if (catchNode.Condition.Arguments.Count > 0 && catchNode.Condition.Arguments[0].Expression != null)
                                    exceptionType = ResolveTypeNode(scope, catchNode.Condition.Arguments[0].Expression, false);
                                else if (catchNode.Condition.Arguments.Count > 0 && catchNode.Condition.Arguments.Count == 1)
                                    exceptionType = ResolveTypeNode(scope, catchNode.Condition.Arguments[0], false);
                                else if (catchNode.Condition.Arguments.Count != 0)
                                    exceptionType = ResolveTypeNode(scope, catchNode.Condition, false);
                                else
                                    exceptionType = null;
                            }

                            var catchScope = scope.CreateChildScope(false, false);
                            if (exceptionType != null)
                            {
                                // A named catch variable is declared as an inner parameter of the
                                // catch scope under that name so the body can use it; without a
                                // name an unnamed parameter of the exception type is still
                                // created.
                                var exceptionName = catchNode.Condition.Arguments[0].Token?.Value;
                                if (!String.IsNullOrEmpty(exceptionName))
                                {
                                    exceptionParameter = catchScope.CreateInnerParameter(exceptionType, catchNode.Condition.Arguments[0].Token.Value);
                                }
                                else
                                { exceptionParameter = catchScope.CreateInnerParameter(exceptionType); }
                            }
                            BuildExpression(catchScope, catchNode.Target, null, true);
                            // Expression.TryCatch requires each handler body to match the try
                            // body's type, so the catch body is created with tryBody.Type. A null
                            // exception type becomes a catch of System.Exception with no variable.
                            var catchBody = catchScope.CreateBody(false, tryBody.Type);
                            if (exceptionType == null)
                                catches.Add(Expression.Catch(typeof(Exception), catchBody));
                            else catches.Add(Expression.Catch(exceptionParameter, catchBody));
                        }

                    var hasFinally = node.Body != null;
                    var finallyBody = default(Expression);
                    if (hasFinally)
                    {
                        var finallyScope = scope.CreateChildScope(false, false);
                        BuildExpression(finallyScope, node.Body.Target, null, true);
                        // A return statement placed directly in the finally block is rejected, as
                        // C# forbids leaving a finally clause.
                        if (finallyScope.Expressions.Any(x => x.NodeType == ExpressionType.Goto && ((GotoExpression)x).Kind == GotoExpressionKind.Return))
                            throw ErrorMessages.CreateEvalException("Control cannot leave the body of a finally clause", node);
                        finallyBody = finallyScope.CreateBody(false, tryBody.Type);
                    }
                    // Catch only gives TryCatch, finally only gives TryFinally, and both give
                    // TryCatchFinally. A try with neither also reaches TryCatchFinally, with no
                    // handlers and no finally, which Expression rejects.
                    if (hasCatch)
                    {
                        if (!hasFinally)
                        {
                            result = Expression.TryCatch(tryBody, catches.ToArray());
                            break;
                        }
                    }
                    if (!hasCatch && hasFinally)
                    {
                        result = Expression.TryFinally(tryBody, finallyBody);
                        break;
                    }
                    result = Expression.TryCatchFinally(tryBody, finallyBody, catches.ToArray());
                    break;
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.TypeOfKeyword:
                // typeof(T) is a constant explicitly typed System.Type, unlike a bare type name
                // whose constant has the runtime Type subclass as its static type; member access
                // on it therefore reads members of Type, so typeof(int).Name is "Int32".
                result = Expression.Constant(ResolveTypeNode(scope, node.Condition, true), typeof(Type));
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.DefinedKeyword:
                {
                    // defined(expr) is decided at build time: true when the inner node builds to a
                    // non-null expression that IsDynamicOrObject does not flag, false when it is
                    // null, flagged, or building throws. The built expression is discarded and
                    // only the bool constant remains.
                    var definedValue = default(Expression);
                    var isDefined = default(bool);
                    try
                    {
                        definedValue = BuildExpression(scope, node.Condition, null, false);
                        isDefined = definedValue != null && !IsDynamicOrObject(definedValue);
                    }
                    catch
                    {
                        isDefined = false;
                    }
                    result = Expression.Constant(isDefined);
                    break;
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.UncheckedKeyword:
                // unchecked mirrors checked: the expression form switches scopeKind to Unchecked
                // while building and restores it, the block form builds in an Unchecked child
                // scope.
                if (node.Condition != null)
                {
                    var previousMode = scope.scopeKind;
                    scope.scopeKind = OverflowMode.Unchecked;
                    result = BuildExpression(scope, node.Condition, null, false);

                    scope.scopeKind = previousMode;
                    break;
                }
                result = CreateExpressionBody(scope.CreateChildScopeOfKind(OverflowMode.Unchecked), node.Target, null, true);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.UsingKeyword:
                {
                    // using: resource and body are built in usingScope so a declared resource
                    // variable is visible in the body. The body runs inside try/finally with
                    // Dispose called in the finally, looked up by name with no parameters on the
                    // resource's static type.
                    var usingScope = scope.CreateChildScope(false, false);
                    var resource = BuildExpression(usingScope, node.Condition, null, false);
                    var body = BuildExpression(usingScope, node.Target, null, false);

                    ErrorMessages.RequireExpression(resource, node.Condition);

                    // For a declaration such as "var r = new X()" the assignment runs first and
                    // Dispose is called on the assigned variable r; otherwise Dispose is called on
                    // the resource expression itself.
                    if (resource.NodeType == ExpressionType.Assign)
                    {
                        var dispose = Expression.Call(((BinaryExpression)resource).Left, "Dispose", Type.EmptyTypes);
                        var tryFinally = Expression.TryFinally(body, dispose);

                        usingScope.Expressions.Add(Expression.Block(resource, tryFinally));
                    }
                    else
                    {
                        var dispose = Expression.Call(resource, "Dispose", Type.EmptyTypes);
                        var tryFinally = Expression.TryFinally(body, dispose);

                        usingScope.Expressions.Add(Expression.Block(tryFinally));
                    }
                    result = usingScope.CreateBody(false, null);
                    break;
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.WhileKeyword:
                {
                    // while: the test is built once, before the body, and checked at the top of
                    // each pass; false breaks to the loop's break label.
                    var loopScope = scope.CreateChildScope(true, true);
                    AddLoopGuard(scope, loopScope);
                    Expression exit = Expression.Break(loopScope.GetBreakLabel(null));
                    var test = BuildExpression(scope, node.Condition, null, false);
                    BuildExpression(loopScope, node.Target, null, true);
                    var body = loopScope.CreateBody(false, null);
                    var step = Expression.IfThenElse(test, body, exit);
                    // The continue label, when created, is handed to Expression.Loop, which places
                    // it at the loop start, so continue re-evaluates the test.
                    result = loopScope.IsContinueLabelCreated() ? Expression.Loop(step, loopScope.GetBreakLabel(null), loopScope.GetContinueLabel(null)) : Expression.Loop(step, loopScope.GetBreakLabel(null));
                    break;
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.AddAssignmentExpression:
                {
                    // += builds both sides first because the string path below needs them; other
                    // types go through the binary overload.
                    var left = BuildExpression(scope, node.Expression, null, false);
                    var right = BuildExpression(scope, node.Body, null, false);
                    ErrorMessages.RequireExpression(left, node.Expression);
                    // string += : a constant right side is turned into its string form at build
                    // time, any other side that is not a string is passed through ToStringSafe,
                    // and the result is joined through StringConcatMethod.
                    if (left.Type == typeof(string))
                    {
                        if (right is ConstantExpression)
                            right = Expression.Constant((right as ConstantExpression).Value.ToString());
                        ErrorMessages.RequireExpression(right, node.Body);
                        // Example: s += 5 turns the constant into "5"; s += n for an int variable
                        // n becomes an AddAssign through StringConcatMethod with
                        // ToStringSafe((object)n) as the right side.
                        if (right.Type != typeof(string))
                            right = Expression.Call(Z.Expressions.CodeCompiler.CSharp.Helper.InternalPublicMethod.GetToStringSafeMethodInfo, Expression.Convert(right, typeof(object)));

                        result = Expression.AddAssign(left, right, StringConcatMethod);
                        break;
                    }
                    // An event on the left, whose runtime type name is RuntimeEventInfo, is
                    // rejected with an error instead of being lowered.
                    if (left.Type.Name == "RuntimeEventInfo")
                        throw ErrorMessages.CreateEvalException("Oops! something is not yet supported.Contact our support team for more information or if you believe it's an error on our part: info@vendor.example", node.Expression);
                    // IsChecked selects the overflow-checked operator variants. The same
                    // choice is made for -=, *=, +, -, * and unary minus.
                    result = scope.IsChecked ? BuildExpression(scope, node, Expression.AddAssignChecked) : BuildExpression(scope, node, Expression.AddAssign);
                    break;
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.AndAssignmentExpression:
                // &=, /=, %= and |= have no checked variant and go straight to the binary overload
                // with the matching Expression factory.
                result = BuildExpression(scope, node, Expression.AndAssign);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.DivideAssignmentExpression:
                result = BuildExpression(scope, node, Expression.DivideAssign);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.ExclusiveOrAssignmentExpression:
                // With UseCaretForExponent, ^= means exponentiation: the node's kind is rewritten
                // to ExponentAssignmentExpression and the method runs again, so x ^= 2 squares x.
                // The rewrite stays on the node.
                if (scope.outermostScope.UseCaretForExponent)
                {
                    node.Kind = Z.Expressions.CodeAnalysis.SyntaxKind.ExponentAssignmentExpression;
                    result = BuildExpression(scope, node, instance, isStatement);
                    break;
                }
                result = BuildExpression(scope, node, Expression.ExclusiveOrAssign);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.LeftShiftAssignmentExpression:
                // Shift assignments go through BuildShiftExpression instead of the general binary
                // overload, as do << and >> below.
                result = BuildShiftExpression(scope, node, Expression.LeftShiftAssign);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.ModuloAssignmentExpression:
                result = BuildExpression(scope, node, Expression.ModuloAssign);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.MultiplyAssignmentExpression:
                result = scope.IsChecked ? BuildExpression(scope, node, Expression.MultiplyAssignChecked) : BuildExpression(scope, node, Expression.MultiplyAssign);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.OrAssignmentExpression:
                result = BuildExpression(scope, node, Expression.OrAssign);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.RightShiftAssignmentExpression:
                result = BuildShiftExpression(scope, node, Expression.RightShiftAssign);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.SimpleAssignmentExpression:
                // Plain = is lowered by CreateAssignment from the whole node.
                result = CreateAssignment(scope, node);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.SubtractAssignmentExpression:
                result = scope.IsChecked ? BuildExpression(scope, node, Expression.SubtractAssignChecked) : BuildExpression(scope, node, Expression.SubtractAssign);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.CoalesceExpression:
                {
                    // ??: the null test uses the left value as built; then for a Nullable<T> the
                    // result side reads .Value so the expression has type T, and the right side is
                    // converted to that type. Example: int? a ?? 0 becomes a != null ? a.Value :
                    // 0, typed int.
                    var left = BuildExpression(scope, node.Expression, null, false);
                    var right = BuildExpression(scope, node.Body, null, false);
                    ErrorMessages.RequireExpression(left, node.Expression);
                    ErrorMessages.RequireExpression(right, node.Body);

                    var hasValue = Expression.NotEqual(left, Expression.Constant(null));
                    if (ReflectionHelper.IsGenericInstance(left.Type))
                        if (left.Type.GetGenericTypeDefinition() == typeof(Nullable<>))
                        {
                            var valueProperty = left.Type.GetProperty("Value");
                            left = Expression.Property(left, valueProperty);
                        }
                    if (left.Type != right.Type)
                        right = Expression.Convert(right, left.Type);
                    result = Expression.Condition(hasValue, left, right);
                    break;
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.ConditionalExpression:
                {
                    // ?: both branches must share a type. When they differ, GetCommonNumericType
                    // picks the target and the other branch is converted to it; a branch that is a
                    // throw is instead rebuilt as a Throw typed like the other branch, so "x ?
                    // throw e : 5" has type int.
                    var test = BuildExpression(scope, node.Expression, null, false);
                    var whenTrue = BuildExpression(scope, node.Body.Expression, null, false);
                    var whenFalse = BuildExpression(scope, node.Body.Body, null, false);
                    ErrorMessages.RequireExpression(test, node.Expression);
                    ErrorMessages.RequireExpression(whenTrue, node.Body.Expression);
                    ErrorMessages.RequireExpression(whenFalse, node.Body.Body);

                    if (whenTrue.Type != whenFalse.Type)
                    {
                        var commonType = GetCommonNumericType(whenTrue.Type, whenFalse.Type);
                        if (whenTrue.Type != commonType)
                        {
                            if (node.Body.Expression.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.ThrowKeyword)
                                whenTrue = Expression.Throw(((UnaryExpression)whenTrue).Operand, whenFalse.Type);
                            else if (node.Body.Body.Kind != Z.Expressions.CodeAnalysis.SyntaxKind.ThrowKeyword)
                                whenTrue = Expression.Convert(whenTrue, commonType);
                        }
                        if (whenFalse.Type != commonType)
                        {
                            if (node.Body.Body.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.ThrowKeyword)
                                whenFalse = Expression.Throw(((UnaryExpression)whenFalse).Operand, whenTrue.Type);
                            else if (node.Body.Expression.Kind != Z.Expressions.CodeAnalysis.SyntaxKind.ThrowKeyword)
                                whenFalse = Expression.Convert(whenFalse, commonType);
                        }
                    }
                    // A non-bool test, such as an object holding a bool, is converted to bool
                    // before the Condition is built.
                    if (test.Type != typeof(bool))
                        test = Expression.Convert(test, typeof(bool));
                    result = Expression.Condition(test, whenTrue, whenFalse);
                    break;
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.LogicalOrExpression:
                // || and && map to OrElse and AndAlso, which evaluate the right side only when
                // needed; | and & map to the non-short-circuit Or and And.
                result = BuildExpression(scope, node, Expression.OrElse);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.LogicalAndExpression:
                result = BuildExpression(scope, node, Expression.AndAlso);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.BitwiseOrExpression:
                result = BuildExpression(scope, node, Expression.Or);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.ExclusiveOrExpression:
                // With UseCaretForExponent, ^ becomes exponentiation through a kind rewrite and a
                // second pass: 2 ^ 3 gives 8 instead of the XOR result 1.
                if (scope.outermostScope.UseCaretForExponent)
                {
                    node.Kind = Z.Expressions.CodeAnalysis.SyntaxKind.ExponentExpression;
                    result = BuildExpression(scope, node, instance, isStatement);
                    break;
                }

                result = BuildExpression(scope, node, Expression.ExclusiveOr);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.BitwiseAndExpression:
                result = BuildExpression(scope, node, Expression.And);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.EqualsExpression:
                // Equality and comparison operators go through the same binary overload with their
                // Expression factory.
                result = BuildExpression(scope, node, Expression.Equal);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.NotEqualsExpression:
                result = BuildExpression(scope, node, Expression.NotEqual);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.LessThanExpression:
                result = BuildExpression(scope, node, Expression.LessThan);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.LessThanOrEqualExpression:
                result = BuildExpression(scope, node, Expression.LessThanOrEqual);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.GreaterThanExpression:
                result = BuildExpression(scope, node, Expression.GreaterThan);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.GreaterThanOrEqualExpression:
                result = BuildExpression(scope, node, Expression.GreaterThanOrEqual);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.LeftShiftExpression:
                result = BuildShiftExpression(scope, node, Expression.LeftShift);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.RightShiftExpression:
                result = BuildShiftExpression(scope, node, Expression.RightShift);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.AddExpression:
                {
                    // +: both operands are built once here and reused below for collection, string
                    // and numeric addition alike.
                    var left = BuildExpression(scope, node.Expression, null, false);
                    var right = BuildExpression(scope, node.Body, null, false);

                    ErrorMessages.RequireExpression(left, node.Expression);
                    ErrorMessages.RequireExpression(right, node.Body);

                    // With AllowAddSubtractOperatorToCollection, a left side whose type implements
                    // ICollection<T> makes + add the right value to that collection through
                    // AddRemoveCollection; the same check in - removes instead.
                    if (scope.outermostScope.AllowAddSubtractOperatorToCollection && left.Type.GetInterfaces().Where(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(ICollection<>)).Count() > 0)
                    {
                        result = AddRemoveCollection(left, right, node, false);
                        break;
                    }
                    // String concatenation applies when either side is a string. Two constants are
                    // folded at build time unless DisableConstantFolding is set: a null constant
                    // next to a string-typed constant gives the other constant, so "a" + null is
                    // "a", and two non-null constants go to FoldBinaryExpression.
                    if (left.Type == typeof(string) || right.Type == typeof(string))
                    {
                        var leftConstant = left as ConstantExpression;
                        var rightConstant = right as ConstantExpression;

                        if (leftConstant != null && rightConstant != null)
                            if (!scope.outermostScope.DisableConstantFolding)
                                if ((leftConstant.Value != null && rightConstant.Value != null)
                                    || (leftConstant.Value == null && rightConstant.Type == typeof(string))
                                    || (rightConstant.Value == null && leftConstant.Type == typeof(string)))
                                {
                                    if (leftConstant.Value == null)
                                    {
                                        result = rightConstant;
                                        break;
                                    }
                                    if (rightConstant.Value == null)
                                    {
                                        result = leftConstant;
                                        break;
                                    }
                                    result = FoldBinaryExpression(scope, node, leftConstant, rightConstant);
                                    break;
                                }

                        // A char constant is turned into a one-character string constant, so "x" +
                        // 'y' joins two strings. Two chars with no string side never reach here;
                        // they use numeric addition below.
                        if (leftConstant != null)
                            if (leftConstant.Type == typeof(char))
                                left = Expression.Constant(Z.Expressions.CodeCompiler.CSharp.Helper.InternalPublicMethod.ToStringSafe(leftConstant.Value));
                        if (rightConstant != null)
                            if (rightConstant.Type == typeof(char))
                                right = Expression.Constant(Z.Expressions.CodeCompiler.CSharp.Helper.InternalPublicMethod.ToStringSafe(rightConstant.Value));

                        // Any remaining non-string side is boxed and passed through ToStringSafe
                        // at run time, so "n=" + count becomes a StringConcatMethod call with "n="
                        // and ToStringSafe((object)count).
                        if (left.Type != typeof(string))
                            left = Expression.Call(Z.Expressions.CodeCompiler.CSharp.Helper.InternalPublicMethod.GetToStringSafeMethodInfo, Expression.Convert(left, typeof(object)));

                        if (right.Type != typeof(string))
                            right = Expression.Call(Z.Expressions.CodeCompiler.CSharp.Helper.InternalPublicMethod.GetToStringSafeMethodInfo, Expression.Convert(right, typeof(object)));

                        result = Expression.Call(StringConcatMethod, left, right);
                        break;
                    }
                    // Numeric + reuses the already built operands through BuildBinary, with
                    // AddChecked when the scope is checked.
                    result = scope.IsChecked ? BuildBinary(scope, node, left, right, Expression.AddChecked) : BuildBinary(scope, node, left, right, Expression.Add);
                    break;
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.SubtractExpression:
                {
                    var left = BuildExpression(scope, node.Expression, null, false);
                    var right = BuildExpression(scope, node.Body, null, false);

                    ErrorMessages.RequireExpression(left, node.Expression);
                    ErrorMessages.RequireExpression(right, node.Body);

                    if (scope.outermostScope.AllowAddSubtractOperatorToCollection && left.Type.GetInterfaces().Where(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(ICollection<>)).Count() > 0)
                    {
                        result = AddRemoveCollection(left, right, node, true);
                        break;
                    }
                    result = scope.IsChecked ? BuildExpression(scope, node, Expression.SubtractChecked) : BuildExpression(scope, node, Expression.Subtract);
                    break;
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.MultiplyExpression:
                result = scope.IsChecked ? BuildExpression(scope, node, Expression.MultiplyChecked) : BuildExpression(scope, node, Expression.Multiply);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.DivideExpression:
                result = BuildExpression(scope, node, Expression.Divide);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.ModuloExpression:
                result = BuildExpression(scope, node, Expression.Modulo);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.BitwiseNotExpression:
                result = BuildUnaryExpression(scope, node, instance, Expression.Not);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.CastExpression:
                {
                    // Cast: the operand arrives as instance, since casts are applied to the
                    // running value of an access chain. A type that does not resolve is an error.
                    var targetType = ResolveTypeNode(scope, node.Condition, true);

                    if (targetType == null)
                        throw ErrorMessages.CreateEvalException("Oops! The type was not found.", node);

                    // With dynamic resolution enabled, an object-typed operand cast to a type
                    // whose TypeCode is not Object (the primitives, string, DateTime and the like)
                    // calls DynamicCast<T> at run time; a plain Convert from object to int would
                    // be an unbox that needs the boxed value to be exactly an int.
                    if (scope.outermostScope.DisableDynamicResolution == false)
                        if (instance.Type == typeof(object))
                            if (ReflectionHelper.GetTypeCodeOf(targetType) != TypeCode.Object)
                            {
                                result = Expression.Call(typeof(ConstantFolder).GetMethod("DynamicCast", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic).MakeGenericMethod(new Type[] { targetType }), instance);
                                break;
                            }

                    // (string)'a' has no Convert between char and string, so a char constant cast
                    // to string becomes the constant "a" directly.
                    if (instance is ConstantExpression)
                        if (instance.Type == typeof(char))
                            if (targetType == typeof(string))
                                instance = Expression.Constant(new string((char)((ConstantExpression)instance).Value, 1));
                    // A non-constant operand already of the target type is reused unchanged;
                    // constants, even of the same type, and all other operands get
                    // Expression.Convert.
                    if (instance.Type == targetType && !(instance is ConstantExpression))
                        result = instance;
                    else
                        result = Expression.Convert(instance, targetType);
                    break;
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.LogicalNotExpression:
                // ! and ~ both use Expression.Not, which is a logical not for bool and a bitwise
                // complement for integral types.
                result = BuildUnaryExpression(scope, node, instance, Expression.Not);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.PreDecrementExpression:
                // Increment and decrement use the assigning forms, so the operand is written back;
                // the Post forms yield the old value, the Pre forms the new one.
                result = BuildUnaryExpression(scope, node, instance, Expression.PreDecrementAssign);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.PreIncrementExpression:
                result = BuildUnaryExpression(scope, node, instance, Expression.PreIncrementAssign);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.UnaryMinusExpression:
                result = scope.IsChecked ? BuildUnaryExpression(scope, node, instance, Expression.NegateChecked) : BuildUnaryExpression(scope, node, instance, Expression.Negate);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.UnaryPlusExpression:
                result = BuildUnaryExpression(scope, node, instance, Expression.UnaryPlus);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.PostDecrementExpression:
                result = BuildUnaryExpression(scope, node, instance, Expression.PostDecrementAssign);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.PostIncrementExpression:
                result = BuildUnaryExpression(scope, node, instance, Expression.PostIncrementAssign);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.SimpleMemberAccessExpression:
                {
                    // Member access on a constant whose value is a Type but whose static type is
                    // not typeof(Type) is a static access: such constants come from bare type
                    // names and type keywords, so Math.PI resolves PI on Math with no instance.
                    // typeof(...) constants fail this test and are treated as Type instances.
                    var typeConstant = instance as ConstantExpression;
                    if (typeConstant != null && typeConstant.Value is Type && typeConstant.Type != typeof(Type))
                    {
                        result = ResolveMember(scope, node.Target, (Type)typeConstant.Value, null, false);
                        break;
                    }

                    result = ResolveMember(scope, node.Target, instance.Type, instance, false);

                    // If the member was not found on a ?. step (the token still marks it after the
                    // kind rewrite) whose receiver is Nullable<T>, the lookup is repeated on T
                    // with the receiver converted to T, so members of TimeSpan are reachable
                    // through a TimeSpan? receiver.
                    if (result != null || node.Token.Kind != Z.Expressions.CodeAnalysis.SyntaxKind.ConditionalMemberAccessExpression)
                        break;
                    if (!instance.Type.IsGenericType)
                        break;
                    if (instance.Type.GetGenericTypeDefinition() != typeof(Nullable<>))
                        break;

                    var underlyingType = instance.Type.GetGenericArguments()[0];

                    result = ResolveMember(scope, node.Target, underlyingType, Expression.Convert(instance, underlyingType), false);
                    break;
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.MethodAccessExpression:
                {
                    // Method calls split the same way: a Type constant from a type name means a
                    // static call on that type, anything else an instance call on the receiver's
                    // type.
                    var typeConstant = instance as ConstantExpression;
                    if (typeConstant != null && typeConstant.Value is Type && typeConstant.Type != typeof(Type))
                    {
                        result = BuildMemberCall(scope, node, (Type)typeConstant.Value, null, null);
                        break;
                    }
                    result = BuildMemberCall(scope, node, instance.Type, instance, null);
                    break;
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.MethodGenericAccessExpression:
                {
                    var typeConstant = instance as ConstantExpression;
                    // Explicit generic arguments, as in Parse<int>(...), are resolved to types
                    // before the call is bound and passed to BuildMemberCall.
                    var typeArguments = node.Arguments.Select(x => ResolveTypeNode(scope, x, false)).ToList();

                    if (typeConstant != null && typeConstant.Value is Type && typeConstant.Type != typeof(Type))
                    {
                        result = BuildMemberCall(scope, node, (Type)typeConstant.Value, null, typeArguments);
                        break;
                    }
                    result = BuildMemberCall(scope, node, instance.Type, instance, typeArguments);
                    break;
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.IndexAccessExpression:
                // Arrays use BuildArrayAccess; any other receiver is treated as having an indexer.
                result = instance.Type.IsArray ? BuildArrayAccess(scope, node, instance) : BuildIndexerAccess(scope, node, instance);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.MethodVariableOrStaticMemberAccessExpression:
                // A call or member named without a receiver is resolved from the name alone, with
                // no type and no instance.
                result = BuildMemberCall(scope, node, null, null, null);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.ConditionalMemberAccessExpression:
                {
                    // Standalone ?.: the node is rebuilt as a plain member access and its value
                    // boxed to object, so both branches of the Condition are object: a?.Length
                    // becomes a == null ? null : (object)a.Length. The kind rewrite is not undone.
                    var isNull = Expression.Equal(instance, Expression.Constant(null));
                    node.Kind = Z.Expressions.CodeAnalysis.SyntaxKind.SimpleMemberAccessExpression;
                    var member = BuildExpression(scope, node, instance, isStatement);
                    member = Expression.Convert(member, typeof(object));
                    result = Expression.Condition(isNull, Expression.Constant(null), member);
                    break;
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.ConditionalIndexAccessExpression:
                {
                    // Standalone ?[ ] works the same way through a plain index access, also giving
                    // an object-typed result.
                    var isNull = Expression.Equal(instance, Expression.Constant(null));
                    node.Kind = Z.Expressions.CodeAnalysis.SyntaxKind.IndexAccessExpression;
                    var indexed = BuildExpression(scope, node, instance, isStatement);
                    indexed = Expression.Convert(indexed, typeof(object));
                    result = Expression.Condition(isNull, Expression.Constant(null), indexed);
                    break;
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.AnonymousBodyContainer:
            case Z.Expressions.CodeAnalysis.SyntaxKind.DelegateKeyword:
                {
                    // Anonymous body and delegate: each statement is built into an inline scope
                    // and the scope's body is created with true as its first argument. A void body
                    // gets a trailing null constant so it yields a value of type object.
                    var inlineScope = scope.CreateInlineScope();
                    foreach (var statement in node.Target.Arguments)
                    {
                        BuildExpression(inlineScope, statement, null, true);
                    }
                    result = inlineScope.CreateBody(true, null);
                    if (result.Type == typeof(void))
                        result = Expression.Block(result, Expression.Constant(null));

                    // A block result is assigned to a fresh variable added to the enclosing
                    // scope's statement list, so the block runs at that point and the variable
                    // stands for its value wherever the result is used.
                    if (result.NodeType == ExpressionType.Block)
                    {
                        var variable = scope.CreateVariable(result.Type);

                        var assign = Expression.Assign(variable, result);
                        scope.Expressions.Add(assign);

                        result = variable;
                    }
                    break;
                }

            case Z.Expressions.CodeAnalysis.SyntaxKind.ParameterExpression:
            case Z.Expressions.CodeAnalysis.SyntaxKind.AnonymousBodyOrParameterExpression:
                // When Target has exactly one argument the value is looked up under that
                // argument's name wrapped in braces, e.g. "{x}"; otherwise the node's own token is
                // the name.
                if (node.Target != null && node.Target.Arguments.Count == 1)
                {
                    result = scope.GetValueExpressionOrNull(scope, "{" + node.Target.Arguments[0].Token.Value + "}", false);
                    break;
                }
                result = scope.GetValueExpressionOrNull(scope, node.Token.Value, false);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.DateTimeExpression:
                // DateTime literal text is parsed with the invariant culture, so its meaning does
                // not depend on the machine's locale.
                result = Expression.Constant(DateTime.Parse(node.Token.Value, CultureInfo.InvariantCulture));
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.TimeExpression:
                // Time literals get an "00:" prefix before parsing, so "10:30" becomes
                // TimeSpan.Parse("00:10:30"), which is 10 minutes and 30 seconds.
                result = Expression.Constant(TimeSpan.Parse("00:" + node.Token.Value, CultureInfo.InvariantCulture));
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.BreakAllKeyword:
                {
                    // break all: starts from the nearest break label and walks up the parent
                    // scopes until the root, taking each ancestor's break label in turn; the walk
                    // stops at the first ancestor with no break label, so the jump leaves the
                    // outermost of the directly nested breakable scopes.
                    var breakLabel = scope.GetBreakLabel(null);

                    var current = scope;

                    while (current.parentScope != null && current != current.rootScope)
                    {
                        current = current.parentScope;

                        if (current.breakLabel == null)
                            break;

                        breakLabel = current.GetBreakLabel(null);
                    }
                    result = Expression.Break(breakLabel);
                    break;
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.BreakOuterKeyword:
                {
                    // break outer: walks up until the first ancestor whose break label differs
                    // from the nearest one and breaks there, leaving one more enclosing level. If
                    // the walk reaches the root or a scope without a break label first, the
                    // nearest label is used.
                    var breakLabel = scope.GetBreakLabel(null);

                    var current = scope;

                    while (current.parentScope != null && current != current.rootScope)
                    {
                        current = current.parentScope;

                        if (current.breakLabel == null)
                            break;

                        if (current.GetBreakLabel(null) != breakLabel)
                        {
                            breakLabel = current.GetBreakLabel(null);
                            break;
                        }
                    }
                    result = Expression.Break(breakLabel);
                    break;
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.CheckedNullExpression:
                {
                    // The Condition value is compared with null: Target runs when it is not null,
                    // and Body, if any, when it is. IfThen and IfThenElse both produce void.
                    var isNotNull = Expression.NotEqual(BuildExpression(scope, node.Condition, null, false), Expression.Constant(null));

                    var whenNotNull = BuildExpression(scope, node.Target, null, false);

                    if (node.Body != null)
                    {
                        var whenNull = BuildExpression(scope, node.Body, null, false);
                        result = Expression.IfThenElse(isNotNull, whenNotNull, whenNull);
                        break;
                    }
                    result = Expression.IfThen(isNotNull, whenNotNull);
                    break;
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.AddMethodKeyword:
                {
                    // Declares a named method: node.Expression is the return type, node.Body the
                    // name and node.Condition the parameters. A nullable mark on the return type
                    // wraps the resolved type in Nullable<>.
                    bool hasThis = false;
                    Type returnType = null;

                    // IsNullable on the return-type node marks a nullable return type, such as
                    // "int?", which is wrapped in Nullable<> below.
                    bool isNullableReturn = node.Expression.IsNullable;

                    returnType = ResolveTypeNode(scope, node.Expression, true);

                    if (isNullableReturn)
                        returnType = typeof(Nullable<>).MakeGenericType(new Type[] { returnType });
                    bool isVoid = returnType == typeof(void);

                    string methodName = node.Body.Token.Value;

                    var parametersNode = node.Condition;
                    var parameterTypes = new List<Type>();
                    var parameterNodes = new List<Z.Expressions.CodeAnalysis.SyntaxNode>();

                    if (parametersNode.Arguments.Count > 0)
                    {
                        // A parameter list held in a CommaContainer is unwrapped to its entries;
                        // otherwise the condition's own arguments are the parameters.
                        var parameters = parametersNode.Arguments[0].Kind == Z.Expressions.CodeAnalysis.SyntaxKind.CommaContainer ? parametersNode.Arguments[0].Arguments : parametersNode.Arguments;

                        for (int i = 0; i < parameters.Count; i++)
                        {
                            var parameter = parameters[i];

                            // A this modifier is allowed only on the first parameter, which then
                            // sets hasThis and is replaced by its Target; this in any other
                            // position raises an error.
                            if (parameter.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.ThisKeyword)
                            {
                                if (i == 0)
                                {
                                    hasThis = true;
                                    parameter = parameter.Target;
                                }
                                else
                                    throw ErrorMessages.CreateEvalException("The keyword 'this' in a method must be the first parameter.", parameter);
                            }

                            var parameterType = ResolveTypeNode(scope, parameter.Expression, true);
                            parameterTypes.Add(parameterType);
                            parameterNodes.Add(parameter);
                        }
                    }

                    // The condition's arguments are replaced by the flattened parameter list
                    // without this wrappers, so BuildDelegateLambda later sees one node per
                    // parameter.
                    parametersNode.Arguments = parameterNodes;

                    var delegateVariable = default(Expression);
                    // The delegate type follows from arity: void with no parameters is Action;
                    // otherwise the generic Action`n or Func`n is resolved by name, with the
                    // return type appended last for Func. Example: int Add(int a, int b) gives
                    // Func`3 closed over int, int, int.
                    if (isVoid && parameterTypes.Count == 0)
                    {
                        delegateVariable = scope.CreateVariable(typeof(Action));
                    }
                    else
                    {
                        if (!isVoid)
                            parameterTypes.Add(returnType);

                        string prefix = isVoid ? "Action`" : "Func`";

                        var delegateTypeName = prefix + parameterTypes.Count.ToString();

                        scope.TryResolveType(delegateTypeName, out var delegateType);

                        delegateType = delegateType.MakeGenericType(parameterTypes.ToArray());
                        delegateVariable = scope.CreateVariable(delegateType);
                    }

                    try
                    {
                        // BuildDelegateLambda works on a DelegateKeyword node, so the kind is
                        // switched for the duration and restored in finally, even when building
                        // throws. The lambda, together with each parameter's type and name, is
                        // then registered with MethodRegistry under the method name.
                        node.Kind = Z.Expressions.CodeAnalysis.SyntaxKind.DelegateKeyword;

                        result = (LambdaExpression)BuildDelegateLambda(scope, delegateVariable.Type, node, ConversionKind.Explicit, hasThis);
                        List<ZedParameterInfo> parameterInfos = new List<ZedParameterInfo>();

                        for (int i = 0; i < parameterNodes.Count; i++)
                        {
                            var parameterType = parameterTypes[i];
                            var parameterName = parameterNodes[i].Token.Value;

                            parameterInfos.Add(new ZedParameterInfo(parameterType, parameterName));
                        }
                        MethodRegistry.RegisterMethod(scope, result, hasThis, methodName, returnType, parameterInfos);
                    }

                    finally
                    {
                        node.Kind = Z.Expressions.CodeAnalysis.SyntaxKind.AddMethodKeyword;
                    }
                    break;
                }

            case Z.Expressions.CodeAnalysis.SyntaxKind.ExclusiveOrAssignmentAlternativeExpression:
                // The alternative XOR spellings are rewritten to the standard XOR kinds and build
                // XOR, not exponentiation, even when UseCaretForExponent is set.
                node.Kind = Z.Expressions.CodeAnalysis.SyntaxKind.ExclusiveOrAssignmentExpression;
                result = BuildExpression(scope, node, Expression.ExclusiveOrAssign);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.ExclusiveOrAlternativeExpression:
                node.Kind = Z.Expressions.CodeAnalysis.SyntaxKind.ExclusiveOrExpression;
                result = BuildExpression(scope, node, Expression.ExclusiveOr);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.ExponentAssignmentExpression:
                // Exponent and ExponentAssign are Expression factories of this class, used in the
                // same way as the Expression.* ones.
                result = BuildExpression(scope, node, ExponentAssign);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.ExponentExpression:
                result = BuildExpression(scope, node, Exponent);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.DisposeTypeOrBitwiseNotExpression:
                // This form is built as a bitwise not, with the kind rewritten to
                // BitwiseNotExpression.
                node.Kind = Z.Expressions.CodeAnalysis.SyntaxKind.BitwiseNotExpression;
                result = BuildUnaryExpression(scope, node, instance, Expression.Not);
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.BinaryContainer:
                {
                    // A binary chain is evaluated iteratively: CollectNodeChain fills pending with
                    // the chain's operands, and the list is used as a stack from its end. Each
                    // left operand is built once and stored as a ResolvedExpression node keyed by
                    // its syntax node; resolved holds both operand and finished binary results.
                    var pending = new List<BinaryOperand>();
                    var resolved = new Dictionary<Z.Expressions.CodeAnalysis.SyntaxNode, Z.Expressions.CodeAnalysis.SyntaxNode>();
                    var expanded = new HashSet<Z.Expressions.CodeAnalysis.SyntaxNode>();
                    CollectNodeChain(pending, node.Operand);

                    while (pending.Count > 0)
                    {
                        var lastIndex = pending.Count - 1;
                        var operand = pending[lastIndex];

                        var current = operand.LeftNode ?? operand.RightNode;

                        // The left operand of the node on top is built only the first time it is
                        // met, since the same entry stays on the stack while its right-hand chain
                        // is expanded.
                        if (!resolved.ContainsKey(current.Expression))
                        {
                            var leftValue = BuildExpression(scope, current.Expression, null, false);

                            resolved.Add(current.Expression, new Z.Expressions.CodeAnalysis.SyntaxNode(Z.Expressions.CodeAnalysis.SyntaxKind.ResolvedExpression) { CompiledExpression = leftValue });
                        }

                        // If TryFindNodeLink finds a linked operand for this node, that link's
                        // right-hand chain is pushed and processed first; expanded makes this
                        // happen once per node, so the node is finished on its next visit.
                        if (!expanded.Contains(current))
                        {
                            var link = default(BinaryOperand);

                            if (TryFindNodeLink(pending, current, out link))
                            {
                                expanded.Add(current);
                                CollectNodeChain(pending, link.RightNode);
                                continue;
                            }
                        }

                        // The node is cloned so the original tree keeps its children; the clone
                        // gets the cached left and, when present, the cached right. Building the
                        // clone hits the ResolvedExpression case for those children, so they are
                        // not built again.
                        var clone = current.Clone();

                        clone.Expression = resolved[current.Expression];

                        if (resolved.TryGetValue(current.Body, out var resolvedRight))
                        {
                            clone.Body = resolvedRight;
                        }

                        var value = BuildExpression(scope, clone, null, false);
                        resolved.Add(current, new Z.Expressions.CodeAnalysis.SyntaxNode(Z.Expressions.CodeAnalysis.SyntaxKind.ResolvedExpression) { CompiledExpression = value });

                        pending.RemoveAt(lastIndex);
                    }
                    // The root operand is finished the same way from the cached parts. If nothing
                    // was resolved, the stack was empty from the start and the operand is built
                    // directly.
                    if (resolved.Count > 0)
                    {
                        var rootClone = node.Operand.Clone();

                        rootClone.Expression = resolved[node.Operand.Expression];

                        if (resolved.TryGetValue(node.Operand.Body, out var resolvedRootRight))
                        {
                            rootClone.Body = resolvedRootRight;
                        }
                        result = BuildExpression(scope, rootClone, null, false);
                        break;
                    }
                    result = BuildExpression(scope, node.Operand, null, false);
                    break;
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.CommaContainer:
                {
                    // Comma list: every item is built in order and the whole becomes a Block whose
                    // value is the last item. A null item means a missing value after a comma and
                    // raises an error.
                    var expressions = new List<Expression>();
                    for (int i = 0; i < node.Arguments.Count; i++)
                    {
                        var item = node.Arguments[i];
                        if (item == null)
                            throw new Exception("Invalid expression term ',' (this error is usually caused when a value is missed after a coma such as `MyMethodName(value1,)`.");

                        expressions.Add(BuildExpression(scope, item, null, false));

                        // When the first item declares a typed variable, with or without an
                        // initializer, expectedType is set to its type, so later bare names in
                        // "int a = 1, b" are declared as int. It is cleared after the list.
                        if (i == 0)
                            if ((item.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.Literal && item.Expression != null)
                                || (item.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.BinaryContainer && item.Operand.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.SimpleAssignmentExpression && item.Operand.Expression.Expression != null))
                                scope.expectedType = expressions[0].Type;
                    }

                    scope.expectedType = null;

                    result = Expression.Block(expressions);
                    break;
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.RangeArrayExpression:
                {
                    // Range a..b: both ends must be constants whose text parses as int, otherwise
                    // an error shows the expected format. Values run inclusively up or down: 1..3
                    // gives 1, 2, 3 and 3..1 gives 3, 2, 1, as int constants in a Block.
                    var from = BuildExpression(scope, node.Expression, null, false);

                    var to = BuildExpression(scope, node.Body, null, false);

                    var fromConstant = from as ConstantExpression;
                    var toConstant = to as ConstantExpression;
                    var start = default(int);
                    var end = default(int);

                    if (fromConstant == null || toConstant == null || !int.TryParse(fromConstant.Value.ToString(), out start) || !int.TryParse(toConstant.Value.ToString(), out end))
                        throw ErrorMessages.CreateEvalException("Oops! The range expression is invalid. Valid format: '1..100'", node);

                    var values = new List<Expression>();

                    if (start <= end)
                    {
                        for (int i = start; i <= end; i++)
                            values.Add(Expression.Constant(i));
                    }
                    else
                    {
                        for (int i = start; i >= end; i--)
                            values.Add(Expression.Constant(i));
                    }

                    result = Expression.Block(values);
                    break;
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.BodyExpression:
                {
                    // Body expression: each statement is built in a child scope and added to its
                    // list, and that scope's body becomes the result, so variables declared inside
                    // stay local.
                    var bodyScope = scope.CreateChildScope(false, false);

                    foreach (var statement in node.Target.Arguments)
                    {
                        bodyScope.Expressions.Add(BuildExpression(bodyScope, statement, null, false));
                    }
                    result = bodyScope.CreateBody(false, null);
                    break;
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.BodyContainer:
            case Z.Expressions.CodeAnalysis.SyntaxKind.ExpressionContainer:
                {
                    // Containers: in statement mode each item goes straight into scope.Expressions
                    // and handled stops a second append; otherwise the items form a Block, or
                    // Expression.Empty() when there are none. In statement mode result is the last
                    // item built.
                    var expressions = new List<Expression>();
                    foreach (var statement in node.Arguments)
                    {
                        result = BuildExpression(scope, statement, null, false);

                        if (isStatement)
                            scope.Expressions.Add(result);
                        else expressions.Add(result);
                    }

                    if (isStatement)
                    {
                        handled = true;
                        break;
                    }

                    if (expressions.Count > 0)
                    {
                        result = Expression.Block(expressions);
                        break;
                    }

                    result = Expression.Empty();
                    break;
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.Root:
                // Root: every top-level statement must yield an expression, a null one is an
                // error, and each goes into scope.Expressions in order. The final step skips Root,
                // so the last statement is not added twice.
                foreach (var statement in node.Arguments)
                {
                    result = BuildExpression(scope, statement, null, false);

                    if (result == null)
                        throw ErrorMessages.CreateEvalException("Oops! A null expression has been found. A not null statement was expected.", statement);

                    scope.Expressions.Add(result);
                }
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.GroupContainer:
                // Group: each item is built and only the last result is kept; earlier results are
                // not added anywhere.
                foreach (var statement in node.Arguments)
                {
                    result = BuildExpression(scope, statement, null, false);
                }
                break;
            case Z.Expressions.CodeAnalysis.SyntaxKind.UnaryContainer:
                {
                    // Access chain: Target is the head, Body.Arguments the member, call and index
                    // steps applied in order, and Expression any trailing nodes. A head that
                    // builds to null is read as a type instead: ResolveTypeOrThrow reports the
                    // index of the last step it used for the type name, and startIndex moves past
                    // it, so the walk resumes at the first step after the type.
                    result = BuildExpression(scope, node.Target, null, false);

                    var isMemberAccess = result != null && result.NodeType == ExpressionType.MemberAccess;

                    var startIndex = 0;

                    var conditionalAccesses = new List<Tuple<Z.Expressions.CodeAnalysis.SyntaxNode, Expression>>();

                    if (result == null)
                    {
                        result = Expression.Constant(ResolveTypeOrThrow(scope, node, out startIndex));
                        startIndex++;
                    }
                    else
                    {
                        // With UseTypeBeforeDynamic and an ExpandoObject head, or with a dynamic
                        // head, the chain is also tried as a type; the type wins only if it is
                        // visible as a nested type under the scope's binding flags, and any error
                        // keeps the original head.
                        if (scope.outermostScope.UseTypeBeforeDynamic && result.Type == typeof(ExpandoObject) || result.NodeType == ExpressionType.Dynamic)
                        {
                            try
                            {
                                var typeIndex = 0;
                                var resolvedType = ResolveTypeOrThrow(scope, node, out typeIndex);

                                if (TypeReflectionExtensions.IsVisibleAsNestedType(resolvedType, scope.outermostScope.BindingFlags))
                                {
                                    startIndex = typeIndex;
                                    result = Expression.Constant(resolvedType);
                                    startIndex++;
                                }
                            }
                            catch
                            { }
                        }
                    }

                    // Each step is built with the running result as its instance. The ?. forms
                    // record the step with its receiver, are built as their plain kinds and then
                    // get their original kind back; their null guards are added after the whole
                    // chain is built.
                    if (node.Body != null)
                        for (int i = startIndex; i < node.Body.Arguments.Count; i++)
                        {
                            var accessNode = node.Body.Arguments[i];

                            var originalKind = default(Z.Expressions.CodeAnalysis.SyntaxKind?);

                            var target = default(Expression);

                            if (accessNode.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.ConditionalMemberAccessExpression)
                            {
                                conditionalAccesses.Add(new Tuple<Z.Expressions.CodeAnalysis.SyntaxNode, Expression>(accessNode, result));

                                originalKind = accessNode.Kind;

                                accessNode.Kind = Z.Expressions.CodeAnalysis.SyntaxKind.SimpleMemberAccessExpression;
                            }
                            else if (accessNode.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.ConditionalMethodAccessExpression)
                            {
                                conditionalAccesses.Add(new Tuple<Z.Expressions.CodeAnalysis.SyntaxNode, Expression>(accessNode, result));

                                originalKind = accessNode.Kind;

                                // For ?. calls on a Nullable<T> receiver, the call is made on the
                                // value converted to T, so methods of T are found; the recorded
                                // receiver stays the nullable value for the null test.
                                if (result.Type.IsGenericType)
                                    if (result.Type.GetGenericTypeDefinition() == typeof(Nullable<>))
                                    {
                                        target = Expression.Convert(result, result.Type.GetGenericArguments()[0]);
                                    }

                                accessNode.Kind = Z.Expressions.CodeAnalysis.SyntaxKind.MethodAccessExpression;
                            }
                            else if (accessNode.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.ConditionalMethodGenericAccessExpression)
                            {
                                conditionalAccesses.Add(new Tuple<Z.Expressions.CodeAnalysis.SyntaxNode, Expression>(accessNode, result));

                                originalKind = accessNode.Kind;

                                accessNode.Kind = Z.Expressions.CodeAnalysis.SyntaxKind.MethodGenericAccessExpression;
                            }
                            else if (accessNode.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.ConditionalIndexAccessExpression)
                            {
                                // ?[ ] is guarded right away: the test is receiver == null, and
                                // when the indexed value is not primitive, also value == null, so
                                // the guard catches a null element too. The kind is restored here
                                // and the plain step path is skipped.
                                var isNull = Expression.Equal(result, Expression.Constant(null));

                                accessNode.Kind = Z.Expressions.CodeAnalysis.SyntaxKind.IndexAccessExpression;
                                result = BuildExpression(scope, accessNode, result, false);

                                ErrorMessages.RequireExpression(result, accessNode);
                                accessNode.Kind = Z.Expressions.CodeAnalysis.SyntaxKind.ConditionalIndexAccessExpression;

                                if (ReflectionHelper.IsPrimitiveType(result.Type))
                                {
                                    conditionalAccesses.Add(new Tuple<Z.Expressions.CodeAnalysis.SyntaxNode, Expression>(accessNode, isNull));
                                }
                                else
                                {
                                    var isNullResult = Expression.Equal(result, Expression.Constant(null));

                                    var eitherNull = Expression.OrElse(isNull, isNullResult);
                                    conditionalAccesses.Add(new Tuple<Z.Expressions.CodeAnalysis.SyntaxNode, Expression>(accessNode, eitherNull));
                                }

                                continue;
                            }

                            result = BuildExpression(scope, accessNode, target ?? result, false);
                            if (originalKind.HasValue)
                                accessNode.Kind = originalKind.Value;
                        }

                    // Trailing nodes are applied in order with the running result as instance,
                    // stopping at the first node whose token is "out".
                    if (node.Expression != null)
                    {
                        foreach (var argument in node.Expression.Arguments)
                        {
                            if (argument.Token.Value == "out")
                                break;

                            result = BuildExpression(scope, argument, result, false);
                        }
                    }
                    if (conditionalAccesses.Count > 0)
                    {
                        // Guards are wrapped from the last conditional step outward, so after
                        // reversing, the outermost Condition tests the first ?. receiver.
                        // Reference types use a null of their own type; other value types are
                        // converted to Nullable<T> so null can be returned: a?.Length becomes a ==
                        // null ? (int?)null : (int?)a.Length.
                        conditionalAccesses.Reverse();

                        foreach (var access in conditionalAccesses)
                        {
                            if (access.Item1.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.ConditionalMemberAccessExpression
                                ||
                                access.Item1.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.ConditionalMethodAccessExpression
                                ||
                                access.Item1.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.ConditionalMethodGenericAccessExpression
                                )
                            {
                                var isNull = Expression.Equal(access.Item2, Expression.Constant(null));

                                if (result.Type.IsClass || result.Type.IsInterface)
                                {
                                    result = Expression.Condition(isNull, Expression.Constant(null, result.Type), result);
                                }
                                else
                                {
                                    if (ReflectionHelper.IsGenericInstance(result.Type) == false || result.Type.GetGenericTypeDefinition() != typeof(Nullable<>))
                                    {
                                        var nullableType = typeof(Nullable<>).MakeGenericType(new Type[] { result.Type });
                                        result = Expression.Convert(result, nullableType);
                                        result = Expression.Condition(isNull, Expression.Constant(null, nullableType), result);
                                    }
                                    else
                                    {
                                        result = Expression.Condition(isNull, Expression.Constant(null, result.Type), result);
                                    }
                                }
                            }
                            else if (access.Item1.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.ConditionalIndexAccessExpression)
                            {
                                // A ?[ ] entry carries its prepared null test; a result type that
                                // IsNullableType rejects is lifted to Nullable<T> before wrapping.
                                var isNull = access.Item2;

                                if (TypeExtensions.IsNullableType(result.Type) == false)
                                {
                                    var nullableType = typeof(Nullable<>).MakeGenericType(new Type[] { result.Type });
                                    result = Expression.Convert(result, nullableType);
                                    result = Expression.Condition(isNull, Expression.Constant(null, nullableType), result);
                                }
                                else
                                {
                                    result = Expression.Condition(isNull, Expression.Constant(null, result.Type), result);
                                }
                            }
                            else
                            {
                                // Only the four conditional kinds are recorded above, so any other
                                // kind here is reported as an unsupported scenario.
                                throw ErrorMessages.CreateEvalException("Oops! We forgot to implement a method required by your scenario. Please report us the full stack trace: info@vendor.example", node);
                            }
                        }
                    }

                    // A member chain that resolved to nothing is retried once with resolveNamesAsTypes set,
                    // so bare names are read as types. The flag is cleared afterwards.
                    if (result == null && isMemberAccess)
                    {
                        scope.resolveNamesAsTypes = true;
                        result = BuildExpression(scope, node, instance, isStatement);
                        scope.resolveNamesAsTypes = false;
                    }
                    break;
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.ColonToken:
                {
                    // Label statement: declares a label named by node.Expression's token and
                    // places it here; goto statements reach it by that name through
                    // FindOrCreateLabel.
                    var labelName = node.Expression.Token.Value;
                    result = Expression.Label(scope.DeclareLabel(labelName, node.Expression));
                    break;
                }
            case Z.Expressions.CodeAnalysis.SyntaxKind.ResolvedExpression:
                // Returns a tree built earlier and cached by the BinaryContainer case.
                result = node.CompiledExpression;
                break;
            default:
                break;
        }

        // Statement mode appends the result here for every case that did not set handled, except
        // Root, which already added each statement.
        if (isStatement && node.Kind != Z.Expressions.CodeAnalysis.SyntaxKind.Root && !handled)
            scope.Expressions.Add(result);

        return result;
    }
}
