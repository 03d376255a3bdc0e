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
}
