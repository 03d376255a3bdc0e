/*
 * Marker argument that AddArgument on operations drops without storing it.
 */
namespace PeltaRo.Model;

internal class NoneArgument : Argument {}
