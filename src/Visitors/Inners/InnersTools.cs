using System.Runtime.CompilerServices;
using PeltaRo.Converters;
using PeltaRo.Logging;
using PeltaRo.Tie.Lambdas;
using PeltaRo.Visitors.Registries;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.FlowAnalysis;
using Microsoft.CodeAnalysis.Operations;
using Microsoft.CodeAnalysis.Text;

namespace PeltaRo.Visitors.Inners;

/// <summary>
///     Utilities for traversing operation trees and extracting local symbols.
/// </summary>
internal static class InnersTools
{
    private const string ANONYMOUS_NAME = "anonymous";

    /// <summary>
    ///     Checks if an invocation operation is calling a local function (IntSpec 2.7.8.2).
    /// </summary>
    public static bool IsLocalFunctionInvocation(IInvocationOperation operation) =>
        operation.TargetMethod.MethodKind == MethodKind.LocalFunction;

    /// <summary>
    ///     Checks if an invocation operation is calling an anonymous function (lambda) or DelegateInvoke.
    ///     According to CALDETEC specification, both anonymous functions and DelegateInvoke on lambda instances
    ///     are handled as anonymous function invocations (IntSpec 2.7.8.3).
    /// </summary>
    public static bool IsLocalAnonymousFunctionInvocation(IInvocationOperation operation) =>
        operation.TargetMethod.MethodKind == MethodKind.AnonymousFunction ||
        operation.TargetMethod.MethodKind == MethodKind.DelegateInvoke;

    /// <summary>
    ///     Determines if an invocation targets a local, anonymous, or delegate-invoked function that requires a 'this'
    ///     reference.
    /// </summary>
    public static bool LocalOrAnonymousFunctionNeedsThis(IInvocationOperation operation)
    {
        // Check if it's a local function or anonymous function invocation
        if (!IsLocalFunctionInvocation(operation) && !IsLocalAnonymousFunctionInvocation(operation))
        {
            // Invocations of ordinary methods end up here and are reported as not needing 'this'.
            LogManager.Instance.Log(new Message(Severity.Debug, "Operation_is_not_a_local_function_invocation"));
            return false;
        }

        // Use the shared method with the invocation operation as context
        return LocalOrAnonymousFunctionNeedsThis(operation.TargetMethod, operation);
    }

    /// <summary>
    ///     Checks if a method symbol is a local function.
    /// </summary>
    internal static bool IsLocalFunction(this IMethodSymbol symbol) => symbol.MethodKind == MethodKind.LocalFunction;

    /// <summary>
    ///     Checks if a method symbol is an anonymous function (lambda).
    /// </summary>
    internal static bool IsAnonymousFunction(this IMethodSymbol symbol) => symbol.MethodKind == MethodKind.AnonymousFunction;

    /// <summary>
    ///     Checks if a method symbol has a specific method kind.
    /// </summary>
    internal static bool IsKind(this IMethodSymbol symbol, MethodKind kind) => symbol.MethodKind == kind;

    /// <summary>
    ///     Cheap registry check for whether a DelegateInvoke operation can be resolved to a registered lambda.
    /// </summary>
    public static bool IsLambdaInstanceRegistered(IInvocationOperation operation)
    {
        if (operation.TargetMethod.MethodKind != MethodKind.DelegateInvoke) return false;
        if (operation.TargetMethod.ContainingType == null) return false;
        // Only attempt to resolve for delegate instances that are direct operation references (not a nested DelegateInvoke)
        if (operation.Instance is not ILocalReferenceOperation && operation.Instance is not IDelegateCreationOperation) return false;
        // The instance is known here to be a local reference or a delegate creation, so
        // ExtractInstanceAndVariable only sees those two shapes.
        var (_, variable) = TieLambdaAnalyzer.ExtractInstanceAndVariable(operation);
        var lookup = AnonymousFunctionRegistry.Instance
            .FindLambdaByDelegateType(operation.TargetMethod.ContainingType, operation, variable);
        // Only reports whether a lambda can be resolved; it does not tell whether that lambda
        // needs 'this'.
        return lookup.IsResolved;
    }

