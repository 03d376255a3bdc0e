/*
 * Builds Routine entries for collection-type methods and constructors, and registers each with
 * CaldetecBuilder. The static _currentRoutineType picks which class-name form GetPrefix produces,
 * so callers set it immediately before each CreateBaseRoutine call. A recognized collection method
 * yields three routines: specialized generic, concrete class with backtick arity, and interface.
 * CreateRoutine returns only the first. _routinesAdded deduplicates by full signature, and
 * ClearStatics resets both statics. Concrete class names come from the Context operation, which is
 * either the invoked receiver's type or the created object's type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Operations;
using PeltaRo.Utils;
using PeltaRo.Converters;
using PeltaRo.Factories.Symbols;
using PeltaRo.Model;
using PeltaRo.Settings;

namespace PeltaRo.Factories
{
    public class GenericsRoutineFactory : RoutineFactory
    {
        /// <summary>
        /// Read through GetPrefix while a routine's name and signature are built. Its value at that
        /// moment decides the class part of the routine name.
        /// </summary>
        private static RoutineType _currentRoutineType = RoutineType.None;
        /// <summary>
        /// Signatures already registered with CaldetecBuilder, so a repeated request returns the
        /// existing routine instead of adding a duplicate.
        /// </summary>
        private static List<string> _routinesAdded = new();

        /// <summary>
        /// Without this, signatures from an earlier run stay in _routinesAdded, and
        /// CreateBaseRoutine returns those entries from CaldetecBuilder instead of registering new
        /// ones.
        /// </summary>
        public static void ClearStatics()
        {
            _routinesAdded.Clear();
            _currentRoutineType = RoutineType.None;
        }
        
        /// <summary>
        /// A constructor yields one routine with a fully qualified class name. For other methods,
        /// every form is registered (or looked up), but only the first is returned: the
        /// SpecializedGenericType form for known collections.
        /// </summary>
        public static Routine CreateRoutine(IMethodSymbol method, bool isDefinition = false)
        {
            if (method.MethodKind == MethodKind.Constructor)
            {
                _currentRoutineType = RoutineType.Constructor;
                return CreateBaseRoutine(method, isDefinition);
            }
            
            var collectionType = GetCollectionType(method);

            return CreateCollectionRoutines(collectionType, method, isDefinition).FirstOrDefault();
        }

        /// <summary>
        /// Prefers the interface form: an interface method is used as is. For a class method, the
        /// interface method found by FindMatchingInterfaceMethod is used when one exists.
        /// </summary>
        public static Routine CreateCollectionRoutine(IMethodSymbol method, bool isDefinition = false)
        {
            if (method.MethodKind == MethodKind.Constructor)
                return CreateRoutine(method, isDefinition);
            
            Routine definition = null;

            if (method.ContainingType?.TypeKind == TypeKind.Interface)
            {
                definition = CreateRoutine(method, isDefinition);
            }
            else
            {
                IMethodSymbol interfaceMethod = FindMatchingInterfaceMethod(method, false);
                if (interfaceMethod != null)
                {
                    definition = CreateRoutine(interfaceMethod, isDefinition);
                }
            }
            
            // Falls back to the method itself when no interface counterpart was found or when
            // CreateRoutine returned null.
            definition ??= (definition = CreateRoutine(method, isDefinition));

            return definition;
        }
        
        private static CollectionType GetCollectionType(IMethodSymbol method)
        {
            // Checks the containing type's simple name as substrings, in order, and the first
            // match wins. For example "ConcurrentQueue" gives Queue, "IEnumerable" matches
            // "Enumera", and a name containing both "List" and "Stack" counts as
            // RandomAccessCollection.
            bool descriptionContains(string type) => method.ContainingType.Name.Contains(type);

            if (descriptionContains("List"))
            {
                return CollectionType.RandomAccessCollection;
            }

            if (descriptionContains("Collection"))
            {
                return CollectionType.RandomAccessCollection;
            }

            if (descriptionContains("Dictionary"))
            {
                return CollectionType.RandomAccessCollection;
            }
            
            if (descriptionContains("Enumera"))
            {
                return CollectionType.RandomAccessCollection;
            }
                
            if (descriptionContains("Queue"))
            {
                return CollectionType.Queue;
            }
                
            if (descriptionContains("Stack"))
            {
                return CollectionType.Stack;
            }

            // Unknown makes CreateCollectionRoutines build a single routine in whatever form
            // _currentRoutineType already holds.
            return CollectionType.Unknown;
        }

        public static List<Routine> CreateReadOnlyRoutines(IMethodSymbol method)
        {
            var collections = new List<Routine>();
            _currentRoutineType = RoutineType.ReadOnly;
            collections.Add(CreateBaseRoutine(method, false));
            _currentRoutineType = RoutineType.ReadOnlyCollection;
            collections.Add(CreateBaseRoutine(method, false));
            return collections;
        }

        private static List<Routine> CreateCollectionRoutines(CollectionType collectionType, IMethodSymbol method, bool isDefinition)
        {
            var collections = new List<Routine>();
            List<RoutineType> routineToCreateList = new();
            
            // The order matters because CreateRoutine returns element 0, the
            // SpecializedGenericType form.
            if (collectionType is CollectionType.Stack or CollectionType.Queue or CollectionType.RandomAccessCollection)
            {
                routineToCreateList =
                [
                    RoutineType.SpecializedGenericType,
                    RoutineType.ConcreteClass,
                    RoutineType.Interface
                ];
            }
            else
            {
                Routine routine = CreateBaseRoutine(method, isDefinition);
                collections.Add(routine);
            }

            foreach (RoutineType routineToCreate in routineToCreateList)
            {
                // Each form changes GetPrefix's output, and with it the signature key, so the
                // three forms are deduplicated separately.
                _currentRoutineType = routineToCreate;
                Routine routine = CreateBaseRoutine(method, isDefinition);
                collections.Add(routine);
            }

            return collections;
        }

        protected static Routine CreateBaseRoutine(IMethodSymbol method, bool isDefinition = false)
        {
            string routineName = GetSignature(method);
            
            // The key already includes the current form's class name. On a hit, the registered
            // routine is returned, and the type is switched to SpecializedGenericType for later
            // calls.
            if (_routinesAdded.Contains(routineName))
            {
                _currentRoutineType = RoutineType.SpecializedGenericType;
                return CaldetecBuilder.GetDefinedRoutine(routineName);
            }
            
            // The overridden method is registered first, so the base entry exists before the
            // override. The shared routine type is restored after this recursive call.
            if (method.IsOverride && method.OverriddenMethod != null)
            {
                RoutineType savedRoutineType = _currentRoutineType;
                CreateRoutine(method.OverriddenMethod);
                _currentRoutineType = savedRoutineType;
            }
            
            // Several flags are fixed at false. IsAssumedTaintProp is true only for constructors,
            // and IsMain needs both the name Main and static. Signature swaps ';' for ',' in the
            // parameter list, while VdbSignatureText keeps the full key form.
            Routine routine = new Routine()
            {
                HasVarArgs = method.Parameters.Any(param => param.IsParams),
                IsAddressExposed = false,
                IsCallBack = false,
                IsClassMember = method is { IsStatic: false, ContainingType: not null },
                IsConstructor = method.MethodKind == MethodKind.Constructor,
                IsAssumedTaintProp = method.MethodKind is MethodKind.Constructor,
                IsDefined = isDefinition,
                IsFinalVirtual = TypeUtil.Routine.IsFinalVirtual(method),
                IsMain = method.Name.Equals("Main") && method.IsStatic,
                IsSuppressedFunc = false,
                IsValidationFunc = false,
                OunceGenerated = false,
                ClassName = GetPrefix(method),
                ReturnType = VdbSignatureUtil.GetReturnType(method, false),
                RoutineName = GetRoutineName(method),
                Signature = VdbSignatureUtil.GetParametersList(method, false).Replace(';', ','),
                VdbSignatureText = GetSignature(method),
                DeclKind = method.IsStatic ? DeclarationKind.ClassStatic : DeclarationKind.ClassMember,
                LangType = LanguageType.DotNet
            };
            
            CaldetecBuilder.AddRoutine(routine, isDefinition);
            // The same key as the check above. It matches because the override branch restores
            // _currentRoutineType after its recursive call.
            _routinesAdded.Add(GetSignature(method));
            
            return routine;
        }

        /// <summary>
        /// Returns "" when Context is neither an invocation nor an object creation, or when the
        /// type is missing. An interface name loses its first character, so IList becomes "List".
        /// </summary>
        private static string GetConcreteClassName()
        {
            string concreteClassNameToUse = "";
            IOperation context = Context;
            
            if (context is IInvocationOperation invocationOperation)
            {
                concreteClassNameToUse = invocationOperation.Instance?.Type?.Name;
                if (invocationOperation.Instance?.Type?.TypeKind == TypeKind.Interface)
                {
                    concreteClassNameToUse = concreteClassNameToUse?.Substring(1);
                }
            }
            else if (context is IObjectCreationOperation objectCreationOperation)
            {
                concreteClassNameToUse = objectCreationOperation?.Type?.Name;
                if (objectCreationOperation?.Type?.TypeKind == TypeKind.Interface)
                {
                    concreteClassNameToUse = concreteClassNameToUse?.Substring(1);
                }
            }

            return concreteClassNameToUse ?? "";
        }

        private static string GetPrefix(IMethodSymbol method)
        {
            string prefix;

            if (method.ContainingType.TypeKind == TypeKind.Interface)
            {
                // Only the Interface form keeps the interface's leading character. For example
                // IDictionary stays "IDictionary" there and becomes "Dictionary" in every other
                // form.
                prefix = _currentRoutineType != RoutineType.Interface
                    ? method.ContainingType.Name.Substring(1)
                    : method.ContainingType.Name;
            }
            else
            {
                prefix = method.ContainingType.Name;
            }
                
            // Type-argument names are translated and joined with commas. A non-generic containing
            // type gets the literal "System.Attribute" as its argument text.
            string arguments = method.ContainingType.TypeArguments.Length > 0
                ? string.Join(",", method.ContainingType.TypeArguments.Select(t => TypeUtil.TranslateType(t.Name)))
                : "System.Attribute";
            
            switch (_currentRoutineType)
            {
                // The name comes from Context, but the arity comes from the method's containing
                // type. A List<string> receiver on a one-parameter type gives
                // "System.Collections.Generic.List`1".
                case RoutineType.ConcreteClass:
                    prefix = GetConcreteClassName();
                    return
                        $"System.Collections.Generic.{prefix}`{method.ContainingType?.TypeParameters.Length}"; //Backtick character needed
                case RoutineType.SpecializedGenericType:
                    prefix = GetConcreteClassName();
                    return $"System.Collections.Generic.{prefix}<{arguments}>";
                case RoutineType.Interface:
                    return $"System.Collections.Generic.{prefix}<{arguments}>";
                case RoutineType.ReadOnly:
                    return $"System.Collections.Generic.IReadOnly{prefix}<{arguments}>";
                case RoutineType.ReadOnlyCollection:
                    return $"System.Collections.ObjectModel.ReadOnlyCollection<{arguments}>";
                case RoutineType.Constructor:
                    return GetFullyQualifiedType(method.ContainingType);
            }

            // Other forms, None included, give an empty prefix, so the routine name starts with
            // ".".
            return string.Empty;
        }

        protected static string GetRoutineName(IMethodSymbol method)
        {
            return GetPrefix(method) + "." + GetMethodSignature(method);
        }

        /// <summary>
        /// Format is Name(parameters):returnType, used both as the dedup key and as
        /// VdbSignatureText.
        /// </summary>
        protected static string GetSignature(IMethodSymbol method)
        {
            return $"{GetRoutineName(method)}({VdbSignatureUtil.GetParametersList(method, false)}):{VdbSignatureUtil.GetReturnType(method, false)}";
        }
        
        /// <summary>
        /// Arrays are unwrapped first and get "[]" appended at the end. A generic type keeps its
        /// display string up to the first '&lt;' and then adds the translated type arguments. A
        /// non-generic named type uses its full display string.
        /// </summary>
        protected static string GetFullyQualifiedType(ISymbol symbol)
        {
            var isArray = false;

            if (symbol is IArrayTypeSymbol arrayTypeSymbol)
            {
                symbol = arrayTypeSymbol.ElementType;
                isArray = true;
            }

            string type = TypeUtil.TranslateType(symbol.Name);
            
            if (symbol is INamedTypeSymbol { IsGenericType: true } namedType)
            {
                string typeArguments =
                    string.Join(",", namedType.TypeArguments.Select(arg =>
                        TypeUtil.TranslateType(arg.ToDisplayString())));
                
                if (namedType.ToDisplayString().Contains("<") && namedType.ToDisplayString().Contains(">"))
                {
                    int first = namedType.ToDisplayString().IndexOf("<");
                    type = namedType.ToDisplayString().Substring(0, first) +
                                $"<{typeArguments}>";
                }
                else
                {
                    type = $"{namedType.ToDisplayString()}<{typeArguments}>";
                }
            }
            else if (symbol is INamedTypeSymbol { IsGenericType: false } typeSymbol)
            {
                type = typeSymbol.ToDisplayString();
            }

            // Reached when nothing above qualified the name, such as for a type parameter whose
            // name translates unchanged, so the namespace is prepended.
            if (type.Equals(symbol.Name))
            {
                type = VdbSignatureUtil.GetNamespace(symbol) + symbol.Name;
            }

            if (isArray) type += "[]";
            
            return type;
        }

        private static string GetMethodSignature(IMethodSymbol method)
        {
            // The constructor name is the containing type's qualified name without
            // "System.Collections.Generic.". For List<X> this gives "List<X>", so with the
            // Constructor prefix the routine name reads
            // "System.Collections.Generic.List<X>.List<X>".
            if (method.MethodKind == MethodKind.Constructor)
            {
                string fullyQualifiedType = GetFullyQualifiedType(method.ContainingType);
                string prefix = "System.Collections.Generic.";
                if (fullyQualifiedType.StartsWith(prefix))
                {
                    return fullyQualifiedType.Substring(prefix.Length);
                }
                return fullyQualifiedType;
            }

            return method.Name;
        }
    }
}
