/*
 * Builds Routine model objects from Roslyn method symbols. CreateRoutine reuses a routine already
 * known under the same signature and registers the signature with TieRegistry. It sends generic
 * collection methods to GenericsRoutineFactory, swaps other generic methods for their definition,
 * and otherwise calls CreateBaseRoutine to set flags and names. Formals are taken from a routine
 * registered under the full signature text, or built from the symbol with the return value at
 * index 0, then "this", then parameters. Other helpers prune formal argument references that no
 * operation's argument uses, and append operations to a routine.
 */
using PeltaRo.Factories.Symbols;
using PeltaRo.Model;
using PeltaRo.Utils;
using PeltaRo.Visitors.Inners;
using PeltaRo.Visitors.Registries;
using Microsoft.CodeAnalysis;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using PeltaRo.Converters;
using PeltaRo.Logging;



namespace PeltaRo.Factories
{
    public class RoutineFactory
    {
        public static IOperation Context;

        public static void resetStatics()
        {
            Context = null;
            GenericsRoutineFactory.ClearStatics();
        }

        /// <summary>
        /// method is dereferenced below, so callers must pass a non-null symbol even though the
        /// parameter is nullable.
        /// </summary>
        public static Routine CreateRoutine(IMethodSymbol? method, bool isDefinition = false)
        {
            var routine = CaldetecBuilder.GetDefinedRoutine(VdbSignatureUtil.GetSignature(method, false));
            TieRegistry.Instance.AddMethodSignature(method, VdbSignatureUtil.GetSignature(method, false));
            // Example: a found routine whose IsDefined is false is reused when only a reference is
            // needed (isDefinition false), but is rebuilt when its definition is processed.
            if (routine != null && (routine.IsDefined || !isDefinition))
                return routine;

            //handle generics 
            if (method.IsGenericMethod && IsCollection(method))
            {
                return GenericsRoutineFactory.CreateCollectionRoutine(method, isDefinition);
            }
            // Any constructed generic method is built from its ConstructedFrom symbol, so Foo<int>
            // and Foo<string> go through the same definition.
            if (method.IsGenericMethod)
                method = method.ConstructedFrom;
            return CreateBaseRoutine(method, isDefinition);
        }

        /// <summary>
        /// Matches on the namespace name prefix, so System.Collections.Generic also counts; a
        /// method with no containing namespace gives false.
        /// </summary>
        private static bool IsCollection(IMethodSymbol method)
        {
            return method.ContainingNamespace?.ToString().StartsWith("System.Collections") ?? false;
        }

        #region Methods

        /// <summary>
        /// Walks AllInterfaces in order and returns the first method with the same name, a
        /// parameter count larger by one when isIndexer is set, and pairwise equal types. Zip stops
        /// at the shorter list, so in the indexer case the interface's extra last parameter is
        /// never compared. Returns null when no interface matches.
        /// </summary>
        protected static IMethodSymbol FindMatchingInterfaceMethod(IMethodSymbol method, bool isIndexer = false)
        {
            var allInterfaces = method.ContainingType.AllInterfaces;
            foreach (var iface in allInterfaces)
            {
                var matchingMethod = iface.GetMembers().OfType<IMethodSymbol>().
                    FirstOrDefault(m => m.Name == method.Name &&
                        m.Parameters.Length == method.Parameters.Length + (isIndexer ? 1 : 0) &&
                        m.Parameters.Zip(method.Parameters, (p1, p2) => p1.Type.Equals(p2.Type)).All(isMatch => isMatch));

                if (matchingMethod != null)
                {
                    return matchingMethod;
                }
            }
            return null;
        }

