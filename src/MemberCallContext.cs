/*
 * Carries the state gathered while resolving one member call and turns it into the final argument
 * list, putting the call target first for two of the stages.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using Z.Expressions.CodeCompiler.CSharp;
using Type = System.Type;

internal class MemberCallContext {
    internal ParameterInfo[] Parameters;
    internal int ParameterCount;
    internal List<Expression> Arguments;
    internal bool IsAmbiguous, IsExtension;
    internal int ParamsForm, Stage;
    internal MethodInfo Method, SetMethod;
    internal PropertyInfo IndexerProperty;
    internal Type[] ArgumentTypes;
    internal Dictionary<int, int> ConversionRanks = new Dictionary<int, int>();
    internal PropertyInfo CountProperty, ItemProperty;
    internal ExpressionScope Scope;
    internal Type ReceiverType;
    internal Expression Target;

    public List<Expression> BuildArgumentList() {
        var arguments = OverloadResolver.BuildArgumentList(this);
        // Stages 3 and 4 both put Target ahead of the arguments that OverloadResolver builds from
        // this context; any other Stage returns that list unchanged.
        if (this.Stage == 3) {
            arguments.Insert(0, this.Target);
        }
        else if (this.Stage == 4) {
            arguments.Insert(0, this.Target);
        }

        return arguments;
    }
}
