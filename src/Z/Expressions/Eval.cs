/*
 * Static shortcuts that evaluate code on the shared EvalManager.DefaultContext. Every Execute
 * overload forwards its arguments unchanged and returns that context's result, so whatever is
 * registered on the default context applies here.
 */
using System.Runtime.InteropServices;

namespace Z.Expressions
{
    /// <summary>
    /// Evaluates code on EvalManager.DefaultContext. EvalContext registers this type, so code can
    /// evaluate code.
    /// </summary>
    [ComVisible(false)]
    public static class Eval
    {
        public static object Execute(string code)
        {
            return EvalManager.DefaultContext.Execute(code);
        }

        /// <summary>
        /// C# overload resolution picks this form for a single non-array argument, such as an
        /// anonymous object; several arguments, or one object[], go to the params form below.
        /// </summary>
        public static object Execute(string code, object parameters)
        {
            return EvalManager.DefaultContext.Execute(code, parameters);
        }

        public static object Execute(string code, params object[] parameters)
        {
            return EvalManager.DefaultContext.Execute(code, parameters);
        }

        public static TResult Execute<TResult>(string code)
        {
            return EvalManager.DefaultContext.Execute<TResult>(code);
        }

        public static TResult Execute<TResult>(string code, object parameters)
        {
            return EvalManager.DefaultContext.Execute<TResult>(code, parameters);
        }

        public static TResult Execute<TResult>(string code, params object[] parameters)
        {
            return EvalManager.DefaultContext.Execute<TResult>(code, parameters);
        }
    }
}