        protected static Routine CreateBaseRoutine(IMethodSymbol method, bool isDefinition = false)
        {
            // The overridden method's routine is created first, recursively up the override chain,
            // and the result is discarded.
            if (method.IsOverride && method.OverriddenMethod != null)
            {
                CreateRoutine(method.OverriddenMethod);
            }

            // Looked up again because method may be the ConstructedFrom symbol rather than the one
            // CreateRoutine looked up.
            Routine? routine = CaldetecBuilder.GetDefinedRoutine(VdbSignatureUtil.GetSignature(method, false));

            if (routine != null && (routine.IsDefined || !isDefinition))
                return routine;

            // IsClassMember excludes local and anonymous functions, yet DeclKind treats only local
            // functions and static methods as ClassStatic. A non-static lambda therefore gets
            // ClassMember here. IsAssumedTaintProp simply mirrors IsConstructor. Lookups above use
            // the signature built with false, while VdbSignatureText uses true.
            routine = new Routine()
            {
                HasVarArgs =
                    method.Parameters.Any(param => param.IsParams),
                IsAddressExposed = false,
                IsCallBack = false,
                IsClassMember = method != null && !method.IsStatic && method.ContainingType != null
                   && method.MethodKind != MethodKind.LocalFunction
                   && method.MethodKind != MethodKind.AnonymousFunction, //isClassmember
                IsConstructor = method.MethodKind == MethodKind.Constructor, //is Constructor
                IsAssumedTaintProp = method.MethodKind == MethodKind.Constructor,
                IsDefined = isDefinition,
                IsFinalVirtual = TypeUtil.Routine.IsFinalVirtual(method),
                IsMain = method.Name.Equals("Main") && method.IsStatic,//isMain
                IsSuppressedFunc = false,
                IsValidationFunc = false,
                OunceGenerated = false,
                ClassName = method.ContainingType == null ? string.Empty : VdbSignatureUtil.GetFullyQualifiedType(method.ContainingType, false),//classname
                ReturnType = VdbSignatureUtil.GetReturnType(method, false),//returnType
                RoutineName = VdbSignatureUtil.GetRoutineName(method),//routineName
                Signature = VdbSignatureUtil.GetParametersList(method, false).Replace(';', ','),//signature
                VdbSignatureText = VdbSignatureUtil.GetSignature(method, true),//vdbsigtext
                DeclKind = method.IsStatic || method.MethodKind.Equals(MethodKind.LocalFunction) ? DeclarationKind.ClassStatic : DeclarationKind.ClassMember,
                LangType = LanguageType.DotNet
            };

            // Dependent on VdbSignatureText
            CaptureOldRoutineInfo(
                CaldetecBuilder.GetDefinedRoutine(routine.VdbSignatureText),
                routine,
                method);

            return routine;
        }

        /// <summary>
        /// Formals are copied before variables. When no routine is registered under the new
        /// VdbSignatureText, formals are built from the symbol and no variables are copied.
        /// </summary>
        protected static void CaptureOldRoutineInfo(Routine? oldOne, Routine routine, IMethodSymbol method)
        {
            CaptureOldRoutineFormals(oldOne, routine, method);
            CaptureOldRoutineVariables(oldOne, routine);
        }

        protected static void CaptureOldRoutineFormals(Routine? oldOne, Routine routine, IMethodSymbol method)
        {
            // Reusing the old routine's Formal objects carries over their ids and references.
            var formals = oldOne?.Formals ?? GetFormals(method);
            // Only the first formal of each name is added. Example: formals a, a, b add a and b
            // and log a debug message listing a, a, b.
            var hasDistinctNames = formals.Count == formals.Select(f => f.Name).Distinct().Count();
            foreach (var formal in formals.GroupBy(f => f.Name).Select(g => g.First()).ToList())
                routine.AddFormal(formal);

            if (!hasDistinctNames)
                LogManager.Instance.Log(new Message(Severity.Debug, "RoutineFactory_non_unique_formal_names", formals.Select(f => f.Name).ToArray()));
        }

        public static void CaptureOldRoutineVariables(Routine? oldOne, Routine routine)
        {
            var updateReferences = true;
            var variables = oldOne?.Variables;
            if (variables != null)
            {
                foreach (var variable in variables)
                    routine.AddVariable(variable, updateReferences);
                // Collision state is copied only after every old variable has been added.
                routine.CopyVariableCollisionStateFrom(oldOne);
            }
        }

