/*
 * Thin extension wrappers over reflection and expression-tree calls on Type, ParameterInfo and
 * TypeBuilder. Most forward to one framework member. GetAllInterfaces gathers a type's interface
 * closure into a set, and HasImplicitConversionTo combines assignability with a search for
 * user-defined implicit operators.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection.Emit;
using System.Reflection;
using System.Runtime.CompilerServices;

internal static class ReflectionHelper
{
    /// <summary>
    /// Builds a DynamicExpression whose operation the binder resolves at run time; returnType fixes
    /// the static type the tree sees, whatever the call site produces.
    /// </summary>
    public static Expression DynamicUnary(CallSiteBinder binder, Type returnType, Expression arg0)
    {
        return System.Linq.Expressions.Expression.Dynamic(binder, returnType, arg0);
    }

    public static Expression DynamicBinary(CallSiteBinder binder, Type returnType, Expression arg0, Expression arg1)
    {
        return System.Linq.Expressions.Expression.Dynamic(binder, returnType, arg0, arg1);
    }

    public static bool IsAttributeDefined(this ParameterInfo @this, System.Type attributeType, bool inherit)
    {
        return @this.IsDefined(attributeType, inherit);
    }

    /// <summary>
    /// Returns the type itself plus every interface it implements, each once. The type is included
    /// even when it is not an interface.
    /// </summary>
    public static HashSet<System.Type> GetAllInterfaces(this System.Type @this)
    {
        var allBaseTypes = new HashSet<System.Type>();

        allBaseTypes.Add(@this);

        var interfaces = @this.GetDirectInterfaces().ToList();
        // Breadth-first walk: types already in the set are not queued again, so the loop ends once
        // a level adds nothing new.
        while (interfaces.Count != 0)
        {
            List<System.Type> moreInterfaces = new List<System.Type>();
            foreach (var i in interfaces)
            {
                allBaseTypes.Add(i);
                moreInterfaces.AddRange(i.GetDirectInterfaces().ToList());
            }

            interfaces = new List<System.Type>();
            foreach (var i in moreInterfaces)
            {
                if (!allBaseTypes.Contains(i))
                {
                    interfaces.Add(i);
                }
            }
        }

        return allBaseTypes;
    }

    public static System.Type[] GetGenericArgumentsOf(this System.Type @this)
    {
        return @this.GetGenericArguments();
    }

    public static System.Type[] GetDirectInterfaces(this System.Type @this)
    {
        return @this.GetInterfaces();
    }

    /// <summary>
    /// Enum types report their underlying type's code (an int-based enum gives Int32), and most
    /// class types report Object, which is what the overload rules test for when accepting a null
    /// constant.
    /// </summary>
    public static TypeCode GetTypeCodeOf(this System.Type @this)
    {
        return System.Type.GetTypeCode(@this);
    }

    public static bool HasImplicitConversionTo(this System.Type @this, System.Type type)
    {
        if (@this.IsAssignableFrom(type))
            return true;
        // Only public static methods found on type are searched, so an op_Implicit declared on
        // @this alone is not seen; the return type must equal @this exactly.
        if (type.GetMethods(BindingFlags.Public | BindingFlags.Static).Any(_ => _.Name == "op_Implicit" && _.ReturnType == @this))
            return true;
        return false;
    }

    public static bool IsEnumType(this System.Type @this)
    {
        return @this.IsEnum;
    }

    public static bool IsGenericInstance(this System.Type @this)
    {
        return @this.IsGenericType;
    }

    public static bool IsPrimitiveType(this System.Type @this)
    {
        return @this.IsPrimitive;
    }

    /// <summary>
    /// Finishes the builder; after this call the TypeBuilder cannot be changed further.
    /// </summary>
    public static System.Type BuildType(this TypeBuilder @this)
    {
        return @this.CreateType();
    }
}
