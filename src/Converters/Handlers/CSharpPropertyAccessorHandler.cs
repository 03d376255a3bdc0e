/*
 * Turns C# property and indexer accessors into routines in the CaldetecBuilder model.
 * Auto-implemented accessors of a property go to DefinedPropertyVisitor, and each accessor or
 * expression body with code goes to CreateRoutine. CreateRoutine makes the new routine
 * CaldetecBuilder's current routine while its operations are built, then restores the previous
 * one. It registers the routine twice: first without a body so its predefined variables exist
 * before CreateOperations runs, then again with its real body flag.
 */
using PeltaRo.Factories;
using PeltaRo.Model;
using PeltaRo.Utils;
using PeltaRo.Visitors;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace PeltaRo.Converters.Handlers;

public class CSharpPropertyAccessorHandler
{
    private readonly SemanticModel _model;
    /// <summary>
    /// Used only to create operations; routines are registered and made current through static
    /// CaldetecBuilder members.
    /// </summary>
    private readonly CSharpCaldetecBuilder _caldetecBuilder;

    public CSharpPropertyAccessorHandler(SemanticModel model, CSharpCaldetecBuilder caldetecBuilder)
    {
        _model = model;
        _caldetecBuilder = caldetecBuilder;
    }

    /// <summary>
    /// Indexers bypass DefinedPropertyVisitor, and all their accessors go to
    /// HandleExplicitAccessors, which keeps only those with a body or expression body.
    /// </summary>
    public void HandlePropertyDeclaration(IndexerDeclarationSyntax pds)
    {
        (PropertiesUtil.AccessorType accessorType1, PropertiesUtil.AccessorType accessorType2) =
            PropertiesUtil.GetAccessorTypes(pds);
        HandleExplicitAccessors(pds);
    }

    public void HandlePropertyDeclaration(PropertyDeclarationSyntax pds)
    {
        (PropertiesUtil.AccessorType accessorType1, PropertiesUtil.AccessorType accessorType2) =
            PropertiesUtil.GetAccessorTypes(pds);

        // The two checks are independent, so both branches can run for one property when
        // PropertiesUtil reports both kinds.
        if (PropertiesUtil.DoesContainAutoImplemented((accessorType1, accessorType2)))
        {
            // The cast assumes GetDeclaredSymbol yields an IPropertySymbol for a property
            // declaration.
            new DefinedPropertyVisitor((IPropertySymbol)_model.GetDeclaredSymbol(pds),
                pds, accessorType1, accessorType2).Visit();
        }
        if (PropertiesUtil.DoesContainExplicit((accessorType1, accessorType2)))
        {
            HandleExplicitAccessors(pds);
        }
    }

    private void HandleExplicitAccessor(AccessorDeclarationSyntax accessor)
    {
        // An accessor whose symbol is missing or is not a method produces no routine and no error.
        if (_model.GetDeclaredSymbol(accessor) is not IMethodSymbol symbol)
            return;
        CreateRoutine(symbol, accessor);
    }

    private void HandleExplicitAccessor(ArrowExpressionClauseSyntax accessor)
    {
        // An expression-bodied property or indexer such as "int X => 1" has only a getter, so the
        // routine is built from the property's GetMethod. Any other parent, or a missing getter,
        // produces no routine.
        if (accessor.Parent is not BasePropertyDeclarationSyntax parent || (_model.GetDeclaredSymbol(parent) as IPropertySymbol)?.GetMethod is not
            {
                } symbol)
            return;
        CreateRoutine(symbol, accessor);
    }

    private void HandleExplicitAccessors(PropertyDeclarationSyntax pds)
    {
        // A property like "int X => 1" has an expression body and no accessor list. Otherwise each
        // accessor is taken from the list, and bodiless ones such as "get;" are left out by the
        // check inside the loop.
        if (pds.AccessorList == null && pds.ExpressionBody != null)
        {
            HandleExplicitAccessor(pds.ExpressionBody);
        }
        else
        {
            foreach (AccessorDeclarationSyntax accessor in pds.AccessorList?.Accessors ??
                                                           Enumerable.Empty<AccessorDeclarationSyntax>())
            {
                if (accessor.Body != null || accessor.ExpressionBody != null)
                {
                    HandleExplicitAccessor(accessor);
                }
            }
        }
    }