        /// <summary>
        /// Keeps only the formal-argument references whose ids are used by arguments
        /// of the routine's operations.
        /// </summary>
        public static void RetainOnlyRelevantFormalArgumentReferences(Routine routine)
        {
            if (routine?.Formals == null)
                return;

            // Null operation lists, operations, argument lists and arguments are all skipped, so a
            // routine without operations yields an empty set and prunes every reference.
            var emittedArgumentIds = (routine.Operations ?? new List<Operation>())
                .Where(operation => operation != null)
                .SelectMany(operation => operation.Arguments ?? new List<Argument>())
                .Where(argument => argument != null)
                .Select(argument => argument.Id)
                .ToHashSet();

            foreach (var formal in routine.Formals.Where(formal => formal != null))
            {
                if (formal.Arguments != null)
                {
                    // Captured before filtering so that the log can report what was removed.
                    var allReferenceIds = formal.Arguments
                        .Where(argumentReference => argumentReference != null)
                        .Select(argumentReference => argumentReference.ReferenceId).ToList();
                    // Keeps references whose ReferenceId matches an emitted argument id, and drops
                    // later duplicates of the same id.
                    formal.Arguments = formal.Arguments
                        .Where(argumentReference => argumentReference != null)
                        .Where(argumentReference => emittedArgumentIds.Contains(argumentReference.ReferenceId))
                        .GroupBy(argumentReference => argumentReference.ReferenceId)
                        .Select(group => group.First())
                        .ToList();

                    var retainedReferenceIds = formal.Arguments.Select(argumentReference => argumentReference.ReferenceId).ToHashSet();
                    var prunedReferenceIds = allReferenceIds.Where(referenceId => !retainedReferenceIds.Contains(referenceId)).Distinct().ToList();
                    // allReferenceIds keeps duplicates and the retained ids form a set, so
                    // duplicates alone trigger the log. Example: references 5, 5, 7 with only 5
                    // emitted give retained {5}, pruned [7], and counts 3 versus 1.
                    if (prunedReferenceIds.Count > 0 || allReferenceIds.Count != retainedReferenceIds.Count)
                        LogManager.Instance.Log(new Message(Severity.Debug, "Formal_Argument_References_Pruned",
                            routine.VdbSignatureText,
                            formal.Name,
                            formal.Id.ToString(),
                            string.Join(",", prunedReferenceIds),
                            allReferenceIds.Count.ToString(),
                            retainedReferenceIds.Count.ToString(),
                            emittedArgumentIds.Count.ToString()));

                    // An empty result is stored as null rather than as an empty list.
                    if (formal.Arguments.Count == 0)
                        formal.Arguments = null;
                }
            }
        }

        /// <summary>
        /// Local and anonymous functions count as static unless they need "this"; the same
        /// check is used in CreateParameterFormals.
        /// </summary>
        private static bool IsStaticMethod(IMethodSymbol method)
        {
            if (InnersTools.IsLocalFunction(method) || InnersTools.IsAnonymousFunction(method))
            {
                return !InnersTools.LocalOrAnonymousFunctionNeedsThis(method);
            }
            return method.IsStatic;
        }

