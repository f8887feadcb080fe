/*
 * Tests for EvalContext: each test builds its own context, registers a type, member, value,
 * keyword or option, checks what Execute returns, then undoes the registration and checks that the
 * same code is refused. Counter and CounterExtensions are fixtures with fixed results, so every
 * expected number can be traced by hand. EvalManager.DefaultContext and EvalManager.Cache are
 * shared by the whole process. The tests that touch them use names and cache prefixes of their
 * own, and they undo their changes in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.Compiler.Shared;
using Z.Expressions.Tests.RegistrationSamples;

namespace Z.Expressions.Tests.RegistrationSamples
{
    /// <summary>
    /// Fixture with predictable values: Seed is 5, Limit is 6, Next adds one, Value is hidden + 1 =
    /// 9, and Max puts "m" in front of its argument. For example, "Next(Seed) + Limit" gives
    /// Next(5) + 6 = 6 + 6 = 12.
    /// </summary>
    public class Counter
    {
        public static int Seed = 5;
        public static int Limit { get { return 6; } }
        public static int Next(int x) { return x + 1; }
        /// <summary>
        /// Private, so scripts reach it only while the context's binding flags include non-public
        /// members; the IsCaseSensitive test relies on this.
        /// </summary>
        private static int hidden = 8;
        public int Value { get { return hidden + 1; } }
        public string Max(string x) { return "m" + x; }
    }

    /// <summary>
    /// Extension fixtures: Twice doubles its receiver and Plus adds its argument, so "3.Twice()" is
    /// 6 and "3.Plus(4)" is 7.
    /// </summary>
    public static class CounterExtensions
    {
        public static int Twice(this int x) { return x * 2; }
        public static int Plus(this int x, int y) { return x + y; }
    }
}

namespace Z.Expressions.Tests
{
    public class EvalContextTests
    {
        /// <summary>
        /// Must match the namespace that Counter is declared in, or the namespace and
        /// using-directive registrations would not find it.
        /// </summary>
        private const string Namespace = "Z.Expressions.Tests.RegistrationSamples";

        /// <summary>
        /// Assert.ThrowsAny passes for any exception, including derived ones. A refusal can show up
        /// as EvalException or as some other type depending on where evaluation fails. Without
        /// parameters, the single-argument Execute is called.
        /// </summary>
        private static void Refused(EvalContext context, string code, object parameters = null)
        {
            Assert.ThrowsAny<Exception>(() => parameters == null ? context.Execute(code) : context.Execute(code, parameters));
        }

        [Fact]
        public void Types_TakeEffectByTypeNamespaceAssemblyAndUsing_AndUnregisteringRefusesThem()
        {
            var context = new EvalContext();
            // A fresh context does not know Counter, and the message check shows the failure is
            // the missing type and not some other error.
            Assert.Contains("type could not be found", Assert.Throws<EvalException>(() => context.Execute("Counter.Seed")).Message);

            context.RegisterType(typeof(Counter));
            Assert.Equal(5, context.Execute("Counter.Seed"));
            Assert.True(context.IsRegisteredType(typeof(Counter)));
            context.UnregisterType(typeof(Counter));
            // IsRegisteredType also takes a type name, and it reports false once the type is
            // removed.
            Assert.False(context.IsRegisteredType("Counter"));
            Refused(context, "Counter.Seed");

            var assembly = typeof(Counter).Assembly;
            // Register and Unregister calls return the context, so they chain straight into
            // Execute. Each form is undone before the next one, so each proves on its own that it
            // makes Counter visible.
            Assert.Equal(5, context.RegisterNamespace(assembly, Namespace).Execute("Counter.Seed"));
            Assert.True(context.IsRegisteredNamespace(assembly, Namespace));
            Refused(context.UnregisterNamespace(assembly, Namespace), "Counter.Seed");

            Assert.Equal(5, context.RegisterUsingDirective(Namespace).Execute("Counter.Seed"));
            Assert.True(context.IsRegisteredUsingDirective(Namespace));
            Refused(context.UnregisterUsingDirective(Namespace), "Counter.Seed");

            Assert.Equal(5, context.RegisterAssembly(assembly).Execute("Counter.Seed"));
            Refused(context.UnregisterAssembly(assembly), "Counter.Seed");

            // The test assembly is loaded in the current domain, so registering domain assemblies
            // is enough for a new context to see Counter.
            Assert.Equal(5, new EvalContext().RegisterDomainAssemblies().Execute("Counter.Seed"));

            // An alias names a type, a variable or a static member; a second one is refused.
            context.RegisterAlias("Mth", "Math").RegisterAlias("y", "x").RegisterAlias("Absolute", "Abs");
            // "Mth" stands for Math, so this is Math.Abs(-3) = 3.
            Assert.Equal(3, context.Execute("Mth.Abs(-3)"));
            // "y" is read as the parameter x, so x = 4 gives 4 + 1 = 5.
            Assert.Equal(5, context.Execute("y + 1", new { x = 4 }));
            Assert.Equal(2, context.Execute("Absolute(-2)"));
            Assert.True(context.IsRegisteredAlias("Mth", "Math"));
            // Assert.Throws needs the exact type, so a duplicate alias raises a plain Exception
            // and not an EvalException. Its message is the alias template filled with the repeated
            // name.
            var duplicate = Assert.Throws<Exception>(() => context.RegisterAlias("Mth", "Math"));
            Assert.Equal(string.Format(ExceptionMessage.UnexpectedAliasRegistered, "Mth"), duplicate.Message);
            Refused(context.UnregisterAlias("Mth"), "Mth.Abs(-3)");
        }

        [Fact]
        public void MissingTypes_AreAddedFromTheRegisteredAssemblies_OrListedInTheError()
        {
            // Auto-add searches only the assemblies registered for it; with just the core library
            // (the one holding object), Counter stays unknown.
            var context = new EvalContext { AutoAddMissingTypes = true };
            context.RegisterAutoAddMissingTypeAssembly(typeof(object).Assembly);
            Refused(context, "Counter.Seed");

            context.RegisterAutoAddMissingTypeAssembly(typeof(Counter).Assembly);
            Assert.True(context.IsRegisteredAutoAddMissingTypeAssembly(typeof(Counter).Assembly));
            Assert.Equal(5, context.Execute("Counter.Seed"));
            // MissingTypes lists what auto-add found for the last run, and the found type stays
            // registered afterwards.
            Assert.Equal(new[] { typeof(Counter) }, context.MissingTypes);
            Assert.True(context.IsRegisteredType(typeof(Counter)));

            // With retry-and-throw, the context finds Counter without any auto-add assembly
            // registered. It names the type's full name in the error and records it in
            // MissingTypes, but it does not register it.
            var retry = new EvalContext { RetryAndThrowMissingTypes = true };
            var error = Assert.Throws<EvalException>(() => retry.Execute("Counter.Seed"));
            Assert.Contains(typeof(Counter).FullName, error.Message);
            Assert.Equal(new[] { typeof(Counter) }, retry.MissingTypes);
            Assert.False(retry.IsRegisteredType(typeof(Counter)));
        }

        [Fact]
        public void Members_StaticAndExtension_TakeEffect_AndUnregisteringRefusesThem()
        {
            // The cache key counts the static member names only, so an emptied name would give
            // back the delegate compiled before the member was unregistered.
            var context = new EvalContext { UseCache = false };
            // Registering a type's static members makes them usable without the type prefix:
            // Next(Seed) + Limit = 6 + 6 = 12.
            context.RegisterStaticMember(typeof(Counter));
            Assert.Equal(12, context.Execute("Next(Seed) + Limit"));
            Assert.True(context.IsRegisteredStaticMember(typeof(Counter)));
            context.UnregisterStaticMember(typeof(Counter));
            Refused(context, "Seed");
            Refused(context, "Limit");
            Refused(context, "Next(1)");

            // Reflection handles for registering the field, the property and the method one at a
            // time, giving the same 12.
            var seed = typeof(Counter).GetField("Seed");
            var limit = typeof(Counter).GetProperty("Limit");
            var next = typeof(Counter).GetMethod("Next");
            context.RegisterStaticField(seed).RegisterStaticProperty(limit).RegisterStaticMethod(next);
            Assert.Equal(12, context.Execute("Next(Seed) + Limit"));
            Assert.True(context.IsRegisteredStaticField(seed) && context.IsRegisteredStaticProperty(limit) && context.IsRegisteredStaticMethod(next));
            // UnregisterStaticMethod is given a method name here rather than the MethodInfo.
            context.UnregisterStaticField(seed).UnregisterStaticProperty(limit).UnregisterStaticMethod("Next");
            Refused(context, "Seed");
            Refused(context, "Limit");
            Refused(context, "Next(1)");

            context.RegisterExtensionMethod(typeof(CounterExtensions));
            Assert.Equal(6, context.Execute("3.Twice()"));
            // Extension methods also apply to a parameter value: x = 3, so Plus(4) gives 7.
            Assert.Equal(7, context.Execute("x.Plus(4)", new { x = 3 }));
            Assert.True(context.IsRegisteredExtensionMethod(typeof(CounterExtensions)));
            context.UnregisterExtensionMethod(typeof(CounterExtensions));
            Refused(context, "3.Twice()");
            // Registering the single Twice MethodInfo is enough to bring the call back.
            context.RegisterExtensionMethod(typeof(CounterExtensions).GetMethod("Twice"));
            Assert.Equal(6, context.Execute("3.Twice()"));
            // A call with no receiver inside a block looks outward scope by scope, and is refused.
            Assert.True(Task.Run(() => Refused(context, "{ return Twice(); }")).Wait(10000));

            // In safe mode a member of an unregistered type runs only once it is registered.
            context.SafeMode = true;
            var parameters = new { c = new Counter() };
            // Value is an instance property of Counter, which is not registered, so safe mode
            // refuses it.
            Assert.Contains("not supported in safe mode", Assert.Throws<EvalException>(() => context.Execute("c.Value", parameters)).Message);
            context.RegisterMember(typeof(Counter).GetProperty("Value"));
            // hidden 8 + 1 = 9 once the property itself is registered.
            Assert.Equal(9, context.Execute("c.Value", parameters));
            Assert.True(context.IsRegisteredMember(typeof(Counter).GetProperty("Value")));
            // Unregistering by type also removes the property that was registered on its own.
            context.UnregisterMember(typeof(Counter));
            Refused(context, "c.Value", parameters);
        }

        [Fact]
        public void Values_ConstantsVariablesAndFactory_TakeEffect_AndUnregisteringRefusesThem()
        {
            var context = new EvalContext();
            context.RegisterGlobalConstant("K", 5);
            Assert.Equal(10, context.Execute("K * 2"));
            Assert.True(context.IsRegisteredGlobalConstant("K", 5));
            // A constant name can be registered only once, and the error uses the same alias
            // message template.
            Assert.Equal(string.Format(ExceptionMessage.UnexpectedAliasRegistered, "K"), Assert.Throws<Exception>(() => context.RegisterGlobalConstant("K", 6)).Message);
            Refused(context.UnregisterGlobalConstant("K"), "K");

            // A global variable is read and written through the context on each run.
            context.RegisterGlobalVariable("V", 2);
            // V starts at 2; the assignment stores 3 in the context and also returns it.
            Assert.Equal(3, context.Execute("V = V + 1"));
            Assert.Equal(3, context.AliasGlobalVariables["V"]);
            Assert.Equal(string.Format(ExceptionMessage.UnexpectedAliasRegistered, "V"), Assert.Throws<Exception>(() => context.RegisterGlobalVariable("V", 1)).Message);
            Refused(context.UnregisterGlobalVariable("V"), "V");

            // The third argument exposes the instance's members unqualified: Max("q") gives "mq",
            // and adding Value 9 concatenates to "mq9".
            context.RegisterGlobalVariable("C", new Counter(), true);
            Assert.Equal("mq9", context.Execute("Max(\"q\") + Value"));

            var dictionary = new Dictionary<string, object> { { "D", 7 } };
            // Registering the dictionary itself means its entries are looked up on each run: 7 + 1
            // = 8, then 9 + 1 = 10 after the entry changes.
            context.RegisterGlobalVariable(dictionary);
            Assert.Equal(8, context.Execute("D + 1"));
            dictionary["D"] = 9;
            Assert.Equal(10, context.Execute("D + 1"));
            Refused(context.UnregisterGlobalVariable(dictionary), "D + 1");

            context.RegisterLocalVariable("L", 4);
            Assert.Equal(8, context.Execute("L * 2"));
            Assert.True(context.IsRegisteredLocalVariable("L", 4));
            Refused(context.UnregisterLocalVariable("L"), "L");

            // The factory is asked about names that nothing else resolves. Only "Q" is answered,
            // with 11, so "Q + 1" is 12; setting the factory to null makes Q unknown again.
            context.VariableFactory = argument =>
            {
                if (argument.Name == "Q")
                {
                    argument.Value = 11;
                    argument.IsHandled = true;
                }
            };
            Assert.Equal(12, context.Execute("Q + 1"));
            context.VariableFactory = null;
            Refused(context, "Q + 1");

            // DefaultContext serves both the string Execute extension and Eval.Execute. The name
            // is unusual so it cannot collide with another test, and finally removes it even when
            // an assertion fails.
            EvalManager.DefaultContext.RegisterGlobalConstant("EvalContextTestsK", 41);
            try
            {
                Assert.Equal(42, "EvalContextTestsK + 1".Execute());
                Assert.Equal(41, Eval.Execute("EvalContextTestsK"));
            }
            finally
            {
                EvalManager.DefaultContext.UnregisterGlobalConstant("EvalContextTestsK");
            }

            // Once the constant is removed from the default context, the same code fails.
            Assert.Throws<EvalException>(() => "EvalContextTestsK + 1".Execute());
        }

        [Fact]
        public void Keyword_CallsItsExtensionMethod_UntilUnregistered()
        {
            var context = new EvalContext().RegisterExtensionMethod(typeof(CounterExtensions));
            // A keyword rewrites "a word b" into a call of the named extension method. "3 plus 4"
            // becomes 3.Plus(4) = 7, and "x twice" with x = 4 becomes 8. The extension methods
            // must be registered for the keywords to work.
            context.RegisterKeyword("plus", "Plus").RegisterKeyword("twice", "Twice");

            Assert.Equal(7, context.Execute("3 plus 4"));
            Assert.Equal(8, context.Execute("x twice", new { x = 4 }));
            Assert.True(context.IsRegisteredKeyword("plus"));

            context.UnregisterKeyword("plus");
            Assert.False(context.IsRegisteredKeyword("plus"));
            Refused(context, "3 plus 4");
        }

        [Fact]
        public void UnregisterAll_DefaultAliases_Clone_AndDispose()
        {
            var context = new EvalContext();
            context.RegisterGlobalConstant("K", 1).RegisterType(typeof(Counter));
            // A new context already knows StringBuilder: "ab" has Length 2.
            Assert.Equal(2, context.Execute("new StringBuilder(\"ab\").Length"));

            // UnregisterAll also removes the default registrations, so even StringBuilder is
            // refused afterwards.
            context.UnregisterAll();
            Refused(context, "K");
            Refused(context, "Counter.Seed");
            Refused(context, "new StringBuilder(\"ab\").Length");

            // The safe default aliases restore StringBuilder but not File; the unsafe set adds
            // File, and File.Exists on a missing path gives false.
            context.RegisterDefaultAliasSafe();
            Assert.Equal(2, context.Execute("new StringBuilder(\"ab\").Length"));
            Refused(context, "File.Exists(\"/none\")");
            context.RegisterDefaultAliasUnsafe();
            Assert.Equal(false, context.Execute("File.Exists(\"/none\")"));

            // A clone keeps every registration, and its own changes do not reach the original.
            var original = new EvalContext();
            original.RegisterExtensionMethod(typeof(CounterExtensions)).RegisterKeyword("plus", "Plus");
            original.RegisterGlobalConstant("K", 1).RegisterGlobalVariable("C", new Counter(), true);
            var clone = original.Clone();
            Assert.Equal(7, clone.Execute("3 plus 4"));
            // K 1 + Value 9 = 10, so the clone has both the constant and the global Counter
            // instance.
            Assert.Equal(10, clone.Execute("K + Value"));

            clone.UnregisterGlobalConstant("K").RegisterGlobalConstant("Z", 2).RegisterType(typeof(Counter));
            clone.UnregisterKeyword("plus");
            Assert.Equal(7, original.Execute("3 plus 4"));
            Assert.Equal(1, original.Execute("K"));
            Refused(original, "Z");
            Refused(original, "Counter.Seed");
            Assert.Equal(5, clone.Execute("Counter.Seed"));

            // After Dispose, the context refuses even the constant expression "1".
            clone.Dispose();
            Refused(clone, "1");
        }

        [Fact]
        public void SafeMode_RefusesFileAndProcessCalls_OfTypesThatAreNotRegistered()
        {
            var context = new EvalContext();
            context.UnregisterAll();
            // Even after UnregisterAll and only the safe defaults, the fully qualified File name
            // still resolves outside safe mode.
            context.RegisterDefaultAliasSafe();
            Assert.Equal(false, context.Execute("System.IO.File.Exists(\"/none\")"));

            // Safe mode refuses File, Process and FileInfo members, while Math, which is not in
            // that set, still runs.
            context.SafeMode = true;
            Assert.Contains("not supported in safe mode", Assert.Throws<EvalException>(() => context.Execute("System.IO.File.Exists(\"/none\")")).Message);
            Assert.Contains("not supported in safe mode", Assert.Throws<EvalException>(() => context.Execute("p.Refresh()", new { p = Process.GetCurrentProcess() })).Message);
            Assert.Contains("not supported in safe mode", Assert.Throws<EvalException>(() => context.Execute("f.Name", new { f = new FileInfo("x") })).Message);
            Assert.Equal(2, context.Execute("Math.Abs(-2)"));

            // Registering File explicitly makes its calls allowed again in safe mode.
            context.RegisterType(typeof(File));
            Assert.Equal(false, context.Execute("System.IO.File.Exists(\"/none\")"));
        }

        [Fact]
        public void MaxLoopIteration_StopsAnEndlessLoop()
        {
            // With a limit of 10, an endless loop throws, while a loop of five iterations stays
            // under it.
            var context = new EvalContext { MaxLoopIteration = 10 };

            var error = Assert.ThrowsAny<Exception>(() => context.Execute("while(true){}"));
            Assert.Contains("maximum loop iteration allowed (Max = 10)", error.Message);
            Assert.Equal(5, context.Execute("int i = 0; while(i < 5){ i++; } return i;"));

            // Null removes the limit, so fifty iterations run.
            context.MaxLoopIteration = null;
            Assert.Equal(50, context.Execute("int i = 0; while(i < 50){ i++; } return i;"));
        }

        [Fact]
        public void IsCaseSensitive_AndBindingFlags_ChangeHowNamesAreFound()
        {
            var context = new EvalContext();
            // By default, name lookup ignores case, so "length" and "math.abs" resolve.
            Assert.Equal(3, context.Execute("\"abc\".length"));
            Assert.Equal(2, context.Execute("math.abs(-2)"));

            context.IsCaseSensitive = true;
            Refused(context, "\"abc\".length");
            Refused(context, "math.abs(-2)");
            Assert.Equal(3, context.Execute("\"abc\".Length"));

            context.IsCaseSensitive = false;
            Assert.Equal(3, context.Execute("\"abc\".length"));

            context.RegisterType(typeof(Counter));
            // The default binding flags reach the private hidden field (8). Public | IgnoreCase
            // refuses it, but the lookup stays case-insensitive, so "seed" still gives 5.
            Assert.Equal(8, context.Execute("Counter.hidden"));
            context.BindingFlags = BindingFlags.Public | BindingFlags.IgnoreCase;
            Refused(context, "Counter.hidden");
            Assert.Equal(5, context.Execute("Counter.seed"));
        }

        [Fact]
        public void Options_ChangeTheCompiledCode_EvenAfterTheSameCodeRanWithoutThem()
        {
            // A prefix of its own keeps the shared cache from answering with another test's compile.
            var context = new EvalContext { CacheKeyPrefix = nameof(Options_ChangeTheCompiledCode_EvenAfterTheSameCodeRanWithoutThem) };
            Assert.Equal(3, context.Execute("1 + 2"));
            // Constant folding makes "1 + 2" compile to the boxed constant 3. With folding
            // disabled, the same text compiles to the addition itself, so the option takes part in
            // the cache key.
            Assert.Equal("Convert(3, Object)", context.LastCompiledExpression.ToString());
            context.DisableConstantFolding = true;
            Assert.Equal(3, context.Execute("1 + 2"));
            Assert.Equal("Convert((1 + 2), Object)", context.LastCompiledExpression.ToString());

            Assert.Equal('z', context.Execute("'z'"));
            context.ForceCharAsString = true;
            Assert.Equal("z", context.Execute("'z'"));

            context.RegisterGlobalVariable("W", 2);
            // The assignment is read as a comparison, 2 == 3, so the result is false and W keeps
            // 2; with the option off it stores 3.
            context.UseEqualsAssignmentAsEqualsOperator = true;
            Assert.Equal(false, context.Execute("W = 3"));
            Assert.Equal(2, context.AliasGlobalVariables["W"]);
            context.UseEqualsAssignmentAsEqualsOperator = false;
            Assert.Equal(3, context.Execute("W = 3"));

            // The flag lets an unprefixed call reach an instance method of the parameter: Max("q")
            // gives "mq".
            context.ForceIncludeInstanceMethodFromParameter = true;
            Assert.Equal("mq", context.Execute("Max(\"q\")", new Counter()));
            context.ForceIncludeInstanceMethodFromParameter = false;
            Refused(context, "Max(\"q\")", new Counter());

            var list = new List<int> { 1 };
            // Adding to a list fails by default. With the flag on, + appends, - removes and + with
            // a list appends each item: {1} becomes {1, 3}, then {3}, then {3, 4, 5}.
            Assert.ThrowsAny<Exception>(() => context.Execute("a + 3", new { a = list }));
            context.AllowAddSubtractOperatorToCollection = true;
            context.Execute("a + 3", new { a = list });
            context.Execute("a - 1", new { a = list });
            context.Execute("a + b", new { a = list, b = new List<int> { 4, 5 } });
            Assert.Equal(new[] { 3, 4, 5 }, list);

            // Two positional parameters: by default, members of both are not found together. With
            // the flag on, Value 9 + Count 3 (the list from the step above) = 12.
            Assert.ThrowsAny<Exception>(() => context.Execute("Value + Count", new Counter(), list));
            context.IncludeMemberFromAllParameters = true;
            Assert.Equal(12, context.Execute("Value + Count", new Counter(), list));
        }

        [Fact]
        public void Cache_IsSharedByPrefix_KeptLocally_OrSkipped()
        {
            var first = new EvalContext { CacheKeyPrefix = "EvalContextTests" };
            var second = new EvalContext { CacheKeyPrefix = "EvalContextTests" };
            // Contexts with the same prefix and code get the same delegate from EvalManager.Cache,
            // whose key begins with "prefix;code;".
            Assert.Same(first.Compile("1 + 2 + 3"), second.Compile("1 + 2 + 3"));
            Assert.Contains(EvalManager.Cache, entry => entry.Key.StartsWith("EvalContextTests;1 + 2 + 3;"));

            second.CacheKeyPrefix = "EvalContextTests2";
            // A different prefix gives a different key, so the delegate is compiled again.
            Assert.NotSame(first.Compile("1 + 2 + 3"), second.Compile("1 + 2 + 3"));

            // The local cache repeats delegates within one context but does not share the global
            // cache's entries.
            var local = new EvalContext { CacheKeyPrefix = "EvalContextTests", UseLocalCache = true };
            Assert.Same(local.Compile("1 + 2 + 3"), local.Compile("1 + 2 + 3"));
            Assert.NotSame(first.Compile("1 + 2 + 3"), local.Compile("1 + 2 + 3"));

            // With caching off, every compile is new and nothing is added to the global cache
            // under this prefix.
            var uncached = new EvalContext { CacheKeyPrefix = "EvalContextTests3", UseCache = false };
            Assert.NotSame(uncached.Compile("1 + 2 + 3"), uncached.Compile("1 + 2 + 3"));
            Assert.DoesNotContain(EvalManager.Cache, entry => entry.Key.StartsWith("EvalContextTests3;"));
        }

        [Fact]
        public void Tokenize_ReadsCharLiterals_AsThisContextsForceCharAsStringSays()
        {
            var context = new EvalContext();
            // The char token's value is the letter without quotes, and x is a plain literal token.
            var tokens = context.Tokenize("'a' + x");
            Assert.Equal(new[] { SyntaxKind.Char, SyntaxKind.PlusToken, SyntaxKind.Literal }, tokens.Select(t => t.Kind));
            Assert.Equal(new[] { "a", "+", "x" }, tokens.Select(t => t.Value));

            context.ForceCharAsString = true;
            // The same text tokenizes to a String token once ForceCharAsString is set on this
            // context.
            Assert.Equal(SyntaxKind.String, context.Tokenize("'a' + x")[0].Kind);
        }
    }
}