    private void HandleExplicitAccessors(IndexerDeclarationSyntax pds)
    {
        // There is no else here: when AccessorList is null the ?? gives an empty sequence, so the
        // loop adds nothing after the expression body is handled.
        if (pds.AccessorList == null && pds.ExpressionBody != null)
            HandleExplicitAccessor(pds.ExpressionBody);
        foreach (AccessorDeclarationSyntax accessor in pds.AccessorList?.Accessors ??
                                                       Enumerable.Empty<AccessorDeclarationSyntax>())
        {
            if (accessor.Body != null || accessor.ExpressionBody != null)
            {
                HandleExplicitAccessor(accessor);
            }
        }
    }


    private void CreateRoutine(IMethodSymbol symbol, AccessorDeclarationSyntax syntax)
    {
        // The shared current routine is saved so it can be restored once this accessor's routine
        // is built.
        var parent = CaldetecBuilder.CurrentRoutine;
        var includeBody = PeltaRo.Utils.TypeUtil.Routine.IsSupposedToHaveABody(symbol);
        // A partial member that is only a declaration, not the implementation, is built without a
        // body even when IsSupposedToHaveABody returns true.
        if (PeltaRo.Utils.TypeUtil.Routine.IsPartialMethod(symbol) && !PeltaRo.Utils.TypeUtil.Routine.IsPartialImplementation(symbol))
        {
            includeBody = false;
        }

        var routine = RoutineFactory.CreateRoutine(symbol, includeBody);

        // Create a method and set it as current routine
        CaldetecBuilder.ForceCurrentRoutine(routine);

        // To generate the predefined variables for me(), result, event_result
        CaldetecBuilder.AddRoutine(routine, false);

        // Visit the start body statement/expr
        foreach (var operation in _caldetecBuilder.CreateOperations(symbol, syntax))
            routine.AddOperation(operation);

        // If a routine with the same signature text is already marked defined and this one has a
        // body, that flag is cleared before the second AddRoutine registers this routine.
        var defined = CaldetecBuilder.GetDefinedRoutine(routine.VdbSignatureText);
        if (defined != null && includeBody && defined.IsDefined)
        {
            defined.IsDefined = false;
        }

        CaldetecBuilder.AddRoutine(routine, includeBody);

        if (includeBody)
        {
            var current = CaldetecBuilder.CurrentRoutine;
            // If the current routine after AddRoutine has the same signature text, that object is
            // normalized; otherwise the local routine is.
            CaldetecBuilder.NormalizeDefinedRoutineFormalArgumentReferences(current != null && current.VdbSignatureText == routine.VdbSignatureText
                ? current
                : routine);
        }

        // Restoring the saved routine keeps later operations from being attached to this accessor.
        CaldetecBuilder.ForceCurrentRoutine(parent);
    }

    /// <summary>
    /// Follows the accessor overload's sequence, but operations come from the arrow expression, and
    /// the defined-flag check is not made.
    /// </summary>
    private void CreateRoutine(IMethodSymbol symbol, ArrowExpressionClauseSyntax syntax)
    {
        var parent = CaldetecBuilder.CurrentRoutine;
        var includeBody = PeltaRo.Utils.TypeUtil.Routine.IsSupposedToHaveABody(symbol);
        if (PeltaRo.Utils.TypeUtil.Routine.IsPartialMethod(symbol) && !PeltaRo.Utils.TypeUtil.Routine.IsPartialImplementation(symbol))
        {
            includeBody = false;
        }

        var routine = RoutineFactory.CreateRoutine(symbol, includeBody);

        // Create a method and set it as current routine
        CaldetecBuilder.ForceCurrentRoutine(routine);

        // To generate the predefined variables for me(), result, event_result
        CaldetecBuilder.AddRoutine(routine, false);

        // Visit the start body statement/expr
        foreach (var operation in _caldetecBuilder.CreateOperations(symbol, syntax))
            routine.AddOperation(operation);

        CaldetecBuilder.AddRoutine(routine, includeBody);

        if (includeBody)
        {
            var current = CaldetecBuilder.CurrentRoutine;
            CaldetecBuilder.NormalizeDefinedRoutineFormalArgumentReferences(current != null && current.VdbSignatureText == routine.VdbSignatureText
                ? current
                : routine);
        }

        CaldetecBuilder.ForceCurrentRoutine(parent);
    }
}
