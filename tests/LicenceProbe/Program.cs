using System;
using Z.Expressions;

// Starts the library in a process of its own, as a caller would, and prints what the caller sees:
// the value of short code and whether a licence was added, or the message that refused them.
try
{
    Console.WriteLine(Eval.Execute("1 + 2") + " " + EvalManager.IsLicenseAdded());
}
catch (Exception ex)
{
    Console.WriteLine(ex.GetBaseException().Message);
}
