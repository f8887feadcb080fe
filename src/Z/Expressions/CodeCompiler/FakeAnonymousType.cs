using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Z.Expressions.CodeCompiler
{
#if EF_LICENSE
    [ExcludeFromCodeCoverage]
#endif
    [ComVisible(false)]
    public class FakeAnonymousType
    {
        #region Members

        public Dictionary<string, object> Properties = new Dictionary<string, object>();

        #endregion

        public T GetValue<T>(string name)
        {
            return (T)Properties[name];
        }

        public void Add<T>(string name, T value)
        {
            Properties.Add(name, value);
        }
    }
}