    /// <summary>
    ///     Shared method to determine if a local/anonymous function/delegate needs 'this' based on method symbol and context.
    /// </summary>
    public static bool LocalOrAnonymousFunctionNeedsThis(IMethodSymbol methodSymbol, IInvocationOperation? context = null)
    {
        // For local functions, use the specialized method
        if (IsLocalFunction(methodSymbol)) return LocalFunctionNeedsThisImpl(methodSymbol);
        // For anonymous functions, delegate to specialized method
        if (IsKind(methodSymbol, MethodKind.AnonymousFunction)) return LambdaNeedsThis(methodSymbol);
        // For DelegateInvoke (lambda instance), attempt resolution via context first (most precise)
        if (IsKind(methodSymbol, MethodKind.DelegateInvoke))
        {
            // A DelegateInvoke without a containing type cannot be looked up by delegate type and
            // falls through to the debug log and false.
            if (methodSymbol.ContainingType != null)
            {
                if (context != null)
                {
                    // The call-site lookup comes first because it also uses the invoked variable;
                    // the fallback below matches only on the delegate type and the Invoke symbol.
                    var (_, variable) = TieLambdaAnalyzer.ExtractInstanceAndVariable(context);
                    var contextLookup = AnonymousFunctionRegistry.Instance
                        .FindLambdaByDelegateType(methodSymbol.ContainingType, context, variable);
                    // ResolvedLambda is dereferenced only after IsResolved is true, which is taken
                    // to guarantee it is set.
                    if (contextLookup.IsResolved) return LambdaNeedsThis(contextLookup.ResolvedLambda!);
                }

                // Also reached when context is null, which is the case for callers that have only
                // a method symbol.
                var lookupResult = AnonymousFunctionRegistry.Instance
                    .FindLambdaByDelegateTypeWithFallback(methodSymbol.ContainingType, methodSymbol);
                if (lookupResult.IsResolved) return LambdaNeedsThis(lookupResult.ResolvedLambda!);
            }

            LogManager.Instance.Log(new Message(Severity.Debug, "Could_not_resolve_lambda_for_delegate_invoke"));
            return false;
        }

        LogManager.Instance.Log(new Message(Severity.Debug, "Symbol_is_not_a_local_function_or_lambda"));
        return false;
    }

    /// <summary>
    ///     Internal implementation for local function needs-this check.
    /// </summary>
    private static bool LocalFunctionNeedsThisImpl(IMethodSymbol methodSymbol)
    {
        // Check if the method is a local function
        if (!IsLocalFunction(methodSymbol))
        {
            // Not a local function, cannot determine 'this' requirement here
            LogManager.Instance.Log(new Message(Severity.Debug, "Symbol_is_not_a_local_function"));
            // Unreachable from LocalOrAnonymousFunctionNeedsThis, which checks the kind first;
            // kept so a direct call with another kind still yields false.
            return false;
        }

        // Apply ASA-11839 bug patch based on parent context
        return Apply_ASA_11839_Patch(methodSymbol,
            () => IsLocalFunctionInStaticMethod(methodSymbol));
    }

    /// <summary>
    ///     Internal implementation for lambda needs-this check.
    /// </summary>
    private static bool LambdaNeedsThis(IMethodSymbol methodSymbol)
    {
        // Check if the method is an anonymous function (lambda)
        if (!IsAnonymousFunction(methodSymbol))
        {
            // Not an anonymous function (lambda), cannot determine 'this' requirement here
            LogManager.Instance.Log(new Message(Severity.Debug, "Symbol_is_not_a_lambda"));
            // Reached when a delegate lookup resolves to a symbol that is not an anonymous
            // function, so such a resolution yields false.
            return false;
        }

        // Apply ASA-11839 bug patch based on parent context
        return Apply_ASA_11839_Patch(methodSymbol,
            () => IsLambdaInStaticContext(methodSymbol));
    }

