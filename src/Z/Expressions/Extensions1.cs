/*
 * Exposes the expression evaluator as extension methods on string: each overload passes its
 * arguments unchanged to the same-shaped method of EvalManager.DefaultContext and returns that
 * result. DefaultContext is a settable static property read on every call, so assigning a new
 * context changes how all of these methods behave from then on. Compile overloads return a
 * delegate for later calls, while Execute overloads run the code at once. No state is held in this
 * class.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using Z.Expressions.CodeCompiler;
using Z.Expressions.CodeCompiler.CSharp;
using Z.Expressions.CodeCompiler.CSharp.OverloadResolution;

namespace Z.Expressions {
    #region Extensions

    /// <summary>
    /// Object extensions method for Expression Evaluator.
    /// </summary>
    [ComVisible(false)]
    public static class Extensions1 {
        /// <summary>
        /// With no parameter types, the result takes no input. A call of Compile(code) with nothing
        /// after it binds here rather than to the params Type[] overload, since C# prefers a form
        /// that needs no params expansion.
        /// </summary>
        public static Func<object> Compile(this string code) {
            return Z.Expressions.EvalManager.DefaultContext.Compile(code);
        }

        public static Func<IEnumerable, object> Compile(this string code, IEnumerable<Type> parameterTypes) {
            return Z.Expressions.EvalManager.DefaultContext.Compile(code, parameterTypes);
        }

        /// <summary>
        /// Up to nine Type arguments bind to the fixed-arity overloads below. Ten or more, or an
        /// explicit Type[], fall to this params form, which yields a Func over an IEnumerable.
        /// </summary>
        public static Func<IEnumerable, object> Compile(this string code, params Type[] parameterTypes) {
            return Z.Expressions.EvalManager.DefaultContext.Compile(code, parameterTypes);
        }

        /// <summary>
        /// allowWritableVariable defaults to false and is forwarded unchanged, and the compiled
        /// delegate is called with an IDictionary.
        /// </summary>
        public static Func<IDictionary, object> Compile(this string code, IDictionary<string, Type> parameterTypes, bool allowWritableVariable = false) {
            return Z.Expressions.EvalManager.DefaultContext.Compile(code, parameterTypes, allowWritableVariable);
        }

        /// <summary>
        /// In the fixed-arity overloads, the delegate's object parameter count equals the number of
        /// Types passed, plus one object return. For example, two Types give Func&lt;object,
        /// object, object&gt;.
        /// </summary>
        public static Func<object, object> Compile(this string code, Type type1) {
            return Z.Expressions.EvalManager.DefaultContext.Compile(code, type1);
        }

        public static Func<object, object, object> Compile(this string code, Type type1, Type type2) {
            return Z.Expressions.EvalManager.DefaultContext.Compile(code, type1, type2);
        }

        public static Func<object, object, object, object> Compile(this string code, Type type1, Type type2, Type type3) {
            return Z.Expressions.EvalManager.DefaultContext.Compile(code, type1, type2, type3);
        }

        public static Func<object, object, object, object, object> Compile(this string code, Type type1, Type type2, Type type3, Type type4) {
            return Z.Expressions.EvalManager.DefaultContext.Compile(code, type1, type2, type3, type4);
        }

        public static Func<object, object, object, object, object, object> Compile(this string code, Type type1, Type type2, Type type3, Type type4, Type type5) {
            return Z.Expressions.EvalManager.DefaultContext.Compile(code, type1, type2, type3, type4, type5);
        }

        public static Func<object, object, object, object, object, object, object> Compile(this string code, Type type1, Type type2, Type type3, Type type4, Type type5, Type type6) {
            return Z.Expressions.EvalManager.DefaultContext.Compile(code, type1, type2, type3, type4, type5, type6);
        }

        public static Func<object, object, object, object, object, object, object, object> Compile(this string code, Type type1, Type type2, Type type3, Type type4, Type type5, Type type6, Type type7) {
            return Z.Expressions.EvalManager.DefaultContext.Compile(code, type1, type2, type3, type4, type5, type6, type7);
        }

        public static Func<object, object, object, object, object, object, object, object, object> Compile(this string code, Type type1, Type type2, Type type3, Type type4, Type type5, Type type6, Type type7, Type type8) {
            return Z.Expressions.EvalManager.DefaultContext.Compile(code, type1, type2, type3, type4, type5, type6, type7, type8);
        }

        public static Func<object, object, object, object, object, object, object, object, object, object> Compile(this string code, Type type1, Type type2, Type type3, Type type4, Type type5, Type type6, Type type7, Type type8, Type type9) {
            return Z.Expressions.EvalManager.DefaultContext.Compile(code, type1, type2, type3, type4, type5, type6, type7, type8, type9);
        }

        /// <summary>
        /// TDelegate must be named explicitly, since nothing in the arguments lets C# infer it.
        /// </summary>
        public static TDelegate Compile<TDelegate>(this string code) {
            return Z.Expressions.EvalManager.DefaultContext.Compile<TDelegate>(code);
        }

        public static TDelegate Compile<TDelegate>(this string code, IEnumerable<string> parameterNames) {
            return Z.Expressions.EvalManager.DefaultContext.Compile<TDelegate>(code, parameterNames);
        }

        /// <summary>
        /// A string[] of names binds here directly, while a List&lt;string&gt; binds to the
        /// IEnumerable&lt;string&gt; overload.
        /// </summary>
        public static TDelegate Compile<TDelegate>(this string code, params string[] parameterNames) {
            return Z.Expressions.EvalManager.DefaultContext.Compile<TDelegate>(code, parameterNames);
        }

        public static object Execute(this string code) {
            return Z.Expressions.EvalManager.DefaultContext.Execute(code);
        }

        /// <summary>
        /// A single argument whose static type is not object[] binds here rather than to the params
        /// overload, because C# prefers the unexpanded object parameter. For example, Execute(code,
        /// new { X = 1 }) lands here.
        /// </summary>
        public static object Execute(this string code, object parameters) {
            return Z.Expressions.EvalManager.DefaultContext.Execute(code, parameters);
        }

        /// <summary>
        /// Two or more arguments, or one argument typed object[], bind here.
        /// </summary>
        public static object Execute(this string code, params object[] parameters) {
            return Z.Expressions.EvalManager.DefaultContext.Execute(code, parameters);
        }

        /// <summary>
        /// The generic forms mirror the ones above with the result typed as TResult, which must be
        /// named explicitly.
        /// </summary>
        public static TResult Execute<TResult>(this string code) {
            return Z.Expressions.EvalManager.DefaultContext.Execute<TResult>(code);
        }

        public static TResult Execute<TResult>(this string code, object parameters) {
            return Z.Expressions.EvalManager.DefaultContext.Execute<TResult>(code, parameters);
        }

        public static TResult Execute<TResult>(this string code, params object[] parameters) {
            return Z.Expressions.EvalManager.DefaultContext.Execute<TResult>(code, parameters);
        }
    }

    #endregion
}
