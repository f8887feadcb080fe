/*
 * Runs LINQ source text against caller values. The text of an optional lambda is substituted for
 * every "{expression}" in the code. The parameters are then put into a dictionary of values and a
 * matching dictionary of types, keyed by positional placeholders. For queryable code,
 * anonymous-type values are rebuilt with the runtime types of their properties. If the "{1}" value
 * is an IQueryable, Entity Framework support is registered. The code is then compiled through the
 * cache with the type map and invoked with the value dictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Z.Expressions
{
    /// <summary>
    /// A class used to compile LINQ code.</summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public class EvalLinq
    {
        /// <summary>
        /// Execute a LINQ code with optional parameters.</summary>
        /// <param name="code">The source code.</param>
        /// <param name="isQueryable">True when the code apply to an IQueryable or False for
        ///  IEnumerable.</param>
        /// <param name="exp">The expression linked to the LINQ code.</param>
        /// <param name="parameters">A list of optional parameters to bind inside the source.</param>
        /// <returns>The expression result.</returns>
        public static object Execute(string code, bool isQueryable, Expression exp = null, params object[] parameters)
        {
            if (exp != null)
            {
                // {expression} support
                var expression = "";

                // Only lambdas whose body returns a string are turned into "parameters => text"
                // form here.
                if (exp is LambdaExpression lambda && lambda.Body.Type == typeof(string))
                {
                    var expressionString = exp.ToString();

                    if (lambda.Body is ConstantExpression constant)
                    {
                        var value = constant.Value;
                        // The string constant's value is taken rather than its quoted display. For
                        // x => "x.Id", the text before and including "=>" is "x =>", giving "x =>
                        // x.Id". A null constant still yields the non-empty "x => ", so the later
                        // steps are skipped.
                        expression = expressionString.Substring(0, expressionString.IndexOf("=>", StringComparison.InvariantCulture) + 2) + " " + (value != null ? value.ToString() : null);
                    }

                    if (string.IsNullOrEmpty(expression))
                    {
                        // try compile and get the parameter, sometime, the expression is a constant
                        try
                        {
                            // The body is compiled alone, which works for captured variables or
                            // method calls. If the body uses the lambda's own parameters,
                            // compiling it fails, the error is swallowed, and the fallback below
                            // is used.
                            var value = Expression.Lambda<Func<string>>(lambda.Body).Compile().Invoke();
                            expression = expressionString.Substring(0, expressionString.IndexOf("=>", StringComparison.InvariantCulture) + 2) + " " + value;
                        }
                        catch { }
                    }
                }

                // Fallback: strips only the first and last double quote from the expression text; a
                // text with no double quote is used as it is.
                if (string.IsNullOrEmpty(expression))
                {
                    // remove constant from lambda
                    expression = exp.ToString();
                    if (expression.IndexOf('"') != -1)
                    {
                        expression = expression.Remove(expression.IndexOf('"'), 1);
                        expression = expression.Remove(expression.LastIndexOf('"'), 1);
                    }
                }

                // When exp is null, the code is left untouched.
                code = code.Replace("{expression}", expression);
            }

            // Both maps share the same keys: the values are passed when the compiled code is
            // invoked, and the types are given to the compiler.
            var entityList = new Dictionary<string, object>();
            var entityListType = new Dictionary<string, Type>();

            for (int i = 0; i < parameters.Length; i++)
            {
                if (i == 0)
                {
                    // The first parameter is keyed by the parameter count and the rest by their
                    // index. With two parameters, the first becomes "{2}" and the second "{1}";
                    // with a single parameter, the key is "{1}".
                    entityList.Add("{" + (i + parameters.Length) + "}", parameters[i]);
                    if (parameters[i] != null)
                        entityListType.Add("{" + (i + parameters.Length) + "}", parameters[i].GetType());
                    else
                        entityListType.Add("{" + (i + parameters.Length) + "}", typeof(object));

                    // detect parameter 
                    // ex: new { dico = new Dictionary<string, object>() })
                    if (parameters.Length == 2 && parameters[i] != null)
                    {
                        if (parameters[i] is IDictionary dictionary)
                        {
                            // A dictionary that is the first of exactly two parameters is also
                            // exposed under the dictionary prefix. Each of its keys gets a type
                            // entry named by the key prefix plus the key's text, with object used
                            // for a null value. Two keys with the same text make Add throw.
                            entityListType.Add(CompilerManager.ZzzLinqDictionaryPrefix, parameters[i].GetType());
                            entityList.Add(CompilerManager.ZzzLinqDictionaryPrefix, dictionary);
                            foreach (DictionaryEntry value in dictionary)
                                entityListType.Add(CompilerManager.ZzzLinqDictionaryKeyPrefix + value.Key.ToString(), value.Value?.GetType() ?? typeof(object));
                        }
                        // ex: new { dico = new ExpandoObject() })
                        else if (parameters[i] is ExpandoObject)
                        {
                            var expando = (IDictionary<string, object>)parameters[i];
                            // Only type entries are added here; the values are still read from the
                            // expando already stored under its positional key.
                            EvalContext.AddExpandoEntries("{" + (i + parameters.Length) + "}", expando, entityListType);
                        }
                    }
                }
                else
                {
                    entityList.Add("{" + i + "}", parameters[i]);
                    if (parameters[i] != null)
                        entityListType.Add("{" + i + "}", parameters[i].GetType());
                    else
                        entityListType.Add("{" + i + "}", typeof(object));
                }
            }

            // convert Anonymous type to their types
            // ex => ctx.Orders.GroupBy(e => new {year = e.OrderDate.Year, month = e.OrderDate.Month}).Select(e => new {e.Key.year, e.Key.month, count = e.Count()})
            if (isQueryable)
            {
                // The parameter under "{1}" and null values are skipped. The entries are copied to
                // a list because the loop writes back into entityList.
                foreach (var item in entityList.Where(kvp => kvp.Key != "{1}" && kvp.Value != null).ToList())
                {
                    if (item.Value.GetType().Name.StartsWith("<>f__AnonymousType"))
                    {
                        PropertyInfo[] properties = item.Value.GetType().GetProperties();
                        var propertyIndex = 0;
                        var isMultiLevelAnonymousType = false;
                        var types = new Type[properties.Length];
                        var values = new object[properties.Length];
                        foreach (var property in properties)
                        {
                            var propertyValue = property.GetValue(item.Value, null);
                            var valueType = propertyValue != null
                                                ? propertyValue.GetType()
                                                : property.PropertyType;

                            values[propertyIndex] = propertyValue;
                            types[propertyIndex] = valueType;

                            // For example, a property declared as object that holds an int records
                            // int, which marks the value for rebuilding.
                            isMultiLevelAnonymousType = isMultiLevelAnonymousType || (valueType != property.PropertyType);
                            propertyIndex++;
                        }

                        if (isMultiLevelAnonymousType)
                        {
                            // Anonymous types are generic on their property types, so the same
                            // definition is closed over the runtime types. An object-typed
                            // property holding 5 becomes an int-typed one, and the first
                            // constructor is called with the captured values.
                            var rebuiltValue = item.Value.GetType().GetGenericTypeDefinition().MakeGenericType(types.ToArray())
                                .GetConstructors()[0].Invoke(values.ToArray());
                            entityList[item.Key] = rebuiltValue;
                            entityListType[item.Key] = rebuiltValue.GetType();
                        }
                    }
                }
            }

            var isEfCoreQuery = false;
            if (entityListType.Count > 0)
            {
                // A null or non-queryable "{1}" value skips registration.
                if (entityList["{1}"] is IQueryable query)
                {
                    // EF Core is tried first. Entity Framework 6 is tried only when EF Core
                    // does not recognize the query.
                    isEfCoreQuery = EntityFrameworkSupport.AutoRegisterEfCore(query, EvalManager.DefaultContext);

                    if (!isEfCoreQuery)
                    {
                        EntityFrameworkSupport.AutoRegisterEntityFramework6(query, EvalManager.DefaultContext);
                    }
                }
            }

            // The compiled delegate takes the value dictionary and returns the result as an
            // object.
            return ExpressionCompiler.CompileWithCache<Func<IDictionary, object>>(EvalManager.DefaultContext, code,
                entityListType, typeof(object),
                EvalCompilerParameterKind.Linq, true, true, isEfCoreQuery)
                .Invoke((IDictionary)entityList);
        }
    }
}
