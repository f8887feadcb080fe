/*
 * Builds generic classes at runtime that act like C# anonymous types, and turns a list of named
 * value expressions into a `new` expression of such a class. CreateExpression collects each
 * value's name and static type. It asks GetDynamicType for an open generic class keyed by the
 * field names, closes it over the value types, and binds the constructor arguments to the
 * properties. GetDynamicType emits a generic parameter, private field, getter property and
 * constructor argument for each field, then adds Equals and GetHashCode overrides before building
 * the type. Built types go into one dynamic module and a dictionary cache shared by all callers,
 * and a lock on that dictionary guards them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Runtime.InteropServices;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.Compiler.Shared;

namespace Z.Expressions.CodeCompiler.CSharp {
    /// <summary>
    /// The dynamic anonymous type information
    /// </summary>
    [ComVisible(false)]
    public static class DynamicAnonymousType {
        /// <summary>
        /// The name of the dynamic assembly
        /// </summary>
        private static readonly AssemblyName AssemblyName = new AssemblyName() { Name = "<>f__AnonymousType" };
        /// <summary>
        /// Single module that holds every emitted type; the static constructor creates it once.
        /// </summary>
        private static readonly ModuleBuilder ModuleBuilder;
        /// <summary>
        /// Cache keyed by the ";"-joined field names; the value holds the emitted type name and the
        /// built open generic type. Its count also numbers new type names.
        /// </summary>
        private static readonly Dictionary<string, Tuple<string, Type>> DynamicTypes;

        /// <summary>
        /// Example: values ("A", int expression) and ("B", string expression) give the open type
        /// closed as &lt;int, string&gt;, constructed from both expressions and bound to properties
        /// A and B.
        /// </summary>
        public static Expression CreateExpression(List<Tuple<string, Expression>> values, SyntaxNode node, bool hasNoValue, ExpressionScope scope) {
            // An empty list is accepted only when hasNoValue is set.
            if (hasNoValue == false && (values == null || values.Count == 0)) {
                throw ErrorMessages.CreateEvalException("Oops! A general error has occurred.Contact our support team for more information or if you believe it's an error on our part: info@support.example", node);
            }

            var fields = new List<Tuple<string, System.Type>>();
            foreach (Tuple<string, Expression> tuple in values) {
                fields.Add(new Tuple<string, System.Type>(tuple.Item1, tuple.Item2.Type));
            }

            // The cache key holds names only, so the same names with different value types share
            // one open type and differ only after MakeGenericType.
            var dynamicType = DynamicAnonymousType.GetDynamicType(fields, node, hasNoValue);

            var dynamicTypeArgs = fields.Select(p => p.Item2).ToArray();
            // With hasNoValue no generic parameters were defined, so the type is used as built.
            Type type = hasNoValue ? dynamicType : dynamicType.MakeGenericType(dynamicTypeArgs);

            // GetDynamicType defines a single constructor, so index 0 is that constructor.
            ConstructorInfo constructorInfo = type.GetConstructors()[0];
            PropertyInfo[] propertyInfos = type.GetProperties();

            // Arguments stay in field order, which is also the constructor's parameter order.
            var args = values.Select(item => item.Item2);
            var memberInfos = propertyInfos.Cast<MemberInfo>();

            var newExpression = Expression.New(constructorInfo, args, memberInfos);

            scope.outermostScope.ExcludedTypes.Add(dynamicType);
            return newExpression;
        }

        /// <summary>
        /// Example: names A then B give "A;B", while B then A gives "B;A", a separate key. Field
        /// types play no part in the key.
        /// </summary>
        private static string GetDynamicName(List<Tuple<string, System.Type>> fields) {
            return string.Join(";", fields.Select<Tuple<string, Type>, string>(p => p.Item1));
        }

        public static Type GetDynamicType(List<Tuple<string, System.Type>> fields, SyntaxNode node, bool hasNoValue) {
            try {
                // The lock covers both the lookup and the definition, so two threads cannot define
                // the same key twice; finally releases it.
                Monitor.Enter(DynamicAnonymousType.DynamicTypes);

                var dynamicName = GetDynamicName(fields);
                if (DynamicAnonymousType.DynamicTypes.ContainsKey(dynamicName)) {
                    return DynamicAnonymousType.DynamicTypes[dynamicName].Item2;
                }

                // Example: with three cached types and two fields the name is
                // "<>f__AnonymousType3`2", where the backtick suffix is the CLR arity marker for
                // generic type names.
                var name = "<>f__AnonymousType" + DynamicAnonymousType.DynamicTypes.Count + "`" + fields.Count;

                TypeBuilder typeBuilder = DynamicAnonymousType.ModuleBuilder.DefineType(name, TypeAttributes.Serializable | TypeAttributes.Public, null, Type.EmptyTypes);

                string[] fieldNames = hasNoValue ? null : fields.Select(p => p.Item1).ToArray();
                // Each field gets a generic parameter named "T_" plus its name, so field A gets
                // T_A; that parameter becomes the field, property and constructor argument type.
                GenericTypeParameterBuilder[] genericTypes = fieldNames != null ? typeBuilder.DefineGenericParameters(fieldNames.Select(p => "T_" + p).ToArray()) : null;

                // Constructor parameters are the generic parameters in field order; the
                // constructor body is emitted inside the loop below.
                ILGenerator ctorIlGen = typeBuilder
                    .DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, (genericTypes == null ? null : genericTypes.Select((p, i) => p).ToArray()))
                    .GetILGenerator();

                var fieldBuilders = new List<FieldBuilder>();

                for (int i = 0; i < fields.Count; i++) {
                    GenericTypeParameterBuilder genericType = genericTypes[i];

                    Tuple<string, Type> field = fields[i];
                    FieldBuilder fieldBuilder = typeBuilder.DefineField("_" + field.Item1, genericType, FieldAttributes.Private);
                    fieldBuilders.Add(fieldBuilder);

                    PropertyBuilder propertyBuilder = typeBuilder.DefineProperty(field.Item1, PropertyAttributes.None, genericType, new Type[0]);

                    MethodAttributes methodAttributes = MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig;
                    MethodBuilder getter = typeBuilder.DefineMethod("get_" + field.Item1, methodAttributes, genericType, Type.EmptyTypes);
                    ILGenerator getterIlGen = getter.GetILGenerator();
                    getterIlGen.Emit(OpCodes.Ldarg_0);
                    getterIlGen.Emit(OpCodes.Ldfld, fieldBuilder);
                    getterIlGen.Emit(OpCodes.Ret);

                    propertyBuilder.SetGetMethod(getter);

                    // Argument 0 is the instance, so field i is stored from argument i + 1; the
                    // closing ret is emitted after the loop.
                    ctorIlGen.Emit(OpCodes.Ldarg_S, (byte)0);
                    ctorIlGen.Emit(OpCodes.Ldarg_S, (byte)(i + 1));
                    ctorIlGen.Emit(OpCodes.Stfld, fieldBuilder);
                }

                // Both methods must be defined before BuildType, because a built type can take no
                // more members.
                GenerateEquals(typeBuilder, fieldBuilders);
                GenerateHashCode(typeBuilder, fieldBuilders);

                ctorIlGen.Emit(OpCodes.Ret);

                // Adding the entry raises the count, so the next new type gets the next number in
                // its name.
                DynamicAnonymousType.DynamicTypes[dynamicName] = new Tuple<string, System.Type>(name, ReflectionHelper.BuildType(typeBuilder));
                return DynamicAnonymousType.DynamicTypes[dynamicName].Item2;
            } catch (Exception ex) {
                // Any failure, builder errors included, is rethrown as an EvalException tied to
                // the syntax node.
                throw new EvalException(ErrorMessages.CreateEvalException(ex.Message, node), ex);
            } finally {
                Monitor.Exit(DynamicAnonymousType.DynamicTypes);
            }
        }

        /// <summary>
        /// Emits Equals(object): it returns false unless the argument is an instance of this type,
        /// then compares each field pair with EqualityComparer&lt;T&gt;.Default. It returns false
        /// at the first mismatch and true when every field matches or there are no fields.
        /// </summary>
        public static void GenerateEquals(TypeBuilder tb, List<FieldBuilder> fields) {
            ILGenerator ilgen = tb.DefineMethod("Equals", MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig, typeof(bool), new[] { typeof(object) })
                .GetILGenerator();
            LocalBuilder other = ilgen.DeclareLocal(tb);
            Label label = ilgen.DefineLabel();
            ilgen.Emit(OpCodes.Ldarg_1);
            // isinst yields null both for other types and for a null argument, so both paths
            // return false.
            ilgen.Emit(OpCodes.Isinst, tb);
            ilgen.Emit(OpCodes.Stloc, other);
            ilgen.Emit(OpCodes.Ldloc, other);
            ilgen.Emit(OpCodes.Brtrue_S, label);
            ilgen.Emit(OpCodes.Ldc_I4_0);
            ilgen.Emit(OpCodes.Ret);
            ilgen.MarkLabel(label);

            foreach (FieldInfo fieldInfo in fields) {
                Label nextLabel = ilgen.DefineLabel();
                // The comparer is closed over the field's own type, so each field uses its own
                // EqualityComparer<T>.
                Type comparerType = typeof(EqualityComparer<>).MakeGenericType(fieldInfo.FieldType);
                // TypeBuilder.GetMethod maps the open comparer's method onto the comparer closed
                // over a generic parameter of an unbuilt type; plain reflection cannot look it up
                // there.
                MethodInfo getDefaultEqualityComparer = TypeBuilder.GetMethod(comparerType, typeof(EqualityComparer<>).GetMethod("get_Default"));
                ilgen.EmitCall(OpCodes.Call, getDefaultEqualityComparer, null);
                ilgen.Emit(OpCodes.Ldarg_0);
                ilgen.Emit(OpCodes.Ldfld, fieldInfo);
                ilgen.Emit(OpCodes.Ldloc, other);
                ilgen.Emit(OpCodes.Ldfld, fieldInfo);
                MethodInfo equalsMethod = TypeBuilder.GetMethod(comparerType, typeof(EqualityComparer<>).GetMethods().First(p => p.Name == "Equals"));
                ilgen.EmitCall(OpCodes.Callvirt, equalsMethod, null);
                ilgen.Emit(OpCodes.Brtrue_S, nextLabel);
                ilgen.Emit(OpCodes.Ldc_I4_0);
                ilgen.Emit(OpCodes.Ret);
                ilgen.MarkLabel(nextLabel);
            }
            ilgen.Emit(OpCodes.Ldc_I4_1);
            ilgen.Emit(OpCodes.Ret);
        }

        /// <summary>
        /// Emits GetHashCode: it starts at 0 and XORs in each field's hash from
        /// EqualityComparer&lt;T&gt;.Default. Example: field hashes 5 and 3 give 0 ^ 5 ^ 3 = 6;
        /// with no fields the result is 0.
        /// </summary>
        public static void GenerateHashCode(TypeBuilder tb, List<FieldBuilder> fields) {
            ILGenerator ilgen = tb.DefineMethod("GetHashCode", MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig, typeof(int), Type.EmptyTypes)
                .GetILGenerator();
            ilgen.Emit(OpCodes.Ldc_I4_0);

            foreach (FieldInfo field in fields) {
                Type comparerType = typeof(EqualityComparer<>).MakeGenericType(field.FieldType);
                MethodInfo getDefaultEqualityComparer = TypeBuilder.GetMethod(comparerType, typeof(EqualityComparer<>).GetMethod("get_Default"));
                ilgen.EmitCall(OpCodes.Call, getDefaultEqualityComparer, null);
                ilgen.Emit(OpCodes.Ldarg_0);
                ilgen.Emit(OpCodes.Ldfld, field);
                MethodInfo hashCodeMethod = TypeBuilder.GetMethod(comparerType, typeof(EqualityComparer<>).GetMethods().First(p => p.Name == "GetHashCode"));
                ilgen.EmitCall(OpCodes.Callvirt, hashCodeMethod, null);
                ilgen.Emit(OpCodes.Xor);
            }

            ilgen.Emit(OpCodes.Ret);
        }

        /// <summary>
        /// Runs once before first use; the assembly is created with AssemblyBuilderAccess.Run, so
        /// it exists only in memory.
        /// </summary>
        static DynamicAnonymousType() {
            ModuleBuilder = AssemblyBuilder.DefineDynamicAssembly(DynamicAnonymousType.AssemblyName, AssemblyBuilderAccess.Run).DefineDynamicModule(AssemblyName.Name);
            DynamicAnonymousType.DynamicTypes = new Dictionary<string, Tuple<string, System.Type>>();
        }
    }
}
