/*
 * Checks the tool's type analysis of interface and delegate calls by running it on a small C#
 * program and reading the XML it emits. CallTo finds one call inside a routine looked up with
 * Routine, and VirtualTargets maps each VirtualRoutineReference under that call to the signature
 * text of the Routine it points at.
 */
using System.Xml.Linq;
using Xunit;
using static PeltaRo.Tests.CSharpModelTests;

namespace PeltaRo.Tests;

public class TieTests
{
    /// <summary>Names of the routines that a call's virtual routine references point at.</summary>
    internal static List<string> VirtualTargets(XDocument xml, XElement call)
    {
        // Maps every Routine id to its signature text. Duplicate ids make ToDictionary throw, and
        // a reference_id with no matching Routine makes the lookup below throw.
        var names = xml.Descendants("Routine").ToDictionary(r => (string)r.Attribute("id")!, r => (string)r.Attribute("vdb_signature_text")!);
        return call.Descendants("VirtualRoutineReference").Select(v => names[(string)v.Attribute("reference_id")!]).ToList();
    }

    /// <summary>
    /// Single fails the test when the routine holds no call to that name, or more than one.
    /// </summary>
    internal static XElement CallTo(XElement routine, string calledName) =>
        routine.Descendants("CallOperationData").Single(c => (string)c.Attribute("called_routine_name")! == calledName);

    [Fact]
    public void TypeAnalysisNarrowsAVirtualCallAndFollowsAPassedLambda()
    {
        // Both the runner's exit code and its XML are checked, and the null-forgiving operators
        // below assume the XML came back.
        var (exitCode, xml) = new ProgramRunner().With("V.cs", """
            using System;
            namespace Demo
            {
                public interface IShape { int Area(); }
                public class Square : IShape { public int Area() { return 4; } }
                public class Circle : IShape { public int Area() { return 3; } }
                public class Runner
                {
                    public int Pick(bool flag)
                    {
                        IShape shape;
                        if (flag) { shape = new Square(); } else { shape = new Circle(); }
                        int area = shape.Area();
                        return area;
                    }
                    public int UseApply() { return Apply(x => x + 1, 2); }
                    public int Apply(Func<int, int> f, int v) { int r = f(v); return r; }
                    public static Func<int> Other() { return null; }
                    public static void Use(Func<int> g) { }
                    public int Reassign()
                    {
                        Func<int> f = () => 1;
                        f = () => 2;
                        Use(f = Other());
                        int r = f();
                        return r;
                    }
                }
            }
            """).Run();

        Assert.Equal(0, exitCode);
        var area = CallTo(Routine(xml!, "Demo.Runner.Pick"), "Demo.IShape.Area():System.Int32");
        // Order sorts the targets, so the check does not depend on the order they were written in.
        // The interface method itself stays in the set beside both concrete overrides.
        Assert.Equal(["Demo.Circle.Area():System.Int32", "Demo.IShape.Area():System.Int32", "Demo.Square.Area():System.Int32"],
            VirtualTargets(xml!, area).Order());

        var invoke = CallTo(Routine(xml!, "Demo.Runner.Apply"), "System.Func<System.Int32,System.Int32>.Invoke(System.Int32):System.Int32");
        // Only the lambda passed from UseApply reaches f, and it is named by its source position.
        Assert.Equal(["Demo.Runner.anonymous@15:45(System.Int32):System.Int32"], VirtualTargets(xml!, invoke));

        // f is reassigned inside a call's argument, so neither of its lambdas is still held
        var reassigned = CallTo(Routine(xml!, "Demo.Runner.Reassign"), "System.Func<System.Int32>.Invoke():System.Int32");
        // With no lambda left, the target set is just Func's own Invoke.
        Assert.Equal(["System.Func<System.Int32>.Invoke():System.Int32"], VirtualTargets(xml!, reassigned));
    }
}
