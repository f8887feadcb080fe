/*
 * Turns code into reusable delegates. Each Compile overload settles the shape of the delegate's
 * parameters and builds a name-to-type map for them. It then hands the code, the map, a return
 * type and an EvalCompilerParameterKind to ExpressionCompiler.CompileWithCache, which returns the
 * delegate. Positional parameters get the names "{0}", "{1}", ... from ToPositionalTypes, and code
 * refers to them by those names. The generic overloads read TDelegate's Invoke signature instead
 * of being given the types.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Z.Expressions.Compiler.Shared;

namespace Z.Expressions
{
    public partial class EvalContext : IDisposable
    {
        /// <summary>
        /// Compiles the code into a delegate without parameters.
        /// </summary>
        public Func<object> Compile(string code)
        {
            // With no parameter map and kind None, the code can use no parameters, and the result
            // is boxed to object.
            return ExpressionCompiler.CompileWithCache<Func<object>>(this, code, null, typeof(object), EvalCompilerParameterKind.None);
        }

        /// <summary>
        /// Compiles the code into a delegate that takes its values by position ({0}, {1}, ...) from
        /// one IEnumerable.
        /// </summary>
        public Func<IEnumerable, object> Compile(string code, IEnumerable<Type> parameterTypes)
        {
            // The map is built once, at compile time. For [int, long] it holds "{0}" as int and
            // "{1}" as long, and the delegate then reads the IEnumerable it receives by the same
            // positions.
            return ExpressionCompiler.CompileWithCache<Func<IEnumerable, object>>(this, code, ToPositionalTypes(parameterTypes), typeof(object), EvalCompilerParameterKind.Enumerable);
        }

        /// <summary>
        /// Compiles the code into a delegate that takes its values by name from a dictionary. With
        /// allowWritableVariable, an assignment in the code writes back into that dictionary.
        /// </summary>
        public Func<IDictionary, object> Compile(string code, IDictionary<string, Type> parameterTypes, bool allowWritableVariable = false)
        {
            // The flag only switches the kind between DictionarySmart and Dictionary; the type map
            // and the object return type stay the same.
            return ExpressionCompiler.CompileWithCache<Func<IDictionary, object>>(this, code, parameterTypes, typeof(object), allowWritableVariable ? EvalCompilerParameterKind.DictionarySmart : EvalCompilerParameterKind.Dictionary);
        }

        /// <summary>
        /// Compiles the code into a delegate with one object argument per type, read as {0}, {1}, ...
        /// </summary>
        public Func<object, object> Compile(string code, Type type1)
        {
            // These nine overloads differ only in arity. Each forwards its types to
            // CompileUntyped, and the delegate takes one object per type and returns object.
            return CompileUntyped<Func<object, object>>(code, type1);
        }

        public Func<object, object, object> Compile(string code, Type type1, Type type2)
        {
            return CompileUntyped<Func<object, object, object>>(code, type1, type2);
        }

        public Func<object, object, object, object> Compile(string code, Type type1, Type type2, Type type3)
        {
            return CompileUntyped<Func<object, object, object, object>>(code, type1, type2, type3);
        }

        public Func<object, object, object, object, object> Compile(string code, Type type1, Type type2, Type type3, Type type4)
        {
            return CompileUntyped<Func<object, object, object, object, object>>(code, type1, type2, type3, type4);
        }

        public Func<object, object, object, object, object, object> Compile(string code, Type type1, Type type2, Type type3, Type type4, Type type5)
        {
            return CompileUntyped<Func<object, object, object, object, object, object>>(code, type1, type2, type3, type4, type5);
        }

        public Func<object, object, object, object, object, object, object> Compile(string code, Type type1, Type type2, Type type3, Type type4, Type type5, Type type6)
        {
            return CompileUntyped<Func<object, object, object, object, object, object, object>>(code, type1, type2, type3, type4, type5, type6);
        }

        public Func<object, object, object, object, object, object, object, object> Compile(string code, Type type1, Type type2, Type type3, Type type4, Type type5, Type type6, Type type7)
        {
            return CompileUntyped<Func<object, object, object, object, object, object, object, object>>(code, type1, type2, type3, type4, type5, type6, type7);
        }

        public Func<object, object, object, object, object, object, object, object, object> Compile(string code, Type type1, Type type2, Type type3, Type type4, Type type5, Type type6, Type type7, Type type8)
        {
            return CompileUntyped<Func<object, object, object, object, object, object, object, object, object>>(code, type1, type2, type3, type4, type5, type6, type7, type8);
        }

        public Func<object, object, object, object, object, object, object, object, object, object> Compile(string code, Type type1, Type type2, Type type3, Type type4, Type type5, Type type6, Type type7, Type type8, Type type9)
        {
            return CompileUntyped<Func<object, object, object, object, object, object, object, object, object, object>>(code, type1, type2, type3, type4, type5, type6, type7, type8, type9);
        }

        /// <summary>
        /// Compiles the code into TDelegate, whose parameters are read as {0}, {1}, ...
        /// </summary>
        public TDelegate Compile<TDelegate>(string code)
        {
            // Builds the names "{0}" to "{n-1}" from the index of each Invoke parameter, so
            // Func<int, int, int> gets {0} and {1}. The named overload below then does the work.
            return Compile<TDelegate>(code, typeof(TDelegate).GetMethod("Invoke").GetParameters().Select((parameter, i) => "{" + i + "}"));
        }

        /// <summary>
        /// Compiles the code into TDelegate, whose parameters take the given names in order.
        /// </summary>
        public TDelegate Compile<TDelegate>(string code, IEnumerable<string> parameterNames)
        {
            var invoke = typeof(TDelegate).GetMethod("Invoke");
            var parameters = invoke.GetParameters();
            // Materialized once, so the count check and the indexed reads below see the same
            // names.
            var names = parameterNames.ToList();

            // Names pair with parameters by position, so the counts must match. For Func<int, int>
            // with the names x and y, this throws with 1 and 2.
            if (names.Count != parameters.Length)
            {
                throw new EvalException(string.Format("Oops! The delegate takes {0} parameter(s), but {1} parameter name(s) were given.", parameters.Length, names.Count));
            }

            var parameterTypes = new Dictionary<string, Type>();

            for (var i = 0; i < parameters.Length; i++)
            {
                // Dictionary.Add throws ArgumentException when a name repeats.
                parameterTypes.Add(names[i], parameters[i].ParameterType);
            }

            // The Invoke return type is passed as the result type, so an Action compiles with void
            // and a Func with its own TResult.
            return ExpressionCompiler.CompileWithCache<TDelegate>(this, code, parameterTypes, invoke.ReturnType, EvalCompilerParameterKind.Typed);
        }

        internal TDelegate CompileUntyped<TDelegate>(string code, params Type[] types)
        {
            // Positional names, as in Compile(string, IEnumerable<Type>), but with kind Untyped.
            return ExpressionCompiler.CompileWithCache<TDelegate>(this, code, ToPositionalTypes(types), typeof(object), EvalCompilerParameterKind.Untyped);
        }

        /// <summary>
        /// Names each type by its position: "{0}", "{1}", ...
        /// </summary>
        internal static Dictionary<string, Type> ToPositionalTypes(IEnumerable<Type> types)
        {
            var parameterTypes = new Dictionary<string, Type>();

            foreach (var type in types)
            {
                // The key uses the count before the add, so keys run from "{0}" without gaps: int,
                // int gives "{0}" and "{1}".
                parameterTypes.Add("{" + parameterTypes.Count + "}", type);
            }

            return parameterTypes;
        }
    }
}
