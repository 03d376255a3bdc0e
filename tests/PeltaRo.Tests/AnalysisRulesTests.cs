/*
 * Each test runs a small source through ProgramRunner and asserts on the XML model it yields, with
 * the Routine and CalledNames lookups from CSharpModelTests and the call lookups from TieTests.
 * The cases cover which conversions become calls, that the try, catch and finally bodies all add
 * operations to one routine, how nested lambdas and local functions are named by position, the
 * shape of accessor routines, and that digit-only constants stay text.
 */
using Xunit;
using static PeltaRo.Tests.CSharpModelTests;
using static PeltaRo.Tests.TieTests;

namespace PeltaRo.Tests;

public class AnalysisRulesTests
{
    [Fact]
    public void UserDefinedConversionBecomesACallAndAWideningCastDoesNot()
    {
        var (_, xml) = new ProgramRunner().With("C.cs", """
            namespace Demo
            {
                public class Money
                {
                    public static implicit operator string(Money m) { return "x"; }
                }
                public class Uses
                {
                    public string Show(Money m) { string s = m; return s; }
                    public long Widen(int i) { long l = (long)i; return l; }
                }
            }
            """).Run();

        // Show's implicit string operator is user-defined, so it has an operator method and
        // becomes a call to op_Implicit. Widen's int-to-long cast is neither user-defined nor a
        // conversion to string, so it is looked through and the routine has no calls at all.
        Assert.Contains("Demo.Money.op_Implicit(Demo.Money):System.String", CalledNames(Routine(xml!, "Demo.Uses.Show")));
        Assert.Empty(CalledNames(Routine(xml!, "Demo.Uses.Widen")));
    }

    [Fact]
    public void TryCatchAndFinallyOperationsAllStandInTheRoutine()
    {
        var (_, xml) = new ProgramRunner().With("T.cs", """
            using System;
            namespace Demo
            {
                public class Guarded
                {
                    public int Guard(int a)
                    {
                        int r = 0;
                        try { r = Parse(a); }
                        catch (Exception e) { r = Fallback(e); }
                        finally { Cleanup(); }
                        return r;
                    }
                    public int Parse(int a) { return a; }
                    public int Fallback(Exception e) { return 0; }
                    public void Cleanup() { }
                }
            }
            """).Run();

        // Order() sorts ordinally, so the expected names are alphabetical rather than in source
        // order; the try, catch and finally blocks must each contribute their call.
        Assert.Equal(["Demo.Guarded.Cleanup():System.Void", "Demo.Guarded.Fallback(System.Exception):System.Int32", "Demo.Guarded.Parse(System.Int32):System.Int32"],
            CalledNames(Routine(xml!, "Demo.Guarded.Guard")).Order());
    }

    [Fact]
    public void LocalFunctionInsideALambdaAndALambdaInACollectionExpression()
    {
        var (_, xml) = new ProgramRunner().With("N.cs", """
            using System;
            namespace Demo
            {
                public class Nesting
                {
                    public int Nested()
                    {
                        Func<int, int> outer = v => { int Inner(int w) { return w * 3; } return Inner(v); };
                        int x = outer(1);
                        return x;
                    }
                    public string Collect()
                    {
                        Func<string, string>[] fs = [a => a + "!"];
                        string y = fs[0]("b");
                        return y;
                    }
                }
            }
            """).Run();

        var lambda = Routine(xml!, "Demo.Nesting.anonymous@7:35");
        Assert.Contains(CalledNames(lambda), n => n.StartsWith("Demo.Nesting.Inner@7:46("));
        Assert.Contains(xml!.Descendants("Routine"), r => ((string)r.Attribute("routine_name")!).StartsWith("Demo.Nesting.Inner@7:46"));

        var invoke = CallTo(Routine(xml!, "Demo.Nesting.Collect"), "System.Func<System.String,System.String>.Invoke(System.String):System.String");
        Assert.Equal(["Demo.Nesting.anonymous@13:41(System.String):System.String"], VirtualTargets(xml!, invoke));
    }

    [Fact]
    public void PropertiesAndIndexersGetWellFormedAccessorRoutines()
    {
        var (exitCode, xml) = new ProgramRunner().With("P.cs", """
            using System.Collections.Generic;
            namespace Demo
            {
                public class Outer<T> { public class Inner<U> { public int Depth { get; set; } } }
                public class Table
                {
                    public Dictionary<string, List<int>> Rows { get; set; }
                    public int this[int i] => i * 2;
                    public void Put(List<int> list) { list[0] = 5; }
                }
            }
            """).Run();

        Assert.Equal(0, exitCode);
        // Nested generic arguments are written out in full and separated by commas without spaces.
        Assert.Equal("System.Collections.Generic.Dictionary<System.String,System.Collections.Generic.List<System.Int32>>",
            (string)Routine(xml!, "Demo.Table.get_Rows").Attribute("return_type")!);
        Assert.Contains(Routine(xml!, "Demo.Table.get_Item").Descendants("Formal"), f => (string?)f.Attribute("formal_name") == "i");
        // The setter's value comes after this (1) and the index (2).
        var setter = Routine(xml!, "System.Collections.Generic.List<System.Int32>.set_Item");
        Assert.Equal(["this_formal_id_for_routine:1", "index:2", "value:3"],
            setter.Descendants("Formal").Select(f => $"{f.Attribute("formal_name")!.Value}:{f.Attribute("index")!.Value}"));
    }

    [Fact]
    public void DigitTextAndDigitCharConstantsStayTextArguments()
    {
        var (_, xml) = new ProgramRunner().With("K.cs", """
            namespace Demo
            {
                public class Codes
                {
                    public void Send() { Log('5', "123"); }
                    public void Log(char c, string s) { }
                }
            }
            """).Run();

        // Single requires that Send hold exactly one operation carrying call data, the call to
        // Log.
        var call = Routine(xml!, "Demo.Codes.Send").Descendants("Operation").Single(o => o.Descendants("CallOperationData").Any());
        var descriptions = call.Descendants("Argument").Select(a => (string)a.Attribute("description")!).ToList();
        // The char '5' and the string "123" are both described as string-typed quoted text, so
        // digit-only constants are not turned into numbers.
        Assert.Contains("(System.String)\"5\"", descriptions);
        Assert.Contains("(System.String)\"123\"", descriptions);
    }
}
