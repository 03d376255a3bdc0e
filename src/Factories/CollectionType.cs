/*
 * Enumerates collection shapes, with Unknown as the default zero value.
 */
namespace PeltaRo.Factories;

public enum CollectionType
{
    Unknown,
    RandomAccessCollection,
    Queue,
    Stack
}
