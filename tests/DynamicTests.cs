/*
 * xUnit tests of late binding. Members, operators, indexers, methods and constructors on
 * ExpandoObject values and on values typed as object are resolved from their runtime types, and
 * written back where the code assigns. Further tests cover the options that change this: the
 * missing-member factory, case-insensitive lookup, UseTypeBeforeDynamic and
 * DisableDynamicResolution.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Reflection;
using Microsoft.CSharp.RuntimeBinder;
using Xunit;

namespace Z.Expressions.Tests
{
    public class DynamicTests
    {
        /// <summary>
        /// Builds a fresh nested expando with A = 1, Name = "x" and Inner.B = 5, used by several
        /// tests.
        /// </summary>
        private static ExpandoObject Person()
        {
            dynamic inner = new ExpandoObject();
            inner.B = 5;
            dynamic person = new ExpandoObject();
            person.A = 1;
            person.Name = "x";
            person.Inner = inner;
            return person;
        }

        [Fact]
        public void Expando_MembersAreReadAndWritten()
        {
            var e = Person();
            var context = new EvalContext();

            Assert.Equal(10, context.Execute("e.Inner.B * 2", new { e }));
            // Passing the expando itself, not wrapped, exposes its members as top-level names: 1 +
            // 5 = 6.
            Assert.Equal(6, context.Execute("A + Inner.B", e));
            // NAME finds Name because the default binding flags ignore case. The last lines of
            // this test remove IgnoreCase, and the same read then throws.
            Assert.Equal("x", context.Execute("e.NAME", new { e }));

            context.Execute("e.Inner.B = 9", new { e });
            // Assigning a member the expando lacks adds it, as New = 3 shows.
            context.Execute("e.New = 3", new { e });
            Assert.Equal(9, ((dynamic)e).Inner.B);
            Assert.Equal(3, ((dynamic)e).New);

            context.BindingFlags &= ~BindingFlags.IgnoreCase;
            Assert.Throws<RuntimeBinderException>(() => context.Execute("e.NAME", new { e }));
        }

        [Fact]
        public void MissingMember_IsAnsweredByTheFactory()
        {
            var context = new EvalContext();
            // Without a factory, a missing member throws RuntimeBinderException.
            Assert.Throws<RuntimeBinderException>(() => context.Execute("e.Zed", new { e = Person() }));

            // The factory gets the target and the member name. It answers alike for an expando, a
            // string, an exception and a list element, while an existing member such as A is still
            // read.
            context.DynamicGetMemberMissingValueFactory = (obj, name) => name + "?";
            Assert.Equal("Zed?", context.Execute("e.Zed", new { e = Person() }));
            Assert.Equal("Zed?", context.Execute("o.Zed", new { o = (object)"s" }));
            Assert.Equal("Zed?", context.Execute("e.Zed", new { e = new SystemException() }));
            Assert.Equal("Zed?", context.Execute("l[0].Zed", new { l = new List<string> { "s" } }));
            Assert.Equal(1, context.Execute("e.A", new { e = Person() }));
        }

        [Fact]
        public void BinaryOperators_BindOnRuntimeTypes()
        {
            var context = new EvalContext();

            Assert.Equal(3, context.Execute("e.A + 2", new { e = Person() }));
            // Operands typed object bind on their runtime types: int plus long gives long 5L, and
            // string plus int concatenates to "a3".
            Assert.Equal(5L, context.Execute("x + y", new { x = (object)2, y = (object)3L }));
            Assert.Equal("a3", context.Execute("x + y", new { x = (object)"a", y = (object)3 }));
            Assert.Equal(true, context.Execute("e.A == 1", new { e = Person() }));
            Assert.Equal(false, context.Execute("e.A > 5", new { e = Person() }));
            Assert.Equal(false, context.Execute("x && y", new { x = (object)true, y = (object)false }));
            Assert.Equal(true, context.Execute("x || y", new { x = (object)false, y = (object)true }));
            Assert.Equal("p", context.Execute("e.A > 0 ? \"p\" : \"n\"", new { e = Person() }));
            // checked reaches the late-bound addition, so int.MaxValue + 1 throws.
            Assert.Throws<OverflowException>(() => context.Execute("checked(x + 1)", new { x = (object)int.MaxValue }));

            context.UseCaretForExponent = true;
            // With UseCaretForExponent, ^ is a power and yields a double: 3 squared is 9.0.
            Assert.Equal(9.0, context.Execute("x ^ 2", new { x = (object)3 }));
        }

        [Fact]
        public void CompoundAssignment_WritesBackLateBound()
        {
            var e = Person();
            var list = new List<int> { 1, 2 };
            var context = new EvalContext();

            // The compound assignment writes back into the expando and yields the new value: 1 - 3
            // = -2.
            Assert.Equal(-2, context.Execute("e.A -= 3", new { e }));
            Assert.Equal(-2, ((dynamic)e).A);
            // Element 1 of the list: 2 + 7 = 9, which is stored in the list too.
            Assert.Equal(9, context.Execute("o[1] += 7", new { o = (object)list }));
            Assert.Equal(9, list[1]);
            Assert.Equal("ab", context.Execute("var a = x; a += \"b\"; a", new { x = (object)"a" }));
        }

        [Fact]
        public void UnaryOperators_BindOnRuntimeTypes()
        {
            var context = new EvalContext();

            Assert.Equal(-1, context.Execute("-e.A", new { e = Person() }));
            Assert.Equal(false, context.Execute("!x", new { x = (object)true }));
            // ~5 is -6 in two's complement.
            Assert.Equal(-6, context.Execute("~x", new { x = (object)5 }));
            // Postfix returns the value before the increment, 1; the next case reads o afterwards
            // and gets 2.
            Assert.Equal(1, context.Execute("var o = x; return o++;", new { x = (object)1 }));
            Assert.Equal(2, context.Execute("var o = x; o++; return o;", new { x = (object)1 }));
            Assert.Equal(0, context.Execute("var o = x; --o; return o;", new { x = (object)1 }));
        }

        [Fact]
        public void Index_ReadsListArrayAndDictionary()
        {
            var context = new EvalContext();

            Assert.Equal(2, context.Execute("o[1]", new { o = (object)new List<int> { 1, 2 } }));
            Assert.Equal(3, context.Execute("o[i]", new { o = (object)new[] { 1, 2, 3 }, i = (object)2 }));
            // Two indexes on a 2D array: row 1, column 0 holds 3.
            Assert.Equal(3, context.Execute("o[1, 0]", new { o = (object)new[,] { { 1, 2 }, { 3, 4 } } }));
            Assert.Equal(4, context.Execute("o[\"k\"]", new { o = (object)new Dictionary<string, int> { { "k", 4 } } }));
        }

        [Fact]
        public void IndexSet_WritesAndGivesTheValue()
        {
            var list = new List<int> { 1, 2 };
            var array = new[] { 1, 2 };
            var dictionary = new Dictionary<string, int>();
            var context = new EvalContext();

            Assert.Equal(7, context.Execute("o[1] = 7", new { o = (object)list }));
            context.Execute("o[0] = 8", new { o = (object)array });
            context.Execute("o[\"k\"] = 6", new { o = (object)dictionary });

            Assert.Equal(7, list[1]);
            Assert.Equal(8, array[0]);
            Assert.Equal(6, dictionary["k"]);
        }

        [Fact]
        public void Method_IsChosenOnRuntimeTypes()
        {
            dynamic e = new ExpandoObject();
            e.F = (Func<int, int>)(i => i * 2);
            var list = new List<int> { 1, 2 };
            var context = new EvalContext();

            Assert.Equal("ABC", context.Execute("o.ToUpper()", new { o = (object)"abc" }));
            // The runtime type char selects IndexOf(char), and 'c' is at 2. Below, a string s with
            // the object argument "bc" selects IndexOf(string) and gives 1.
            Assert.Equal(2, context.Execute("o.IndexOf(x)", new { o = (object)"abc", x = (object)'c' }));
            Assert.Equal(1, context.Execute("s.IndexOf(x)", new { s = "abc", x = (object)"bc" }));
            // Named arguments in any order map to their parameters: Substring(2, 1) is "c".
            Assert.Equal("c", context.Execute("o.Substring(length: 1, startIndex: 2)", new { o = (object)"abc" }));
            // A null argument still binds, and the list holds null, so the result is true.
            Assert.Equal(true, context.Execute("o.Contains(n)", new { o = (object)new List<string> { null }, n = (object)null }));
            // Sum is an extension method, found on the runtime List<int>: 1 + 2 = 3.
            Assert.Equal(3, context.Execute("o.Sum()", new { o = (object)list }));
            // A void method yields null; the list then holds 1, 2, 3.
            Assert.Null(context.Execute("o.Add(3)", new { o = (object)list }));
            Assert.Equal(new[] { 1, 2, 3 }, list);
            // A delegate stored as an expando member is invoked: 4 * 2 = 8.
            Assert.Equal(8, context.Execute("e.F(4)", new { e = (ExpandoObject)e }));

            var error = Assert.Throws<Exception>(() => context.Execute("o.Nope(1)", new { o = (object)"abc" }));
            Assert.Contains("No better member has been found", error.Message);
        }

        [Fact]
        public void StaticMethod_IsChosenOnRuntimeTypes()
        {
            var context = new EvalContext();

            // The static overload follows the runtime type: int 5 picks Max(int, int), and 5.5
            // picks Max(double, double). Round(2.345, 1) gives 2.3.
            Assert.Equal(5, context.Execute("Math.Max(x, 3)", new { x = (object)5 }));
            Assert.Equal(5.5, context.Execute("Math.Max(x, 3)", new { x = (object)5.5 }));
            Assert.Equal(2.3, context.Execute("Math.Round(x, 1)", new { x = (object)2.345 }));
            Assert.Throws<Exception>(() => context.Execute("Math.Abs(x)", new { x = (object)"s" }));
        }

        [Fact]
        public void Constructor_IsChosenOnRuntimeTypes()
        {
            var context = new EvalContext();

            // An int argument picks the capacity constructor, and a string picks the content
            // constructor.
            Assert.Equal(16, context.Execute("new StringBuilder(x).Capacity", new { x = (object)16 }));
            Assert.Equal("ab", context.Execute("new StringBuilder(x).ToString()", new { x = (object)"ab" }));
            Assert.Equal(2020, context.Execute("new DateTime(x, 1, 2).Year", new { x = (object)2020 }));

            var error = Assert.Throws<Exception>(() => context.Execute("new StringBuilder(x)", new { x = (object)true }));
            Assert.Equal("Oops! No applicable member has been found for the expression", error.Message);
        }

        [Fact]
        public void Options_ChangeWhatIsBoundLate()
        {
            var context = new EvalContext();
            // By default, comparing an object with an int throws. ForceObjectAsDynamic makes the
            // comparison bind late, and it gives true.
            Assert.Throws<InvalidOperationException>(() => context.Execute("x == 2", new { x = (object)2 }));
            context.ForceObjectAsDynamic = true;
            Assert.Equal(true, context.Execute("x == 2", new { x = (object)2 }));

            dynamic root = new ExpandoObject();
            root.Math = Person();
            context = new EvalContext();
            // The expando's Math member is found before the Math type. UseTypeBeforeDynamic
            // reverses that, so Math.PI reads the static field.
            Assert.Equal(1, context.Execute("Math.A", (ExpandoObject)root));
            context.UseTypeBeforeDynamic = true;
            Assert.Equal(Math.PI, context.Execute("Math.PI", (ExpandoObject)root));

            // With DisableDynamicResolution, an object is not indexed late, and the index fails to
            // bind.
            context = new EvalContext { DisableDynamicResolution = true };
            var error = Assert.ThrowsAny<Exception>(() => context.Execute("o[1]", new { o = (object)new List<int> { 1, 2 } }));
            Assert.Contains("No applicable member has been found", error.Message);
        }
    }
}
