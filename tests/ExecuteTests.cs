/*
 * Runs C#-like source text through the expression evaluator and compares what comes back with
 * expected values or thrown errors. Code reaches the evaluator through `EvalContext.Execute`, the
 * string extension `Execute`, or the static `Eval.Execute`. Values reach the code as an anonymous
 * object, a dictionary, an `ExpandoObject` or positional arguments. Settings such as the default
 * number type or caret meaning are set on a context's initializer and affect only that context.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;
using Z.Expressions.Compiler.Shared;

namespace Z.Expressions.Tests
{
    public class ExecuteTests
    {
        /// <summary>
        /// Plain type the tests read, write and call;
        /// `New_ObjectsArraysCollectionsAndAnonymousTypes` registers it so code can write `new
        /// Box`.
        /// </summary>
        public class Box
        {
            public int A;
            public string B { get; set; }
            /// <summary>
            /// With no arguments y gets default(int) 0 through `[Optional]` and x gets 5, so
            /// `Opt()` is 5 and `Opt(1)` is 1 + 5 = 6; a null x counts as 0.
            /// </summary>
            public int Opt([Optional] int y, int? x = 5) { return y + (x ?? 0); }
        }

        [Fact]
        public void Execute_GivesTheValueOfCode()
        {
            // Multiplication binds first: 2 * 3 = 6, plus 1 is 7, boxed as int.
            Assert.Equal(7, new EvalContext().Execute("1 + 2 * 3"));
            Assert.Equal(3, "x + y".Execute(new { x = 1, y = 2 }));
            // The generic form converts the result to long, so the expected value must be 4L for
            // `Equal` to match the boxed type.
            Assert.Equal(4L, Eval.Execute<long>("2 + 2"));
        }

        [Fact]
        public void Execute_ReadsTheMembersOfAnyObject()
        {
            // A = 3 and B.Length = 2 give 3 * 2 + 2 = 8.
            Assert.Equal(8, new EvalContext().Execute("A * 2 + B.Length", new Box { A = 3, B = "xy" }));
        }

        [Fact]
        public void Execute_ReadsDictionaryValuesByName()
        {
            Assert.Equal(5, new EvalContext().Execute("a + b", new Dictionary<string, object> { ["a"] = 2, ["b"] = 3 }));
            // A key that is not an identifier is still read as one name: a-b + a-b is 2 + 2 = 4,
            // then the string literal is appended, giving "4a-b".
            Assert.Equal("4a-b", new EvalContext().Execute("a-b + a-b + \"a-b\"", new Dictionary<string, object> { ["a-b"] = 2 }));
        }

        [Fact]
        public void Execute_ReadsExpandoMembers()
        {
            dynamic expando = new ExpandoObject();
            expando.a = 4;
            expando.n = new ExpandoObject();
            expando.n.b = 5;

            // The cast to object makes the call bind statically instead of being dispatched
            // through dynamic; the nested expando is read as n.b.
            Assert.Equal(9, new EvalContext().Execute("a + n.b", (object)expando));
        }

        [Fact]
        public void Execute_ReadsValuesByPosition()
        {
            // {0} and {1} refer to the extra arguments by their position.
            Assert.Equal("ab", new EvalContext().Execute<string>("{0} + {1}", "a", "b"));
            Assert.Equal(42, "{0} * 2".Execute<int>(21));
        }

        [Fact]
        public void Execute_SmartResolutionMergesParameters_AndRefusesANameGivenTwice()
        {
            dynamic expando = new ExpandoObject();
            expando.c = 3;
            // With smart resolution each argument adds its own names, so anonymous members,
            // dictionary keys and expando members combine in one expression: 1 + 2 + 3 = 6.
            var context = new EvalContext { UseSmartExecuteParameterResolution = true };

            Assert.Equal(6, context.Execute("a + b + c", new { a = 1 }, new Dictionary<string, object> { ["b"] = 2 }, (object)expando));
            // Two arguments that both give a throw a plain Exception whose message lists the
            // repeated names.
            var error = Assert.Throws<Exception>(() => context.Execute("a", new { a = 1 }, new { a = 2 }));
            Assert.Equal("Oops! Some variable names have been found more than once with the option 'UseSmartExecuteParameterResolution': 'a'", error.Message);
        }

        [Fact]
        public void Literals_TakeTheirTypeFromSuffixAndDefaultNumberType()
        {
            var context = new EvalContext();
            // The arrays pair up by position: unsuffixed integers and hex are int, an unsuffixed
            // real or exponent form is double, and each suffix picks its own type.
            Assert.Equal(new object[] { 1, 1L, 3u, 10UL, 1.5f, 1.5d, 1.5m, 255, 16L, 1000d, 0.5d, 'c' },
                new[] { "1", "1L", "3u", "10UL", "1.5f", "1.5", "1.5m", "0xFF", "0x10L", "1e3", ".5", "'c'" }.Select(code => context.Execute(code)));
            // Text between # signs is read as a DateTime literal.
            Assert.Equal(new DateTime(2024, 1, 31), context.Execute("#2024-01-31#"));

            // `DefaultNumberType` changes unsuffixed literals: as decimal 1.5 + 1 gives 2.5m, and
            // with Long the 2 on the next line becomes 2L.
            Assert.Equal(2.5m, new EvalContext { DefaultNumberType = DefaultNumberType.Decimal }.Execute("1.5 + 1"));
            Assert.Equal(2L, new EvalContext { DefaultNumberType = DefaultNumberType.Long }.Execute("2"));
        }

        [Fact]
        public void Operators_FollowPrecedence_CheckedWhenFoldedUncheckedAtRunTime()
        {
            var context = new EvalContext();
            Assert.Equal(10, context.Execute("2 + 3 * 4 - 8 / 2"));
            Assert.Equal(2, context.Execute("5 / 2"));
            Assert.Equal(2.5, context.Execute("5 / 2.0"));
            // Without `UseCaretForExponent`, ^ is exclusive or: 10b xor 11b = 01b = 1.
            Assert.Equal(1, context.Execute("2 ^ 3"));
            // Shift binds tighter than &, and & tighter than |: (1 << 3) & 15 = 8, then 8 | 0 = 8.
            Assert.Equal(8, context.Execute("1 << 3 & 15 | 0"));
            Assert.Equal("a", context.Execute("x > 0 ? y > 1 ? \"a\" : \"b\" : \"c\"", new { x = 1, y = 2 }));
            Assert.Equal(5, context.Execute("(object)null ?? 5"));
            // -1 + (~0 * +1) = -1 + -1 = -2.
            Assert.Equal(-2, context.Execute("-x + ~0 * +1", new { x = 1 }));

            // Mixed nullable and decimal operands are lifted and promoted: decimal * int? is 7.5m,
            // int? < double is true, and byte? + 1 is int 3.
            var nullables = new { d = 2.5m, n = (int?)3, dn = (decimal?)2.5m, b = (byte?)2 };
            Assert.Equal(7.5m, context.Execute("d * n", nullables));
            Assert.Equal(true, context.Execute("n < 3.5", nullables));
            Assert.Equal(7.5m, context.Execute("dn * n", nullables));
            Assert.Equal(3, context.Execute("b + 1", nullables));
            // k stays decimal? and adds the int? n: 2.5 + 3 = 5.5.
            Assert.Equal(5.5m, context.Execute("var k = dn; k += n; return k;", nullables));
            // The char 'a' is promoted to uint and added as 97.
            Assert.Equal(4000000097u, context.Execute("4000000000u + 'a'"));
            // Adding an int to an enum gives the enum type back: Monday + 1 is Tuesday.
            Assert.Equal(DayOfWeek.Tuesday, context.Execute("x + 1", new { x = DayOfWeek.Monday }));

            // Two constants are folded while the code is built, and the fold is checked, so it
            // throws without `checked`.
            Assert.Throws<OverflowException>(() => context.Execute("2147483647 + 1"));
            // With a variable operand the sum runs unchecked and wraps to int.MinValue; the next
            // line shows `checked(...)` makes it throw.
            Assert.Equal(int.MinValue, context.Execute("int.MaxValue + x", new { x = 1 }));
            Assert.Throws<OverflowException>(() => context.Execute("checked(int.MaxValue + x)", new { x = 1 }));

            // With the option, ^ is a power returning double: 2 ^ 10 = 1024.
            Assert.Equal(1024d, new EvalContext { UseCaretForExponent = true }.Execute("2 ^ 10"));
        }

        [Fact]
        public void Casts_BeforeKeywordsBoolsAndInterpolation()
        {
            var context = new EvalContext();
            // The cast binds to int.MaxValue before +, so the sum is done in long: 2147483647 + 1
            // = 2147483648.
            Assert.Equal(2147483648L, context.Execute("(long)int.MaxValue + 1"));
            Assert.Equal(2, context.Execute("(int)double.Parse(\"2.5\")"));
            Assert.Equal("String", context.Execute("((object)string.Empty).GetType().Name"));
            // A cast in front of an interpolated string is parsed as a cast, not as a call.
            Assert.Equal("a3", context.Execute("(object)$\"a{x}\"", new { x = 3 }));
            Assert.Equal(true, context.Execute("(bool)true"));
            Assert.Equal(-2147483647L, context.Execute("(long)-int.MaxValue"));
        }

        [Fact]
        public void Strings_EscapesVerbatimRawAndInterpolated()
        {
            var context = new EvalContext();
            Assert.Equal("a\tbA", context.Execute("\"a\\tb\\u0041\""));
            // In a verbatim string the backslash stays as written and "" becomes one quote.
            Assert.Equal("a\\b\"", context.Execute("@\"a\\b\"\"\""));
            Assert.Equal("r\"q", context.Execute("\"\"\"r\"q\"\"\""));
            // Alignment 3 pads 1 to "  1", D2 gives 02, and F2 gives 1.50.
            Assert.Equal("  1|02|1.50", context.Execute("$\"{x,3}|{y:D2}|{z:F2}\"", new { x = 1, y = 2, z = 1.5 }));
            // Interpolated strings nest inside holes, and {{ gives a literal brace.
            Assert.Equal("ab1{", context.Execute("$\"a{$\"b{x}\"}{{\"", new { x = 1 }));
            Assert.Equal("a\tb", context.Execute("$\"{\"a\\tb\"}\""));
            Assert.Equal("ab", context.Execute("\"a\" + 'b'"));
            // Negative alignment pads on the right: -4 with D2 gives "03  ", and -2 gives "1 ".
            Assert.Equal("03  |1 |", context.Execute("$\"{x,-4:D2}|{y,-2}|\"", new { x = 3, y = 1 }));
        }

        [Fact]
        public void CompoundAssignments_UseTheTypesOwnOperatorOrJoinStrings()
        {
            var context = new EvalContext();
            var p = new { x = 3, dt = new DateTime(2020, 1, 1), t = TimeSpan.FromDays(2) };
            // DateTime += TimeSpan uses DateTime's own operator: day 1 plus two days is day 3.
            Assert.Equal(3, context.Execute("var d = dt; d += t; return d.Day;", p));
            // dt - dt is a zero TimeSpan, so a keeps its 2 days.
            Assert.Equal(2, context.Execute("var a = t; a -= dt - dt; return a.Days;", p));
            Assert.Equal("ab3", context.Execute("var c = \"ab\"; c += x; return c;", p));
            // += on a string appends an int or a char as text: "x" + 2 + 'c'.
            Assert.Equal("x2c", context.Execute("var a = \"x\"; a += 2; a += 'c'; return a;"));
            // %= keeps the byte type (5 % 3 = 2), so the expected value is cast to byte.
            Assert.Equal((byte)2, context.Execute("byte b = 5; b %= 3; return b;"));
        }

        [Fact]
        public void Statements_AndLoops()
        {
            var context = new EvalContext();
            Assert.Equal(10, context.Execute("int s=0; for(int i=0;i<5;i++) s+=i; return s;"));
            // A trailing expression without return, here s, is the value of the code.
            Assert.Equal(3, context.Execute("var s=0;foreach(var i in new List<int>{1,2})s+=i;s"));
            Assert.Equal(4, context.Execute("var i=0; do { i++; } while(i<4); return i;"));
            // ++i runs before the comparison, so the loop breaks once i reaches 3.
            Assert.Equal(3, context.Execute("int i=0; while(true){if(++i>2)break;} i"));
            // i++ > 1 compares the old value, so s counts only i = 0 and 1; the condition advances
            // i, so the loop ends without an increment part.
            Assert.Equal(2, context.Execute("int s=0;for(int i=0;i<5;){if(i++>1)continue;s++;}s"));
            // Stacked case labels share one body, so x = 1 reaches r = 5.
            Assert.Equal(5, context.Execute("var r=0; switch(x){case 2: case 1: r=5; break;} r", new { x = 1 }));
            Assert.Equal(2, context.Execute("switch(x){case 1: return 1; default: return 2;}", new { x = 7 }));
            Assert.Equal(7, context.Execute("try{int.Parse(\"q\");}catch(Exception e){return 7;}"));
            Assert.Equal(1, context.Execute("try { x.ToString(); } catch { } return 1;", new { x = 5 }));
            Assert.Equal(1, context.Execute("if (x > 0) return 1; else return 2;", new { x = 1 }));
            // The chained assignment sets c to 3 as well as b.
            Assert.Equal(3, context.Execute("int c = 0; int a = 1, b = c = 3; return c;"));
            Assert.Equal(3, context.Execute("int a = 1, b = x.A = 3; return x.A;", new { x = new Box() }));
            // A thrown exception reaches the caller with its own message.
            Assert.Equal("boom", Assert.Throws<Exception>(() => context.Execute("throw new Exception(\"boom\");")).Message);
        }

        [Fact]
        public void Lambdas_AndLinq()
        {
            var context = new EvalContext();
            Assert.Equal(10, context.Execute("new[]{1,2,3}.Where(i=>i>1).Select(i=>i*2).Sum()"));
            // The index overload of Select: 1*0 + 2*1 = 2.
            Assert.Equal(2, context.Execute("new[]{1,2}.Select((i,n)=>i*n).Sum()"));
            Assert.Equal(1, context.Execute("new[]{3,1}.OrderBy(i=>i).First()"));
            Assert.Equal(4, context.Execute("new[]{1,2}.ToDictionary(i=>i,i=>i*2)[2]"));
            Assert.Equal(3, context.Execute("Func<int,int> f = a => a + 1; return f(2);"));
            Assert.Equal(6, context.Execute("Enumerable.Range(1,3).Aggregate((a,b)=>a*b)"));
            var l = new { l = new List<int> { 1, 2, 3, 4 } };
            Assert.Equal(2, context.Execute("Func<int,int> f = v => {return v;}; return f(2);"));
            Assert.Equal(5, context.Execute("Func<int,int> f = v => { return v; }; f(5)"));
            Assert.Equal(1, context.Execute("Action<int> f = v => { }; f(5); 1"));
            Assert.Equal(20, context.Execute("l.Select(v => { return v * 2; }).Sum()", l));
            Assert.Equal(2, context.Execute("l.Where(v => { return v > 2; }).Count()", l));
            Assert.Equal(8, context.Execute("l.SelectMany(v => new[]{v,v}).Count()", l));
            // The lambda captures k and writes to it, so after ForEach k is 1+2+3+4 = 10.
            Assert.Equal(10, context.Execute("var k = 0; l.ForEach(v => k += v); return k;", l));
            Assert.Equal(7, context.Execute("var k=0;Action<int> f=v=>k=v;f(7);return k;"));
            // Both calls add 3 to the same captured k: 6.
            Assert.Equal(6, context.Execute("var k=0;Action a=()=>k+=3;a();a();return k;"));
            // Assigning to the parameter yields the new value, so the items become 2..5, summing
            // to 14.
            Assert.Equal(14, context.Execute("l.Select(v => v = v + 1).Sum()", l));
        }

        [Fact]
        public void New_ObjectsArraysCollectionsAndAnonymousTypes()
        {
            var context = new EvalContext();
            // Registering the type lets the code refer to Box by name.
            context.RegisterType(typeof(Box));
            Assert.Equal(5, context.Execute("new Box { A = 5, B = \"b\" }.A"));
            Assert.Equal(3, context.Execute("new List<int> { 1, 2, 3 }.Count"));
            Assert.Equal(6, context.Execute("new Dictionary<int,int>(){{1,5},{2,6}}[2]"));
            Assert.Equal(1, context.Execute("new Dictionary<string,int>(){{\"a\",1}}.Count"));
            Assert.Equal(2, context.Execute("new Dictionary<string,int>{{\"a\",1},{\"b\",2}}.Count"));
            Assert.Equal(2, context.Execute("new List<long>{1,2}.Count"));
            // A 2 by 3 array has 6 elements.
            Assert.Equal(6, context.Execute("new int[2, 3].Length"));
            // The range inside the initializer expands to five elements.
            Assert.Equal(5, context.Execute("new int[] { 1..5 }.Length"));
            Assert.Equal(3, context.Execute("new[] { 1, 2 }.Sum()"));
            Assert.Equal("b", context.Execute("new { A = 1, B = \"b\" }.B"));
            // Anonymous objects compare by value, and B differs, so the result is false.
            Assert.Equal(false, context.Execute("new{A=1,B=\"x\"}.Equals(new{A=1,B=\"y\"})"));
            Assert.Equal(typeof(List<int>), context.Execute("typeof(List<int>)"));
            Assert.Equal(typeof(int?[]), context.Execute("typeof(int?[])"));
            // Each expression runs with x = 1.
            Assert.Equal(new object[] { true, "s", 0, "x" }, new[] { "x is int", "\"s\" as string", "default(int)", "nameof(x)" }.Select(code => context.Execute(code, new { x = 1 })));
            var p = new { x = 3, l = new List<int> { 1, 2, 3, 4 } };
            Assert.Equal(2, context.Execute("int[] a = {1, 2}; return a.Length;"));
            Assert.Equal("y", context.Execute("string[] a = {\"x\", \"y\"}; return a[1];"));
            Assert.Equal(3, context.Execute("int[] a = {x}; return a[0];", p));
            // Empty braces give a zero-length array.
            Assert.Equal(0, context.Execute("int[] a = {}; return a.Length;"));
            Assert.Equal(5, context.Execute("new List<int>(l) { 5 }.Count", p));
            // 8 is a capacity, not an item, so the list holds only x.
            Assert.Equal(3, context.Execute("new List<int>(8) { x }[0]", p));
            // i % 2 gives two distinct anonymous values, so Distinct keeps 2.
            Assert.Equal(2, context.Execute("l.Select(i=>new{A=i%2,B=\"s\"}).Distinct().Count()", p));
            Assert.Equal(2, context.Execute("new Dictionary<int, int>(4) { { 1, 2 } }[1]"));
            Assert.Equal("m", context.Execute("new Exception(\"m\") { Source = \"s\" }.Message"));
        }

        [Fact]
        public void Overloads_ChosenAsCSharpChooses()
        {
            var context = new EvalContext();
            var p = new { l = new List<int> { 1, 2, 3, 4 } };
            Assert.Equal("axc", context.Execute("\"abc\".Replace('b', 'x')"));
            Assert.Equal(2, context.Execute("\"abc\".IndexOf('c')"));
            Assert.Equal(3, context.Execute("\"abca\".LastIndexOf('a')"));
            Assert.Equal(2, context.Execute("\"a,b\".Split(',').Length"));
            // The result is a StringBuilder, so ToString is called on the returned object.
            Assert.Equal("a", context.Execute("new System.Text.StringBuilder().Append('a')").ToString());
            // The items are joined, not the list's own ToString text.
            Assert.Equal("1,2,3,4", context.Execute("string.Join(\",\", l)", p));
            // int and long promote to long, so the result is 2L.
            Assert.Equal(2L, context.Execute("Math.Max(1, 2L)"));
            Assert.Equal(1.5f, context.Execute("Math.Min(1.5f, 2)"));
            // The char is accepted where Insert expects a string.
            Assert.Equal("axbc", context.Execute("\"abc\".Insert(1, 'x')"));
            Assert.Equal(2.5, context.Execute("Math.Max(1, 2.5)"));
            Assert.Equal(2.0, context.Execute("Math.Max(1, 2.0)"));
            Assert.Equal("a,b", context.Execute("string.Join(\",\", new[]{\"a\",\"b\"})"));
            Assert.Equal("1-c", context.Execute("string.Format(\"{0}-{1}\", 1, 'c')"));
            Assert.Equal(true, context.Execute("l.Contains(2)", p));
            // The params char[] overload is chosen: two separators give three parts.
            Assert.Equal(3, context.Execute("\"a,b;c\".Split(',', ';').Length"));
            Assert.Equal("c", context.Execute("\"a,b;c\".Split(',', ';')[2]"));
            Assert.Equal(10, context.Execute("Enumerable.Sum(l)", p));
            Assert.Equal(5, context.Execute("b.Opt()", new { b = new Box() }));
            Assert.Equal(6, context.Execute("b.Opt(1)", new { b = new Box() }));
        }

        [Fact]
        public void Methods_DefinedInTheCode_AreCalledLater()
        {
            var context = new EvalContext();
            Assert.Equal(6, context.Execute("public int F(int a){return a*2;} return F(3);"));
            // this on the first parameter makes D an extension method: x.D() is 2 * 2 = 4.
            Assert.Equal(4, context.Execute("public int D(this int a){return a*2;} x.D()", new { x = 2 }));
        }

        [Fact]
        public void BadCode_GivesTheLibraryErrorWithPosition()
        {
            var context = new EvalContext();
            // Positions count from zero: the + in "1 +" is at index 2.
            Assert.Equal("Missing right expression for binary keyword or operator \"+\" at position 2 near \"+\".", Assert.Throws<EvalException>(() => context.Execute("1 +")).Message);
            Assert.StartsWith("Oops! The current expression is null. The error occurred for expression \"unknown\" at position 4", Assert.Throws<EvalException>(() => context.Execute("1 + unknown")).Message);
            // The missing parenthesis is reported at the last token, "2" at index 5.
            Assert.Equal("A token is missing \")\" at position 5 near \"2\".", Assert.Throws<EvalException>(() => context.Execute("(1 + 2")).Message);
            Assert.Equal("Unexpected end of string with unclosed string at position 4 near \"\\\"abc\".", Assert.Throws<EvalException>(() => context.Execute("1 + \"abc")).Message);
            // An unknown member is reported at its dot, index 1.
            Assert.EndsWith("The error occurred for expression \".\" at position 1 near \".Nope\".", Assert.Throws<EvalException>(() => context.Execute("x.Nope", new { x = 3 })).Message);
            Assert.StartsWith("Oops! No applicable member has been found", Assert.Throws<EvalException>(() => context.Execute("l.GroupJoin(null,a=>a,b=>b,(a,g)=>a)", new { l = new List<int> { 1 } })).Message);
            // A jagged array initializer fails at the first inner brace, index 11.
            Assert.Equal("Unexpected unhandled expression \"{\" at position 11 near \"{new[]{1},new[]{2,3}}.Len\".", Assert.Throws<EvalException>(() => context.Execute("new int[][]{new[]{1},new[]{2,3}}.Length")).Message);
        }
    }
}
