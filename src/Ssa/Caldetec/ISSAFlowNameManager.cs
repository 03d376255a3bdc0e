namespace PeltaRo.Ssa.Caldetec;

/// <summary>
/// Permet de facticer la reecriture semantique du graph de flow
/// </summary>
public interface ISSAFlowNameManager
{
    /// <summary>Null Object. Utilise quand on a pas de variable SSA a renomer</summary>
    public static readonly ISSAFlowNameManager NoOpInstance = new NoOpSSAFlowNameManager();

    /// <summary>
    /// Verifie si on a un nom SSA a utiliser pour remplacer la variable semantique
    /// </summary>
    /// <param name="nameVariable">Nom de la variable a analyser</param>
    bool HasACurrentSSANameForVariable(string nameVariable);

    /// <summary>
    /// Obtenir le nouveau nom a enregistrer pour generer de nouveau une operation
    /// Assignation avec nouveau Lvalue
    /// </summary>
    /// <param name="nameVariable">Nom de la variable a analyser</param>
    /// <returns>Retourne le nom a utiliser</returns>
    string GetCurrentSSANameForVariable(string nameVariable);

    /// <summary>
    /// Permet de mettre a jour le nom SSA qui sera a utiliser pour la prochain operation d'assignation generer
    /// </summary>
    /// <param name="nameVariable">Nom de la variable a analyser</param>
    /// <param name="newName">Nouveau nom de la variable</param>
    void UpdateCurrentSSANameForVariable(string nameVariable, string newName);

    /// <summary>
    /// Reports no rename, so callers fall back to the original name and never reach the empty
    /// string.
    /// </summary>
    private class NoOpSSAFlowNameManager : ISSAFlowNameManager
    {
        public bool HasACurrentSSANameForVariable(string nameVariable)
        {
            return false;
        }

        public string GetCurrentSSANameForVariable(string nameVariable)
        {
            return string.Empty;
        }

        /// <summary>
        /// Updates are ignored, so this instance keeps no state and can be shared.
        /// </summary>
        public void UpdateCurrentSSANameForVariable(string nameVariable, string newName)
        {

        }
    }
}
