/*
 * Declares a variable, formal or field with an id and a name that records argument reference ids
 * and answers whether one was recorded.
 */
namespace PeltaRo.Model;
public interface IVariableFormalOrField
{
    int GetId();
    string GetName();
    void AddArgumentReference(int referenceId);
    bool HasArgumentReference(int referenceId);
}
