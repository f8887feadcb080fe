using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Z.Expressions.Compiler.Shared
{
#if EF_LICENSE
    [ExcludeFromCodeCoverage]
#endif
    [ComVisible(false)]
    public class ZedMethodInfo : MethodInfo
    {
        #region Fields

        public Delegate InvokeExpression;

        public MethodInfo MethodInfo;
        public LambdaExpression ExpressionToCall;

        public bool IsExtensionAttribute;
        public ParameterInfo[] _Parameters;
        public string _Name;
        public MethodAttributes _Attributes;
        public Type _ReturnType;
        public Type _DeclareType;

        #endregion

        public ZedMethodInfo(Delegate invokeExpression, Type returnType, string name, bool isExtensionAttribute, ParameterInfo[] parameters)
        {
            InvokeExpression = invokeExpression;
            _ReturnType = returnType;
            _Name = name;
            IsExtensionAttribute = isExtensionAttribute;
            _Parameters = parameters;
            _DeclareType = typeof(ZedMethodInfo);
            _Attributes = MethodAttributes.Static | MethodAttributes.Family | MethodAttributes.FamANDAssem;
        }

        public ZedMethodInfo(MethodInfo methodInfo, bool isExtensionAttribute, LambdaExpression expression)
        {
            MethodInfo = methodInfo;
            ExpressionToCall = expression;
            IsExtensionAttribute = isExtensionAttribute;
            _ReturnType = methodInfo.ReturnType;
            _DeclareType = typeof(ZedMethodInfo);
            _Attributes = MethodAttributes.Static | MethodAttributes.Family | MethodAttributes.FamANDAssem;
            _Name = methodInfo.Name;
            _Parameters = methodInfo.GetParameters();
            InvokeExpression = null;
        }

        public override bool IsDefined(Type attributeType, bool inherit)
        {
            if (attributeType == typeof(ExtensionAttribute)) return IsExtensionAttribute;
            if (attributeType == typeof(ZedMethodInfoAttribute)) return true;
            throw new NotImplementedException();
        }

        public override object[] GetCustomAttributes(bool inherit)
        {
            throw new NotImplementedException();
        }

        public override ParameterInfo[] GetParameters()
        {
            return _Parameters;
        }

        public override MethodImplAttributes GetMethodImplementationFlags()
        {
            throw new NotImplementedException();
        }

        public override object Invoke(object obj, BindingFlags invokeAttr, Binder binder, object[] parameters, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        public override MethodInfo GetBaseDefinition()
        {
            throw new NotImplementedException();
        }

        public override string Name => _Name;

        public override ICustomAttributeProvider ReturnTypeCustomAttributes { get; }

        public override Type ReflectedType { get; }

        public override RuntimeMethodHandle MethodHandle { get; }

        public override Type ReturnType => _ReturnType;
        public override Type DeclaringType => _DeclareType;

        public override MethodAttributes Attributes => _Attributes;

        public override object[] GetCustomAttributes(Type attributeType, bool inherit)
        {
            throw new NotImplementedException();
        }
    }
}
