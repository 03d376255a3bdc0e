/*
 * Gathers stateless helpers for a Roslyn-based model builder. TranslateType rewrites C# type text
 * into CLR full names, recursing through generic arguments with the two private bracket scanners.
 * The other members inspect Roslyn symbols and operations. The nested Property and Routine classes
 * decide whether a member or accessor should carry a body, and for properties whether calls use
 * virtual dispatch. Tie picks the receiver or operand of an operation. No helper keeps state, so
 * they can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Operations;

namespace PeltaRo.Utils
{
    public static class TypeUtil
    {
        /// <summary>
        /// Strips a trailing '?' and then a trailing "[]", translates generic arguments
        /// recursively, maps a few keywords case-insensitively to System names, and restores "[]".
        /// For example, "int[]?" loses '?' and "[]", maps "int" to "System.Int32", and returns
        /// "System.Int32[]". "Dictionary&lt;string, List&lt;int&gt;&gt;" becomes
        /// "Dictionary&lt;System.String,List&lt;System.Int32&gt;&gt;", with arguments rejoined by a
        /// bare comma. Null gives an empty string, and unknown names pass through unchanged.
        /// </summary>
        public static string TranslateType(string theType)
        {
            if (theType == null)
            {
                return string.Empty;
            }

            // Only one '?' is removed, and only when it is last, so "int?[]" keeps its '?' and
            // comes back as "int?[]".
            if (theType.EndsWith('?'))
            {
                theType = theType.Substring(0, theType.Length - 1);
            }

            var isArray = false;

            if (theType.EndsWith("[]"))
            {
                theType = theType.Substring(0, theType.Length - 2);
                isArray = true;
            }

            // The argument text runs from the first '<' to the '>' that closes it and is split only
            // on commas outside nested brackets, so "A<B<C>>" keeps "B<C>" as one argument.
            if (theType.Contains("<") && theType.Contains(">"))
            {
                // Anything after the matching '>' is dropped when the text is rebuilt, so "A<B>.C"
                // comes back as "A<B>".
                var className = theType.Substring(0, theType.IndexOf("<"));
                var parameter = theType.Substring(theType.IndexOf("<") + 1, IndexOfClosingBracket(theType) - theType.IndexOf("<") - 1);
                var parameters = SplitTopLevel(parameter).Select(arg => TranslateType(arg.Trim()));
                theType = className + "<" + string.Join(",", parameters) + ">";
            }

            // The lower-cased copy is used only for matching. Names that match no case keep their
            // original casing, and a rebuilt generic never matches because its text contains '<'.
            theType = theType.ToLower() switch
            {
                "bool" => Bool,
                "byte" => Byte,
                "char" => Char,
                "int" => Int32,
                "int32" => Int32,
                "object" => Object,
                "string" => String,
                "void" => Void,
                "type" => Type,
                _ => theType,
            };

            if (isArray)
            {
                theType = theType + "[]";
            }

            return theType;
        }

        /// <summary>
        /// Finds the '&gt;' that closes the first '&lt;' by counting nesting depth from there. In
        /// "A&lt;B&lt;C&gt;&gt;" depth goes 1, 2, 1, 0, and index 6 is returned. If the brackets
        /// never balance, as in "A&lt;B&lt;C&gt;", it falls back to the last '&gt;' (index 5).
        /// </summary>
        private static int IndexOfClosingBracket(string text)
        {
            var depth = 0;
            for (var i = text.IndexOf('<'); i < text.Length; i++)
            {
                if (text[i] == '<')
                {
                    depth++;
                }
                else if (text[i] == '>' && --depth == 0)
                {
                    return i;
                }
            }

            return text.LastIndexOf('>');
        }

        /// <summary>
        /// Splits an argument list only on commas at depth zero, so "K, List&lt;V&gt;" yields "K"
        /// and " List&lt;V&gt;", and the caller trims each piece. The text after the last comma is
        /// always yielded, so empty text yields one empty string.
        /// </summary>
        private static IEnumerable<string> SplitTopLevel(string text)
        {
            var depth = 0;
            var start = 0;
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] == '<')
                {
                    depth++;
                }
                else if (text[i] == '>')
                {
                    depth--;
                }
                else if (text[i] == ',' && depth == 0)
                {
                    yield return text.Substring(start, i - start);
                    start = i + 1;
                }
            }

            yield return text.Substring(start);
        }

        /// <summary>
        /// These are the full CLR names that TranslateType substitutes for the matched keywords.
        /// </summary>
        public static string Bool => "System.Boolean";

        public static string Byte => "System.Byte";

        public static string Char => "System.Char";

        public static string Int32 => "System.Int32";

        public static string Object => "System.Object";

        public static string String => "System.String";

        public static string Void => "System.Void";

        public static string Type => "System.Type";

        /// <summary>
        /// Returns the simple metadata name of the declared type of a local, parameter, field or
        /// property, without namespace or type arguments. A List&lt;int&gt; local gives "List" and
        /// an int gives "Int32". Any other symbol kind gives an empty string.
        /// </summary>
        public static string GetTypeAsString(ISymbol symbol)
        {
            // Get the ITypeSymbol from the symbol
            var typeSymbol = symbol switch
            {
                ILocalSymbol localSymbol => localSymbol.Type,
                IParameterSymbol parameterSymbol => parameterSymbol.Type,
                IFieldSymbol fieldSymbol => fieldSymbol.Type,
                IPropertySymbol propertySymbol => propertySymbol.Type,
                _ => null
            };

            return typeSymbol?.Name ?? string.Empty;
        }

        public static bool IsStringType(ISymbol symbol)
        {
            // Only a symbol that is itself a type matches; a local or field of type string is not
            // an ITypeSymbol and gives false.
            var typeSymbol = symbol as ITypeSymbol;
            return typeSymbol != null && typeSymbol.SpecialType == SpecialType.System_String;
        }

        /// <summary>
        /// Walks up the parent chain to the nearest simple assignment and reports whether the path
        /// arrived through its Target. Any operation nested inside the target, such as the receiver
        /// a in a.b = c, therefore counts. The walk stops at the first simple assignment, so z in x
        /// = (y = z) answers false without reaching the outer one. Compound assignments are not
        /// simple assignments and are passed through.
        /// </summary>
        public static bool IsOnLeftHandSideOfAssignment(IOperation operation)
        {
            if (operation == null)
            {
                return false;
            }

            var currentOperation = operation;

            while (currentOperation.Parent != null)
            {
                if (currentOperation.Parent is ISimpleAssignmentOperation simpleAssignmentOperation)
                {
                    return simpleAssignmentOperation.Target == currentOperation;
                }

                // Move up the tree to the parent operation
                currentOperation = currentOperation.Parent;
            }

            return false;
        }

        public static class Property
        {
            /// <summary>
            /// An accessor needs a body unless the property or that accessor is abstract or extern,
            /// or the accessor does not exist. It also needs none when the property belongs to an
            /// interface without a source-declared default implementation of that accessor.
            /// </summary>
            public static bool IsSupposedToHaveABody(IPropertySymbol property, NamingUtil.PropertyAccessor accessor)
            {
                if (property.IsAbstract || property.IsExtern)
                {
                    return false;
                }

                if (property.ContainingType.TypeKind == TypeKind.Interface && !IsDefaultPropertyImplementation(property, accessor))
                {
                    return false;
                }

                var method = accessor == NamingUtil.PropertyAccessor.Getter ? property.GetMethod : property.SetMethod;
                if (method == null)
                {
                    return false;
                }

                if (method.IsAbstract || method.IsExtern)
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Interface members always dispatch virtually. Otherwise the virtual, abstract and
            /// override flags are checked on the property and then on the chosen accessor, and
            /// either level is enough.
            /// </summary>
            internal static bool useVirtualDispatch(IPropertySymbol property, NamingUtil.PropertyAccessor accessor)
            {
                if (property.ContainingType.TypeKind == TypeKind.Interface)
                {
                    return true;
                }

                if (property.IsVirtual || property.IsAbstract || property.IsOverride)
                {
                    return true;
                }

                var method = accessor == NamingUtil.PropertyAccessor.Getter ? property.GetMethod : property.SetMethod;
                if ((method != null) && (method.IsVirtual || method.IsAbstract || method.IsOverride))
                {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Counts only non-abstract accessors that have declaring syntax, so interface
            /// properties read from metadata, which have no syntax references, never count.
            /// </summary>
            private static bool IsDefaultPropertyImplementation(IPropertySymbol property, NamingUtil.PropertyAccessor accessor)
            {
                if (property.ContainingType.TypeKind != TypeKind.Interface)
                {
                    return false;
                }

                var method = accessor == NamingUtil.PropertyAccessor.Getter ? property.GetMethod : property.SetMethod;

                if ((method != null) && !method.IsAbstract)
                {
                    return method.DeclaringSyntaxReferences.Length > 0;
                }

                return false;
            }
        }

        public static class Routine
        {
            public static bool IsPartialMethod(IMethodSymbol method)
            {
                // A partial definition without an implementation has neither link set and gives
                // false.
                return (method.PartialDefinitionPart != null) || (method.PartialImplementationPart != null);
            }

            public static bool IsPartialImplementation(IMethodSymbol method)
            {
                // The definition link is set only on the implementing half, so true means this
                // symbol is the part carrying the body.
                return method.PartialDefinitionPart != null;
            }

            /// <summary>
            /// Interface methods need a body only when they are a non-abstract, source-declared
            /// default implementation.
            /// </summary>
            public static bool IsSupposedToHaveABody(IMethodSymbol method)
            {
                if (method.IsAbstract || method.IsExtern)
                {
                    return false;
                }

                if (method.ContainingType.TypeKind == TypeKind.Interface && !IsDefaultImplementation(method))
                {
                    return false;
                }

                return true;
            }

            public static bool IsFinalVirtual(IMethodSymbol method)
            {
                // True for a sealed override; a sealed method that is neither virtual nor override
                // gives false.
                return method.IsSealed && (method.IsOverride || method.IsVirtual);
            }

            private static bool IsDefaultImplementation(IMethodSymbol method)
            {
                if (method.ContainingType.TypeKind == TypeKind.Interface && !method.IsAbstract)
                {
                    return method.DeclaringSyntaxReferences.Length > 0;
                }

                return false;
            }
        }

        public static class Tie
        {
            /// <summary>
            /// Returns what an operation acts on. That is the instance of a call or property access
            /// (null for static members), the operand of a conversion or unary operation, or the
            /// target of a compound assignment or increment. For a method-group delegate it is the
            /// bound instance. Object and array creation, binary and interpolated-string
            /// operations, delegates over lambdas and every other kind give null.
            /// </summary>
            public static IOperation GetInstanceExpression(IOperation operation)
            {
                switch (operation)
                {
                    case IInvocationOperation invocationOperation:
                        return invocationOperation.Instance;
                    case IObjectCreationOperation _:
                        return null;
                    case IPropertyReferenceOperation propertyReferenceOperation:
                        return propertyReferenceOperation.Instance;
                    case IConversionOperation conversionOperation:
                        return conversionOperation.Operand;
                    case IUnaryOperation unaryOperation:
                        return unaryOperation.Operand;
                    case IBinaryOperation _:
                        return null;
                    case IArrayCreationOperation _:
                        return null;
                    case ICompoundAssignmentOperation compoundAssignmentOperation:
                        return compoundAssignmentOperation.Target;
                    case IInterpolatedStringOperation _:
                        return null;
                    case IDelegateCreationOperation delegateCreationOperation:
                        return delegateCreationOperation.Target is IMethodReferenceOperation methodReferenceOperation
                            ? methodReferenceOperation.Instance
                            : null;
                    case IIncrementOrDecrementOperation incrementOperation:
                        return incrementOperation.Target;
                    default:
                        return null;
                }
            }
        }
    }
}
