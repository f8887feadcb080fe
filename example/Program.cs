using System;
using Z.Expressions;

// A caller's use of the library. Each piece of code stays within 50 characters, the length that
// runs without a licence.
Console.WriteLine(Eval.Execute<int>("1 + 2 * 3"));
Console.WriteLine("x * y + 1".Execute(new { x = 4, y = 5 }));
Console.WriteLine("{0} + {1}".Execute<string>("a", "b"));
Console.WriteLine(Eval.Execute("list.Where(i => i > 2).Sum()", new { list = new[] { 1, 2, 3, 4 } }));

var area = "Math.PI * r * r".Compile<Func<double, double>>("r");
Console.WriteLine(area(1));
Console.WriteLine(area(2));
