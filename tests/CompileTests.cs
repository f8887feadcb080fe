/*
 * xUnit tests of the Compile overloads, both on EvalContext and as string extensions. They check
 * that each parameter shape reads its values and that a compiled delegate can be called again with
 * new values. They also check that the cache returns one delegate for repeated code, and that bad
 * parameter names or members raise EvalException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Xunit;
using Z.Expressions.Compiler.Shared;

namespace Z.Expressions.Tests
{
    public class CompileTests
    {
        [Fact]
        public void Compile_WithoutParameters()
        {
            // Called twice to show the delegate gives the same value when reused.
            var compiled = "1 + 2".Compile();

            Assert.Equal(3, compiled());
            Assert.Equal(3, compiled());
        }

        [Fact]
        public void Compile_ValuesByPositionFromAnEnumerable()
        {
            var compiled = new EvalContext().Compile("{0} + {1}", new List<Type> { typeof(int), typeof(long) });
            var fromArray = "{0} * {1}".Compile(new[] { typeof(int), typeof(int) });

            // An int plus a long gives a long, so the result is 3L, not 3.
            Assert.Equal(3L, compiled(new object[] { 1, 2L }));
            Assert.Equal(30L, compiled(new object[] { 10, 20L }));
            // The array extension takes int[] as the IEnumerable: 2 * 3 = 6.
            Assert.Equal(6, fromArray(new[] { 2, 3 }));
            Assert.Equal(20, fromArray(new[] { 4, 5 }));
        }

        [Fact]
        public void Compile_ValuesByNameFromADictionary()
        {
            var types = new Dictionary<string, Type> { ["a"] = typeof(int), ["my value"] = typeof(int) };
            // The name "my value" contains a space, yet it is read as one parameter: 1 + 2 = 3.
            var compiled = "a + my value".Compile(types);

            Assert.Equal(3, compiled(new Dictionary<string, object> { ["a"] = 1, ["my value"] = 2 }));
            Assert.Equal(30, compiled(new Dictionary<string, object> { ["a"] = 10, ["my value"] = 20 }));
        }

        [Fact]
        public void Compile_WritableVariable_WritesBackIntoTheDictionary()
        {
            var compiled = new EvalContext().Compile("a = a + b; a", new Dictionary<string, Type> { ["a"] = typeof(int), ["b"] = typeof(int) }, true);
            var values = new Dictionary<string, object> { ["a"] = 1, ["b"] = 5 };

            // First call: a = 1 + 5 = 6 is written into values. The second call starts from that 6
            // and gives 11.
            Assert.Equal(6, compiled(values));
            Assert.Equal(6, values["a"]);
            Assert.Equal(11, compiled(values));
            Assert.Equal(11, values["a"]);
        }

        [Fact]
        public void Compile_OneToNineTypes()
        {
            var one = "{0} * 2".Compile(typeof(int));
            var nine = "{0}+{1}+{2}+{3}+{4}+{5}+{6}+{7}+{8}".Compile(typeof(int), typeof(int), typeof(int), typeof(int), typeof(int), typeof(int), typeof(int), typeof(int), typeof(int));

            Assert.Equal(42, one(21));
            Assert.Equal(4, one(2));
            // The numbers 1 through 9 sum to 45.
            Assert.Equal(45, nine(1, 2, 3, 4, 5, 6, 7, 8, 9));
            Assert.Equal(9, nine(1, 1, 1, 1, 1, 1, 1, 1, 1));
        }

        [Fact]
        public void Compile_TypedDelegate_WithPositionsOrNames()
        {
            var byPosition = "{0} + {1}".Compile<Func<int, int, int>>();
            var byName = "x * y".Compile<Func<int, int, int>>("x", "y");
            // Action returns void, so the code runs only for its effect; two calls add two items.
            var action = new EvalContext().Compile<Action<List<int>>>("list.Add(1)", new[] { "list" });
            var list = new List<int>();
            action(list);
            action(list);

            Assert.Equal(7, byPosition(3, 4));
            Assert.Equal(1, byPosition(-3, 4));
            Assert.Equal(12, byName(3, 4));
            Assert.Equal(15, byName(3, 5));
            Assert.Equal(2, list.Count);
            // decimal times int? gives decimal?, which matches the delegate's return type: 2.5 * 3
            // = 7.5.
            Assert.Equal(7.5m, "p * q".Compile<Func<decimal, int?, decimal?>>("p", "q")(2.5m, 3));
        }

        [Fact]
        public void Compile_ObjectTypes_ExposeTheMembersNoOtherParameterHas()
        {
            // Item1 belongs to both parameters, so neither exposes it and the global variable answers.
            var context = new EvalContext().RegisterGlobalVariable("Item1", 7);
            var compiled = context.Compile("Item1 + Item2", typeof(Tuple<int>), typeof(Tuple<int, int>));

            // Item2 exists only on Tuple<int, int> and gives 2. The global Item1 gives 7, so the
            // sum is 9.
            Assert.Equal(9, compiled(Tuple.Create(1), Tuple.Create(1, 2)));
        }

        [Fact]
        public void Compile_SameCodeAgain_GivesTheCachedDelegate()
        {
            var context = new EvalContext();
            // With the cache on, the same code returns the same delegate instance; with UseCache
            // off, each call compiles anew.
            Assert.Same(context.Compile("7 * 6"), context.Compile("7 * 6"));

            context.UseCache = false;
            Assert.NotSame(context.Compile("7 * 6"), context.Compile("7 * 6"));
        }

        [Fact]
        public void Compile_WrongParameterCountOrType_GivesTheLibraryError()
        {
            var context = new EvalContext();

            var count = Assert.Throws<EvalException>(() => context.Compile<Func<int, int>>("x", new[] { "x", "y" }));
            Assert.Equal("Oops! The delegate takes 1 parameter(s), but 2 parameter name(s) were given.", count.Message);
            // int has no Foo method, so binding fails inside Compile, before any call.
            var type = Assert.Throws<EvalException>(() => context.Compile("{0}.Foo()", typeof(int)));
            Assert.StartsWith("Oops! No applicable member has been found for the expression.", type.Message);
        }
    }
}
