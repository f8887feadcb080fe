using System.Collections.Generic;
using System.Linq.Expressions;
using System.Runtime.InteropServices;

namespace Z.Expressions.CodeCompiler.CSharp {
    /// <summary>
    /// The Parameter Expression Info information
    /// </summary>
    [ComVisible(false)]
    public class ParameterExpressionInfo {
        /// <summary>
        /// True if the parameter is a ref or out parameter.
        /// </summary>
        public bool IsByRef;

        /// <summary>
        /// Support out parameter using member assignment (=)
        /// </summary>
        public bool IsOutAssignment;

        /// <summary>
        /// The name of the variable
        /// </summary>
        public string Name;

        /// <summary>
        /// The name of the parameter
        /// </summary>
        public string ParameterName;

        /// <summary>
        /// The possible types of the parameter
        /// </summary>
        public System.Type[] Types;

        /// <summary>
        /// The value expression of the parameter
        /// </summary>
        public Expression Value;
    
        /// <summary>
        /// The value expressions of the parameter
        /// </summary>
        public List<Expression> Values;

        /// <summary>
        /// Leaves every field unset, so Values and Types are null until assigned.
        /// </summary>
        public ParameterExpressionInfo() {

        }

        /// <summary>
        /// Stores both lists as given; Value, Name and the flags stay at their defaults until set
        /// by the caller.
        /// </summary>
        public ParameterExpressionInfo(List<Expression> expressions, System.Type[] types) {
            this.Values = expressions;
            this.Types = types;
        }
    }
}
