/*
 * Builds routines for VB property accessors. HandlePropertyDeclaration takes the Property
 * statement and sends auto-implemented accessors to DefinedPropertyVisitor. For explicit accessors
 * it moves up to the enclosing property block and builds one routine per Get or Set block.
 * CreateRoutine swaps CaldetecBuilder's current routine in and out, registers the routine twice
 * and clears an existing defined flag, in the same order as the C# handler.
 */
using PeltaRo.Factories;
using PeltaRo.Model;
using PeltaRo.Utils;
using PeltaRo.Visitors;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;

namespace PeltaRo.Converters.Handlers;

public class VbPropertyAccessorHandler
{
    private SemanticModel _model;
    private VbCaldetecBuilder _caldetecBuilder;

    public VbPropertyAccessorHandler(SemanticModel model, VbCaldetecBuilder caldetecBuilder)
    {
        this._model = model;
        _caldetecBuilder = caldetecBuilder;
    }

    public void HandlePropertyDeclaration(PropertyStatementSyntax pss)
    {
        (PropertiesUtil.AccessorType accessorType1, PropertiesUtil.AccessorType accessorType2) =
            PropertiesUtil.GetAccessorTypes(pss);

        if (PropertiesUtil.DoesContainAutoImplemented((accessorType1, accessorType2)))
        {
            new DefinedPropertyVisitor((IPropertySymbol)this._model.GetDeclaredSymbol(pss),
                pss, accessorType1, accessorType2).Visit();
        }
        if (PropertiesUtil.DoesContainExplicit((accessorType1, accessorType2)))
        {
            // pss.Parent is expected to be the PropertyBlockSyntax holding the accessor blocks;
            // the "as" result is passed on without a null check.
            HandleExplicitAccessors(pss.Parent as PropertyBlockSyntax);
        }
    }

    private void HandleExplicitAccessor(AccessorBlockSyntax accessor)
    {
        if (_model.GetDeclaredSymbol(accessor) is not IMethodSymbol symbol)
            return;
        CreateRoutine(symbol, accessor);
    }

    private void HandleExplicitAccessors(PropertyBlockSyntax pbs)
    {
        // Every accessor block is passed on, with no body filter, since a VB accessor block always
        // has a statement list, even an empty one.
        foreach (var accessor in pbs.Accessors)
        {
            HandleExplicitAccessor(accessor);
        }
    }

    private void CreateRoutine(IMethodSymbol symbol, AccessorBlockSyntax syntax)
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

        // The routine is added once without a body so its predefined variables exist before
        // CreateOperations runs.
        CaldetecBuilder.AddRoutine(routine, false);

        // Visit the start body statement/expr
        foreach (var operation in _caldetecBuilder.CreateOperations(symbol, syntax))
            routine.AddOperation(operation);

        // A routine with the same signature that is already marked defined loses that flag when
        // this one brings a body.
        var defined = CaldetecBuilder.GetDefinedRoutine(routine.VdbSignatureText);
        if (defined != null && includeBody && defined.IsDefined)
        {
            defined.IsDefined = false;
        }

        CaldetecBuilder.AddRoutine(routine, includeBody);

        if (includeBody)
        {
            var current = CaldetecBuilder.CurrentRoutine;
            CaldetecBuilder.NormalizeDefinedRoutineFormalArgumentReferences(current != null && current.VdbSignatureText == routine.VdbSignatureText
                ? current
                : routine);
        }

        // The enclosing routine is restored so later operations do not land in this accessor.
        CaldetecBuilder.ForceCurrentRoutine(parent);
    }
}
