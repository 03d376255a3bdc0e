/*
 * Records a phi function for one SSA variable at a control-flow node: the version it defines and
 * the set of incoming versions it merges, where a repeated version collapses into one entry.
 * Version 0 of a parameter symbol stands for the formal parameter itself, so its source name is
 * the bare variable name rather than a versioned one.
 */
using PeltaRo.Ssa.Variables;
using Microsoft.CodeAnalysis;

namespace PeltaRo.Model;

public sealed class PhiFunction
{
    public SSATargetInfo Variable { get; }
    public int ResultVersion { get; set; }
    public HashSet<int> SourceVersions { get; } = new HashSet<int>();
    public CfgNode Location { get; }

    // Metodo per il costruttore internal
    internal PhiFunction(SSATargetInfo variable, int resultVersion, CfgNode location)
    {
        this.Variable = variable;
        this.ResultVersion = resultVersion;
        this.Location = location;
    }

    public void SetResultVersion(int version)
    {
        this.ResultVersion = version;
    }

    public void AddSourceVersion(int version)
    {
        SourceVersions.Add(version);
    }

    /// <summary>
    /// The name is the variable name, the naming tool's separator and ResultVersion joined in that
    /// order.
    /// </summary>
    public string GetVersionedVariableName()
    {
        return $"{Variable.VariableName}{SSAVariableNamingTool.VERSION_SEPARATOR}{ResultVersion}";
    }

    public string GetVersionedVariableNameForSource(int sourceVersion)
    {
        if (DoThisRefersToTheFunctionParameter(Variable, sourceVersion))
        {
            return Variable.VariableName;
        }
        return SSAVariableNamingTool.GenerateNewTargetName(Variable.VariableName, sourceVersion);
    }

    public const int SPECIFIC_VERSION_FOR_FORMAL = 0;
    public bool IsThisSourceAMethodParameter(int sourceVersion)
    {
        return DoThisRefersToTheFunctionParameter(Variable, sourceVersion);
    }

    internal bool DoThisRefersToTheFunctionParameter(SSATargetInfo def, int version)
    {
        // Both conditions are required: version 0 of a local is still an ordinary versioned
        // source.
        return def.Symbol is IParameterSymbol && version == PhiFunction.SPECIFIC_VERSION_FOR_FORMAL;
    }
}
