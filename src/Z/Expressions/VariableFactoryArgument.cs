/*
 * A mutable carrier with four get/set properties over private fields: a handled flag, a name, an
 * object value and a flag for whether the value is an expression. It holds no logic or validation
 * beyond plain storage.
 */
using System.Runtime.InteropServices;

namespace Z.Expressions
{
    [ComVisible(false)]
    public class VariableFactoryArgument
    {
        private bool _isHandled;
        private string _name;
        private object _value;
        private bool _isExpressionValue;

        public bool IsHandled
        {
            get => _isHandled;
            set => _isHandled = value;
        }

        public string Name
        {
            get => _name;
            set => _name = value;
        }

        public object Value
        {
            get => _value;
            set => _value = value;
        }

        public bool IsExpressionValue
        {
            get => _isExpressionValue;
            set => _isExpressionValue = value;
        }
    }
}