    /// <summary>
    ///     Applies the ASA-11839 bug patch for non-static methods in static contexts.
    /// </summary>
    private static bool Apply_ASA_11839_Patch(IMethodSymbol methodSymbol, Func<bool> isInStaticContext)
    {
        // If method is static, always return false
        if (methodSymbol.IsStatic)
            return false;

        // If method is non-static but context is static, return true to mask AnalysisReportGenerator bug
        if (isInStaticContext()) return true; // Legacy tests still expect 'true' for lambdas in static methods
        // Non-static methods outside static contexts also need 'this'
        return !methodSymbol.IsStatic;
    }

    /// <summary>
    ///     Determines if a lambda is contained in a static context.
    ///     ASA-11813: Wrapper method for better semantic meaning - delegates to IsContainedInStaticContext.
    /// </summary>
    private static bool IsLambdaInStaticContext(IMethodSymbol lambdaSymbol)
    {
        // The caller has already checked the kind, so this branch only matters if the method is
        // called from somewhere else.
        if (!IsAnonymousFunction(lambdaSymbol))
        {
            LogManager.Instance.Log(new Message(Severity.Debug, "Symbol_is_not_a_lambda"));
            return false;
        }

        return IsContainedInStaticContext(lambdaSymbol);
    }

    /// <summary>
    ///     Determines if a local function is contained in a static method.
    ///     ASA-11813: Wrapper method for better semantic meaning - delegates to IsContainedInStaticContext.
    /// </summary>
    private static bool IsLocalFunctionInStaticMethod(IMethodSymbol symbol)
    {
        // Same guard as in IsLambdaInStaticContext; callers pass local functions only.
        if (!IsLocalFunction(symbol))
        {
            LogManager.Instance.Log(new Message(Severity.Debug, "Symbol_is_not_a_local_function"));
            return false;
        }

        return IsContainedInStaticContext(symbol);
    }

    /// <summary>
    ///     Checks if a method symbol is contained within a static context.
    ///     ASA-11813: Unified logic for determining static containment - more idiomatic approach.
    ///     Walks up the containing symbol chain for better semantic correctness.
    /// </summary>
    private static bool IsContainedInStaticContext(IMethodSymbol symbol)
    {
        // Traverse ancestors until we find a static method or a top-level method/property/event
        for (var containing = symbol.ContainingSymbol; containing != null; containing = containing.ContainingSymbol)
            switch (containing)
            {
                // A non-static lambda or local function inside another lambda or local function
                // says nothing by itself, so the walk continues outward until a static method or a
                // top-level method kind decides the answer.
                case IMethodSymbol m:
                    // Any static enclosing method makes the context static
                    if (m.IsStatic)
                        return true;
                    // A non-static top-level method kind (Ordinary/Operator/etc.) ends the search
                    if (IsTopLevelMethodKind(m.MethodKind))
                        return false;
                    // Otherwise continue searching outward
                    break;
                // Property and event containers end the walk straight away, and their IsStatic
                // flag alone decides the result.
                case IPropertySymbol p:
                    if (!p.IsStatic) return false;

                    return true;
                case IEventSymbol e:
                    if (!e.IsStatic) return false;

                    return true;
            }

        // If we exhausted ancestors without finding a top-level method, assume non-static context
        return false;
    }

