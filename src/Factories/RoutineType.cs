/*
 * Enumerates routine categories, with None as the default zero value.
 */
namespace PeltaRo.Factories;

public enum RoutineType
{
    None,
    Constructor,
    Interface,
    ConcreteClass,
    SpecializedGenericType,
    ReadOnly,
    ReadOnlyCollection
}
