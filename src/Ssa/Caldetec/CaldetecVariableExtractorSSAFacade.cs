using PeltaRo.Converters;
using PeltaRo.Model;

namespace PeltaRo.Ssa.Caldetec;

/// <summary>
/// Permet de traiter les variables SSA
/// </summary>
public sealed class CaldeTecVariableExtractorSSAFacade
{
    private readonly ISSAFlowNameManager _SsaFlowManager;

    /// <summary>
    /// Ctor
    /// </summary>
    /// <param name="manager">Fournit les informations sur le gestionnaire SSA</param>
    public CaldeTecVariableExtractorSSAFacade(ISSAFlowNameManager manager)
    {
        // No null check; a null manager fails on the first lookup.
        _SsaFlowManager = manager;
    }

    /// <summary>
    /// Obtenir la variable decrivant une operation
    /// </summary>
    /// <param name="name">Nom de la variable a analyser</param>
    /// <returns>Retourne la variable</returns>
    public Variable GetVariable(string name)
    {
        // The current SSA name, when known, wins over the plain name, so reads see the latest
        // version, e.g. x becomes x_2.
        if (_SsaFlowManager.HasACurrentSSANameForVariable(name))
        {
            string renamedV = _SsaFlowManager.GetCurrentSSANameForVariable(name);
            Variable sv = CaldetecBuilder.GetVariable(renamedV);
            return sv;
        }
        else
        {
            Variable sv = CaldetecBuilder.GetVariable(name);
            return sv;
        }
    }

    /// <summary>
    /// Obtenir la variable decrivant une operation
    /// </summary>
    /// <param name="name">Nom de la variable a analyser</param>
    /// <returns>Retourne la variable</returns>
    public IVariableFormalOrField GetVariableOrFormal(string name)
    {
        // Same rule as GetVariable, but the result may be a formal or a field.
        if (_SsaFlowManager.HasACurrentSSANameForVariable(name))
        {
            string renamedV = _SsaFlowManager.GetCurrentSSANameForVariable(name);
            var sv = CaldetecBuilder.GetVariableOrFormal(renamedV);
            return sv;
        }
        else
        {
            var sv = CaldetecBuilder.GetVariableOrFormal(name);
            return sv;
        }
    }

    /// <summary>
    /// Obtenir le formal decrivant une operation
    /// </summary>
    /// <param name="name">Nom du formal sole a analyser</param>
    /// <returns>Retourne le formal</returns>
    public IVariableFormalOrField GetFormal(string name)
    {
        // When renamed, the lookup switches to GetVariableOrFormal, since a renamed formal can
        // resolve as a variable.
        if (_SsaFlowManager.HasACurrentSSANameForVariable(name))
        {
            string renamedV = _SsaFlowManager.GetCurrentSSANameForVariable(name);
            var sv = CaldetecBuilder.GetVariableOrFormal(renamedV);
            return sv;
        }
        else
        {
            // Without a rename only formals are searched, not local variables.
            var sv = CaldetecBuilder.GetFormal(name);
            return sv;
        }
    }

    /// <summary>
    /// Obtenir la variable decrivant une operation
    /// </summary>
    /// <param name="name">Nom de la variable a analyser</param>
    /// <param name="kind">Kind de variable</param>
    /// <returns>Retourne la variable</returns>
    public IVariableFormalOrField GetVariableOrFormal(string name, VariableKind kind)
    {
        // The kind is passed through unchanged for both the renamed and the original name.
        if (_SsaFlowManager.HasACurrentSSANameForVariable(name))
        {
            string renamedV = _SsaFlowManager.GetCurrentSSANameForVariable(name);
            var sv = CaldetecBuilder.GetVariableOrFormal(renamedV, kind);
            return sv;
        }
        else
        {
            var sv = CaldetecBuilder.GetVariableOrFormal(name, kind);
            return sv;
        }
    }

}
