using PeltaRo.Ssa.Variables;

using Microsoft.CodeAnalysis;

using System.Collections.Generic;

namespace PeltaRo.Ssa.Caldetec;

/// <summary>
/// Permet de definir si on a une nouvelle SSA a tisser
/// </summary>
public interface ISSATargetRenameProvider
{
    /// <summary>
    /// Singleton de reference vers l'implementation de la no operation
    /// </summary>
    public static readonly ISSATargetRenameProvider NO_NEW_SSA_NAME = new NoNewNameProvider();

    /// <summary>
    /// Verifie si la target SSA a des nouveaux noms
    /// </summary>
    /// <param name="assignment">Assignation a tisser</param>
    /// <returns>Retourne vrai si on a une session de nommage SSA</returns>
    bool HasNewTargetNames(IOperation assignment);

    /// <summary>
    /// Obtenir la liste des noms de target SSA
    /// </summary>
    /// <param name="assignment">Assignation a tisser</param>
    /// <returns>Retourne la liste des noms</returns>
    IEnumerable<SSATargetInfo> GetNewTargetNames(IOperation assignment);

    /// <summary>
    /// Implementation nulle
    /// </summary>
    private class NoNewNameProvider : ISSATargetRenameProvider
    {

        /// <summary>
        /// Callers must check this first; the companion method returns null, not an empty sequence.
        /// </summary>
        public bool HasNewTargetNames(IOperation assignment)
        {
            return false;
        }

        public IEnumerable<SSATargetInfo> GetNewTargetNames(IOperation assignment)
        {
            // Null instead of an empty sequence, so enumerating without the guard throws.
            return null;
        }
    }
}
