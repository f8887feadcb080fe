using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Z.Expressions.Compiler.Shared
{
#if EF_LICENSE
    [ExcludeFromCodeCoverage]
#endif
    [ComVisible(false)]
    public class ZedParameterInfo : ParameterInfo
    {
        #region Fields

        public Type _ParameterType;
        public string _Name;

        #endregion

        public ZedParameterInfo(Type parameterType, string name)
        {
            _ParameterType = parameterType;
            _Name = name;
        }

        public override Type ParameterType => _ParameterType;

        public override string Name => _Name;
    }
}