        protected static List<Formal> GetFormals(IMethodSymbol method)
        {
            var formals = new List<Formal>();
            var isStatic = IsStaticMethod(method);
            // This is a shortcut: the general path would also return an empty list for a static
            // void method without parameters.
            if (method.Parameters.IsEmpty && isStatic && VdbSignatureUtil.GetReturnType(method, false).Equals("System.Void"))
                return formals;
            if (!VdbSignatureUtil.GetReturnType(method, false).Equals("System.Void"))
            {
                // Created only for non-void methods, so a void instance method's formals start at
                // index 1.
                var v = new Formal()
                {
                    PointerNonConst = false,
                    Name = "Return Value",
                    Index = 0 //always for return value
                };
                v.ValueReference = new ValueReference()
                {
                    ValueEntryId = v.Id,
                    EntryKind = ValueEntryKind.VariableFormalOrField
                };
                v.InitialValueProperties = new ValueProperties()
                {
                    ValueEntryId = v.Id,
                    EntryKind = ValueEntryKind.VariableFormalOrField,
                    PropertiesKind = ValuePropertiesKind.High,
                    MemoryKind = ValuePropertiesMemoryKind.Undefined,
                    NullTerminatedKind = ValuePropertiesNullTerminatedKind.Undefined,
                    OriginKind = ValuePropertiesOriginKind.Undefined,
                    StringKind = ValuePropertiesStringKind.Undefined,
                    Data = new Data() { MaxValue = 0, MinValue = 0, PropertiesRangeKind = PropertiesRangeKind.Low, RangeKind = RangeKind.Unknown },
                    Length = new Length() { MaxValue = 0, MinValue = 0, PropertiesRangeKind = PropertiesRangeKind.Low, RangeKind = RangeKind.Known }
                };
                formals.Add(v);
            }
            // Uses IsStaticMethod, so a lambda or local function that needs "this" gets this
            // formal even if its symbol is static.
            if (!isStatic)//if we're not a static method, the "this" formal will exist
            {
                var v = new Formal()
                {
                    PointerNonConst = true,
                    Name = "this_formal_id_for_routine",
                    Index = 1
                };
                v.ValueReference = new ValueReference()
                {
                    ValueEntryId = v.Id,
                    EntryKind = ValueEntryKind.VariableFormalOrField
                };
                // This formal's initial properties use EntryKind None, while its ValueReference
                // uses VariableFormalOrField.
                ValueProperties initialValueProperties = new ValueProperties()
                {
                    ValueEntryId = v.Id,
                    EntryKind = ValueEntryKind.None,
                    PropertiesKind = ValuePropertiesKind.Block,
                    MemoryKind = ValuePropertiesMemoryKind.High,
                    NullTerminatedKind = ValuePropertiesNullTerminatedKind.Low,
                    OriginKind = ValuePropertiesOriginKind.Unknown,
                    StringKind = ValuePropertiesStringKind.Low,
                    Data = new Data() { MaxValue = 0, MinValue = 0, PropertiesRangeKind = PropertiesRangeKind.Low, RangeKind = RangeKind.Unknown },
                    Length = new Length() { MaxValue = 0, MinValue = 0, PropertiesRangeKind = PropertiesRangeKind.High, RangeKind = RangeKind.Known }
                };
                v.InitialValueProperties = initialValueProperties;
                formals.Add(v);
            }
            formals.AddRange(CreateParameterFormals(method));
            return formals;
        }

        /// <summary>
        /// Accepts methods and properties, where a property's parameters are indexer parameters;
        /// any other symbol throws ArgumentException. Indexes follow GetFormals's layout:
        /// parameters start at 1 for static symbols and at 2 otherwise, leaving room for "this".
        /// Example: instance int F(string s) gives Return Value 0, this 1, s 2; static void G(int
        /// x) gives x 1.
        /// </summary>
        public static List<Formal> CreateParameterFormals(ISymbol symbol)
        {
            var formals = new List<Formal>();
            bool isStatic;
            ImmutableArray<IParameterSymbol> parameters;
            switch (symbol)
            {
                case IMethodSymbol methodSymbol:
                    isStatic = IsStaticMethod(methodSymbol);
                    parameters = methodSymbol.Parameters;
                    break;
                case IPropertySymbol propertySymbol:
                    isStatic = propertySymbol.IsStatic;
                    parameters = propertySymbol.Parameters;
                    break;
                default:
                    throw new ArgumentException();
            }
            var start = isStatic ? 1 : 2;
            foreach (var parameter in parameters)
            {
                var v = new Formal()
                {
                    PointerNonConst = parameter.Type.Kind == SymbolKind.ArrayType,
                    Symbol = parameter,
                    Name = EscapedUtil.GetFormalName(parameter),
                    Index = start
                };
                v.ValueReference = new ValueReference()
                {
                    ValueEntryId = v.Id,
                    EntryKind = ValueEntryKind.VariableFormalOrField
                };
                v.InitialValueProperties = ValuePropertiesFactory.CreateValueProperties(parameter, v.Id);
                formals.Add(v);
                start += 1;
            }

            return formals;
        }

        #endregion Methods

        /// <summary>
        /// A null sequence is a no-op; otherwise operations are added in enumeration order.
        /// </summary>
        public static void AddOperations(IEnumerable<Operation> operations, Routine routine)
        {
            if (operations == null)
                return;
            foreach (var operation in operations)
            {
                routine.AddOperation(operation);
            }
        }
    }
}