    /// <summary>
    ///     Returns true for MethodKind values that represent top-level methods/operators/accessors
    ///     that we should consider as the enclosing static context (not local functions or lambdas).
    /// </summary>
    private static bool IsTopLevelMethodKind(MethodKind kind)
    {
        switch (kind)
        {
            // Instance constructors and destructors are not listed, so a lambda inside one keeps
            // walking outward to the containing type and then the namespace, and
            // IsContainedInStaticContext returns false when it runs out of ancestors.
            case MethodKind.Ordinary:
            case MethodKind.StaticConstructor:
            case MethodKind.UserDefinedOperator:
            case MethodKind.BuiltinOperator:
            case MethodKind.Conversion:
            case MethodKind.PropertyGet:
            case MethodKind.PropertySet:
            case MethodKind.EventAdd:
            case MethodKind.EventRemove:
            case MethodKind.EventRaise:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    ///     Gets a unique name for a local function symbol using the span-based signature approach.
    ///     This method uses the same span calculation as ExtractLocalFunctionVisitor to ensure consistency.
    /// </summary>
    /// <param name="localFunctionSymbol">The local function method symbol</param>
    /// <returns>A unique string identifier for the local function</returns>
    public static string GetUniqueLocalFunctionName(this IMethodSymbol localFunctionSymbol)
        => GetUniqueLocalFunctionNameUsingSpan(localFunctionSymbol);

    /// <summary>
    ///     Gets a unique name for an anonymous function symbol using the span-based signature approach.
    ///     Anonymous functions are assigned the generic name "anonymous" since they don't have explicit names.
    /// </summary>
    /// <param name="anonymousFunctionSymbol">The anonymous function method symbol</param>
    /// <returns>A unique string identifier for the anonymous function</returns>
    public static string GetUniqueAnonymousFunctionName(this IMethodSymbol anonymousFunctionSymbol)
        => GetUniqueLocalFunctionNameUsingSpan(anonymousFunctionSymbol, ANONYMOUS_NAME);

    /// <summary>
    ///     Generates a unique name for local functions and anonymous functions using the span-based signature approach.
    /// </summary>
    /// <param name="localFunctionSymbol">The local function or anonymous function method symbol</param>
    /// <param name="providedName">The name to use for the function (e.g., "anonymous" for anonymous functions, or null to use symbol name)</param>
    /// <returns>A unique string signature for the function</returns>
    private static string GetUniqueLocalFunctionNameUsingSpan(IMethodSymbol localFunctionSymbol, string? providedName = null)
    {
        // Returns an empty name for null rather than throwing, so callers must treat an empty
        // string as "no function".
        if (localFunctionSymbol == null) return string.Empty;

        // Name of the function: use provided name, or symbol name if not provided
        var name = providedName ?? localFunctionSymbol.Name;

        // Get position information similar to ExtractLocalFunctionVisitor
        var location = localFunctionSymbol.Locations.FirstOrDefault();

        // Create a unique signature based on function name + line position
        // This is much more efficient and unique than using full display format with all parameter types
        // Example: "compute@2:4", "outer@0:0", "anonymous@3:15"
        // If location is missing, use (0, 0) for consistency.

        // Require identical behavior as AnalysisReportGenerator's signature calculation
        var actualSignature = getLocationSpanSignatureForThisTool(location);

        // Return the tool-equivalent signature (Line:Character, falls back to 0:0 if missing)
        return $"{name}@{actualSignature}";
    }

    /// <summary>
    ///     Computes the span-based signature string for a single location.
    /// </summary>
    /// <remarks>
    ///     *** CRITICAL LIMITATION: This method was copied from AnalysisReportGenerator.cs and has implications:
    ///     - This is THE ONLY equivalent to the signature calculation used by AnalysisReportGenerator.cs to come
    ///     up with a unique signature for a composite symbol/location.
    ///     - *** ANY CHANGE in the span calculation here will break the correspondence with AnalysisReportGenerator ***
    ///     - *** In order to preserve this correspondence, the span calculation must remain EXACTLY the same ***
    ///     - If correspondence is broken, local functions and anonymous functions will not properly resolve the
    ///     synthesized methods in $$Ca.cs).
    ///     - *** This is why we should NOT "refactor" this method without understanding the implications ***
    /// </remarks>
    private static string getLocationSpanSignatureForThisTool(Location? location)
    {
        // Uses the mapped line span, so #line directives change the result; line and character are
        // zero-based, so a declaration at the start of the third line of its file yields "2:0",
        // and a null location or a location without a mapped span yields "0:0".
        var lineCharacter = location?.GetMappedLineSpan().StartLinePosition;
        return $"{lineCharacter?.Line ?? 0}:{lineCharacter?.Character ?? 0}";
    }

    /// <summary>
    ///     Computes the span-based signature string for a <see cref="LinePositionSpan" />.
    /// </summary>
    public static string GetLinePositionSpanSignatureForThisTool(LinePositionSpan span) =>
        $"{span.Start.Line}:{span.Start.Character}";

    /// <summary>
    ///     Generates a unique name for a variable symbol using its location span.
    ///     This ensures uniqueness even for variables declared in different scopes with the same name.
    /// </summary>
    /// <param name="symbol">The symbol to generate a unique name for.</param>
    /// <returns>A unique string identifier for the symbol.</returns>
    public static string GetUniqueVariableNameUsingSpan(ISymbol symbol)
    {
        if (symbol == null) return string.Empty;

        // Only the first declaration location is used; a symbol with no locations gets the "0:0"
        // signature.
        var location = symbol.Locations.FirstOrDefault();

        var container = symbol.ContainingSymbol;
        // The fully qualified container name keeps same-named variables in different members with
        // the same start position apart, e.g. "x@global::N.C.M()(4:8)".
        var containerName = container?.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat)
                            ?? "UnknownContainer";

        // Uses the same position signature as function names, so variable names follow the same
        // line and character rules.
        var signature = getLocationSpanSignatureForThisTool(location);

        return $"{symbol.Name}@{containerName}({signature})";
    }

    /// <summary>
    ///     Gets the original declaration symbol for a pattern-introduced operation (e.g., declaration/negated patterns).
    ///     Unwraps pattern wrapper operations like IIsTypeOperation, INegatedPatternOperation, and IDeclarationPatternOperation
    ///     to find the underlying symbol.
    /// </summary>
    /// <param name="operation">The pattern/declaration operation to unwrap.</param>
    /// <returns>The underlying symbol (variable, parameter, field, or method) or null if not found.</returns>
    public static ISymbol? GetOriginalDeclarationSymbol(IOperation? operation)
    {
        // Unified logic: unwrap all wrapper operations recursively and return the base symbol.
        return GetOriginalDeclarationSymbol(GetLocalSymbolFromOperation(operation));
    }

    /// <summary>
    ///     Extracts the local symbol from an operation, recursively traversing child operations if necessary.
    /// </summary>
    /// <param name="operation">The operation to extract the symbol from.</param>
    /// <returns>The <see cref="ISymbol" /> if found, otherwise null.</returns>
    public static ISymbol? GetLocalSymbolFromOperation(IOperation? operation)
    {
        // Binary operations prefer the left operand, and the right one is tried only when the left
        // yields no symbol; property references resolve to their instance, so a static property
        // yields null.
        return operation switch
        {
            ILocalReferenceOperation localRef => localRef.Local,
            IVariableDeclaratorOperation varDecl => varDecl.Symbol,
            IParameterReferenceOperation paramRef => paramRef.Parameter,
            ISimpleAssignmentOperation assign => GetLocalSymbolFromOperation(assign.Target),
            IExpressionStatementOperation exprStmt => GetLocalSymbolFromOperation(exprStmt.Operation),
            IBinaryOperation binOp =>
                GetLocalSymbolFromOperation(binOp.LeftOperand) ??
                GetLocalSymbolFromOperation(binOp.RightOperand),
            IArrayElementReferenceOperation arrayRef => GetLocalSymbolFromOperation(arrayRef.ArrayReference),
            IPropertyReferenceOperation propRef => GetLocalSymbolFromOperation(propRef.Instance),
            IConversionOperation conv => GetLocalSymbolFromOperation(conv.Operand),
            _ => null
        };
    }

    /// <summary>
    /// Gets the original symbol declaration from ANY symbol, going backwards to find the true source declaration.
    /// This is useful for pattern variables that reference other variables in their declarations.
    /// </summary>
    /// <param name="symbol">The symbol to find the original declaration for</param>
    /// <returns>The original symbol declaration, or the input symbol if no declaration is found</returns>
    public static ISymbol? GetOriginalDeclarationSymbol(ISymbol? symbol)
    {
        if (symbol == null) return null;

        // The shared semantic model must belong to the tree that declares the symbol, or
        // GetDeclaredSymbol may fail or return null.
        var model = CaldetecBuilder.GetSemanticModel();

        // If it's already a concrete symbol (parameter, local, field),
        // Don't unwrap - parameters are the authoritative declaration!
        if (symbol is ILocalSymbol || symbol is IParameterSymbol || symbol is IFieldSymbol) return symbol;

        // For all other symbols, attempt to unwrap via declaring syntax
        var declSyntax = symbol?.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax();
        // Symbols without source syntax, such as metadata symbols, are returned unchanged.
        if (declSyntax != null)
        {
            // When the declaring syntax has no declared symbol, the input symbol is returned
            // unchanged instead of null.
            var innerSymbol = model.GetDeclaredSymbol(declSyntax);
            return innerSymbol ?? symbol;
        }

        return symbol;
    }

    /// <summary>
    ///     Gets the top-most enclosing member or executable syntax node for a given operation.
    ///     This prevents local functions from becoming intermediate boundaries when searching for
    ///     variables in their containing method scope.
    /// </summary>
    /// <param name="operation">The operation to find the enclosing member/executable scope for.</param>
    /// <returns>The top-most enclosing member or executable syntax node.</returns>
    public static SyntaxNode GetTopEnclosingMemberOrExecutableSyntaxNode(IOperation operation) =>
        operation.Syntax.AncestorsAndSelf(true)
            // Priority #1: existing logic prefers member declarations first (methods, local functions,
            // lambdas, global statements). Otherwise we always return a global statement with no local variables.
            .LastOrDefault(n =>
                n is MethodDeclarationSyntax or
                    ConstructorDeclarationSyntax or
                    DestructorDeclarationSyntax or
                    OperatorDeclarationSyntax or
                    ConversionOperatorDeclarationSyntax or
                    PropertyDeclarationSyntax or
                    EventDeclarationSyntax or
                    IndexerDeclarationSyntax or
                    AccessorDeclarationSyntax or
                    LocalFunctionStatementSyntax or
                    AnonymousFunctionExpressionSyntax or
                    SimpleLambdaExpressionSyntax or
                    GlobalStatementSyntax or
                    ParenthesizedLambdaExpressionSyntax
            );

    // Returns the top-most enclosing member or executable syntax node of the graph's original operation.
    public static SyntaxNode GetEnclosingMemberOrExecutableSyntaxNode(ControlFlowGraph cfg) =>
        GetTopEnclosingMemberOrExecutableSyntaxNode(cfg.OriginalOperation);

    /// <summary>
    /// Empties the per-node captured-variable cache; entries are also dropped when their syntax
    /// node is collected, because the table holds its keys weakly.
    /// </summary>
    public static void Clean() => _innerScopeVariableCache.Clear();
    private static readonly ConditionalWeakTable<SyntaxNode, List<ISymbol>> _innerScopeVariableCache = new();

    /// <summary>
    ///     Gets only the variables that are captured by nested functions/lambdas within the given scope.
    ///     This method identifies which variables are actually referenced by inner functions, lambdas, or nested code.
    /// </summary>
    /// <param name="scope">The syntax node to search for captured variables.</param>
    /// <param name="semanticModel">The semantic model for resolving symbols.</param>
    /// <returns>A list of symbols representing variables captured by nested functions/lambdas within the scope.</returns>
    public static List<ISymbol> GetCapturedVariablesIncludingParams(SyntaxNode scope, SemanticModel semanticModel)
    {
        // Symbol equality is used for both sets, so each captured variable appears only once in
        // the result even when it is referenced many times.
        var innerCaptured = new HashSet<ISymbol>(SymbolEqualityComparer.Default);
        var locals = new HashSet<ISymbol>(SymbolEqualityComparer.Default);

        // 1) Collect all local variables declared in 'scope'
        foreach (var declarator in scope.DescendantNodes().OfType<VariableDeclaratorSyntax>())
            if (declarator.Parent?.Parent is LocalDeclarationStatementSyntax) // skip out/using
            {
                // Only declarators whose parent's parent is a local declaration statement count;
                // for example, variables declared in using or for statements are left out here.
                var symbol = semanticModel.GetDeclaredSymbol(declarator);
                if (symbol != null)
                    locals.Add(symbol);
            }

        // 2) Also treat method/lambda parameters as locals
        foreach (var param in GetAllParameters(scope, semanticModel)) locals.Add(param);

        // 3) Walk into every nested LocalFunction or AnonymousFunction (lambda)
        foreach (var nested in scope.DescendantNodes()
                     .Where(n => n is AnonymousFunctionExpressionSyntax or LocalFunctionStatementSyntax))
        {
            // 4) Find all identifiers in the nested function that refer to one of the captured locals
            foreach (var id in nested.DescendantNodes(child => child == nested ||
                                                               child is not AnonymousFunctionExpressionSyntax
                                                                   and not LocalFunctionStatementSyntax)
                         .OfType<IdentifierNameSyntax>())
            {
                // Bind the identifier to its symbol via semantic model
                var symbol = semanticModel.GetSymbolInfo(id).Symbol;
                // Only locals, parameters and fields can be captures; method groups, types and
                // namespaces bound by an identifier are dropped first, and the next test narrows
                // further to the three variable kinds.
                if (symbol == null || symbol is IMethodSymbol || symbol is INamedTypeSymbol ||
                    symbol is INamespaceSymbol) continue;

                // Fields pass this filter but are never added to the locals set, so they are never
                // recorded as captures.
                if (symbol is not (ILocalSymbol or IParameterSymbol or IFieldSymbol))
                    continue;
                // If the symbol is one of our locals, record it as a capture
                if (locals.Contains(symbol))
                {
                    // Skip any synthesized captures whose actual declaration lives inside this same scope
                    var originalSyntax = symbol.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax();
                    // A declaring node inside the nested function's span means the local was
                    // declared within that nested function, so it is not a capture from the
                    // enclosing scope and is skipped.
                    if (originalSyntax != null && nested.Span.Contains(originalSyntax.Span))
                        continue;

                    // Captures from every nested function are merged, so the result does not show
                    // which nested function captured a variable.
                    innerCaptured.Add(symbol);
                }
            }
        }

        // The order of the returned list follows the hash set's enumeration order, not source
        // order.
        return innerCaptured.ToList();
    }

    /// <summary>
    ///     Gets all parameters of all methods *and* lambdas inside the given node, including its own header parameters.
    /// </summary>
    /// <param name="node">The syntax node to search for parameters.</param>
    /// <param name="semanticModel">The semantic model for resolving symbols.</param>
    /// <returns>An enumerable of parameter symbols found in the node.</returns>
    public static IEnumerable<IParameterSymbol> GetAllParameters(SyntaxNode node, SemanticModel semanticModel)
    {
        // Parameters of every method, constructor, local function and lambda inside the node are
        // collected, not only the node's own header parameters.
        var result = new List<IParameterSymbol>();
        // Get the node itself and all descendant nodes
        var descendantsAndSelf = node.DescendantNodesAndSelf().ToList();
        foreach (var descendantNode in descendantsAndSelf)
            switch (descendantNode)
            {
                case MethodDeclarationSyntax methodDeclaration:
                    var methodSymbol = semanticModel.GetDeclaredSymbol(methodDeclaration);
                    // Using continue inside the switch moves on to the next descendant node, so a
                    // declaration that does not bind adds nothing to the result.
                    if (methodSymbol == null) continue;
                    result.AddRange(methodSymbol.Parameters);
                    break;
                case ConstructorDeclarationSyntax constructorDeclaration:
                    var constTool = semanticModel.GetDeclaredSymbol(constructorDeclaration);
                    if (constTool == null) continue;
                    result.AddRange(constTool.Parameters);
                    break;
                case LocalFunctionStatementSyntax localFunctionDeclaration:
                    var localFuncSymbol = semanticModel.GetDeclaredSymbol(localFunctionDeclaration);
                    if (localFuncSymbol == null) continue;
                    result.AddRange(localFuncSymbol.Parameters);
                    break;
                case AnonymousFunctionExpressionSyntax anonymousFunction:
                    // A lambda does not declare a symbol as a declaration does, so it is bound
                    // through GetSymbolInfo, and a failed binding is skipped.
                    var anonFuncSymbol =
                        semanticModel.GetSymbolInfo(anonymousFunction).Symbol as IMethodSymbol;
                    if (anonFuncSymbol != null) result.AddRange(anonFuncSymbol.Parameters);
                    break;
                // Other nodes such as accessors, operators or indexers add no parameters.
                default:
                    continue;
            }

        return result;
    }
}
