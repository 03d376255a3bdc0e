using PeltaRo.Model;
using PeltaRo.Ssa.Assignements;
using PeltaRo.Tie;
using PeltaRo.Tie.Lambdas;
using PeltaRo.Tie.Types;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FlowAnalysis;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PeltaRo.Visitors.Tie;

public sealed class TieCfgVisitor
{
    private readonly LambdasHelperEnhanced _lambdasHelper;

    public SemanticModel Model { get; }
    public CfgWrapper Cfg { get; }
    public IFlowReferenceSolver Solver { get; }

    // Tipagem das variáveis (estado de entrada/saída dos blocos)
    private Dictionary<BasicBlock, Dictionary<ISymbol, HashSet<ITypeSymbol>>> _inTypes = new();
    private Dictionary<BasicBlock, Dictionary<ISymbol, HashSet<ITypeSymbol>>> _outTypes = new();

    // Lambdas das variáveis (estado de entrada/saída dos blocos)
    private Dictionary<BasicBlock, Dictionary<ISymbol, HashSet<IMethodSymbol>>> _inLambdas = new();
    private Dictionary<BasicBlock, Dictionary<ISymbol, HashSet<IMethodSymbol>>> _outLambdas = new();

    // Rastreamento de tipos em cada operação (para todo o CFG)
    private Dictionary<IOperation, Dictionary<ISymbol, (HashSet<ITypeSymbol> OperationTypes, HashSet<ITypeSymbol> CurrentTypes)>> _typesAtOperation = new();

    // Acumulador de todos os tipos já vistos para cada símbolo durante processamento completo do CFG
    // Não faz kill - apenas acumula tudo o que foi visto
    private Dictionary<ISymbol, HashSet<ITypeSymbol>> _allTypesForSymbol = new(SymbolEqualityComparer.Default);

    public TieCfgVisitor(SemanticModel model, CfgWrapper cfg, IFlowReferenceSolver solver)
    {
        Model = model;
        Cfg = cfg;
        Solver = solver;
        _lambdasHelper = new LambdasHelperEnhanced(solver);
    }

    /// <summary>
    /// Obtém o resultado da tipagem: para cada operação, um dicionário de símbolo para tupla 
    /// (tipos atuais antes da operação, todos os tipos já vistos para o símbolo)
    /// </summary>
    public Dictionary<IOperation, Dictionary<ISymbol, (HashSet<ITypeSymbol> OperationTypes, HashSet<ITypeSymbol> CurrentTypes)>> getTypesForOperations()
    {
        return _typesAtOperation;
    }

    /// <summary>
    /// Obtém o resultado da análise de lambdas: para cada operação, um dicionário de símbolo para conjunto de
    /// métodos (lambdas) que o símbolo pode referenciar absolutamente
    /// </summary>
    public Dictionary<IOperation, Dictionary<ISymbol, HashSet<IMethodSymbol>>> GetLambdasForOperations()
    {
        return _lambdasHelper.LambdasAtOperation;
    }

    /// <summary>
    /// Executa a análise de tipos e lambdas no CFG
    /// </summary>
    public void Visit()
    {
        bool changed;

        // Inicializar entrada e saída de cada bloco com vazio
        foreach (var block in Cfg.CfgNodes.Select(cfgNode => cfgNode.BasicBlock))
        {
            // Every block starts with empty in/out maps, so the first pass merges nothing from
            // predecessors that have not been visited yet. All maps use
            // SymbolEqualityComparer.Default so that equivalent symbols share one key.
            _inTypes[block] = new Dictionary<ISymbol, HashSet<ITypeSymbol>>(SymbolEqualityComparer.Default);
            _outTypes[block] = new Dictionary<ISymbol, HashSet<ITypeSymbol>>(SymbolEqualityComparer.Default);
            _inLambdas[block] = new Dictionary<ISymbol, HashSet<IMethodSymbol>>(SymbolEqualityComparer.Default);
            _outLambdas[block] = new Dictionary<ISymbol, HashSet<IMethodSymbol>>(SymbolEqualityComparer.Default);
        }

        // Fixed point iteration
        do
        {
            // The loop repeats whole passes over every node until no block's in or out map for
            // types or lambdas differs from the previous pass.
            changed = false;

            foreach (var cfgNode in Cfg.CfgNodes)
            {
                var block = cfgNode.BasicBlock;
                // Predecessors are read from the stored out maps of the previous pass or the
                // current one, depending on node order, so loop back edges only feed in on a later
                // pass.
                var preds = cfgNode.Predecessors.Select(p => p.BasicBlock);

                // Merge dos outTypes de todos os predecessors para obter o inTypes deste bloco
                var mergedInTypes = new Dictionary<ISymbol, HashSet<ITypeSymbol>>(SymbolEqualityComparer.Default);
                foreach (var p in preds)
                {
                    foreach (var kvp in _outTypes[p])
                    {
                        if (!mergedInTypes.TryGetValue(kvp.Key, out var set))
                        {
                            mergedInTypes[kvp.Key] = set = new HashSet<ITypeSymbol>(SymbolEqualityComparer.Default);
                        }
                        set.UnionWith(kvp.Value);
                    }
                }

                // Merge dos outLambdas de todos os predecessors para obter o inLambdas deste bloco
                var mergedInLambdas = new Dictionary<ISymbol, HashSet<IMethodSymbol>>(SymbolEqualityComparer.Default);
                foreach (var p in preds)
                {
                    foreach (var kvp in _outLambdas[p])
                    {
                        if (!mergedInLambdas.TryGetValue(kvp.Key, out var set))
                        {
                            mergedInLambdas[kvp.Key] = set = new HashSet<IMethodSymbol>(SymbolEqualityComparer.Default);
                        }
                        set.UnionWith(kvp.Value);
                    }
                }

                // Para o primeiro bloco usar o estado de entrada já registrado
                if (block == Cfg.CfgNodes.First().BasicBlock)
                {
                    mergedInTypes = _inTypes[block].ToDictionary(
                        kvp => kvp.Key,
                        kvp => new HashSet<ITypeSymbol>(kvp.Value, SymbolEqualityComparer.Default),
                        SymbolEqualityComparer.Default);

                    mergedInLambdas = _inLambdas[block].ToDictionary(
                        kvp => kvp.Key,
                        kvp => new HashSet<IMethodSymbol>(kvp.Value, SymbolEqualityComparer.Default),
                        SymbolEqualityComparer.Default);
                }

                // Inicializar outTypes e outLambdas como cópia do mergedInTypes e mergedInLambdas
                var outTypes = mergedInTypes.ToDictionary(
                    kvp => kvp.Key,
                    kvp => new HashSet<ITypeSymbol>(kvp.Value, SymbolEqualityComparer.Default),
                    SymbolEqualityComparer.Default);

                var outLambdas = mergedInLambdas.ToDictionary(
                    kvp => kvp.Key,
                    kvp => new HashSet<IMethodSymbol>(kvp.Value, SymbolEqualityComparer.Default),
                    SymbolEqualityComparer.Default);

                // Analisar cada operação no bloco
                foreach (var op in block.Operations)
                {
                    // Analisar o lambdas no operation
                    _lambdasHelper.TrackLambdaAssignments(op, outLambdas, outTypes);

                    // Criar snapshot dos tipos atuais para TODOS os símbolos que já foram vistos no CFG
                    // Inclui: (1) símbolos atualmente ativos em outTypes
                    // E (2) símbolos já foram vistos antes mas não sofreram kill
                    var snapshot = new Dictionary<ISymbol, (HashSet<ITypeSymbol> OperationTypes, HashSet<ITypeSymbol> CurrentTypes)>(SymbolEqualityComparer.Default);

                    // Adicionar todos os símbolos de outTypes e do acumulador
                    foreach (var symbol in outTypes.Keys.Union(_allTypesForSymbol.Keys))
                    {
                        var currentTypesSet = outTypes.TryGetValue(symbol, out var outTypesSet) ? new HashSet<ITypeSymbol>(outTypesSet, SymbolEqualityComparer.Default) : new HashSet<ITypeSymbol>(SymbolEqualityComparer.Default);
                        var allTypesSet = _allTypesForSymbol.TryGetValue(symbol, out var allOutTypesSet) ? new HashSet<ITypeSymbol>(allOutTypesSet, SymbolEqualityComparer.Default) : new HashSet<ITypeSymbol>(SymbolEqualityComparer.Default);
                        // The first item, named OperationTypes, is the live set from outTypes. The
                        // second, named CurrentTypes, is the never-killed accumulator.
                        snapshot[symbol] = (currentTypesSet, allTypesSet);
                    }

                    // This pre-operation entry is replaced by RegisterTypesForAllOperations
                    // further down, which writes the state after this operation's assignments for
                    // the same key.
                    _typesAtOperation[op] = snapshot;

                    // Criar visitors assim que o outTypes estiver com os valores pre operation
                    var typeVisitor = new AssignmentTypeVisitor(
                        TieSyntaxVisitorFactory.CreateSyntaxTypeVisitorForITypeSymbol(Model, new TypesMatches(outTypes)),
                        op, Solver, Model, new TypesMatches(outTypes));
                    typeVisitor.Visit(op);

                    var lambdaVisitor = new AssignmentLambdaVisitor(
                        TieSyntaxVisitorFactory.CreateSyntaxTypeVisitorForIMethodSymbol(Model),
                        op, Model, Solver);
                    lambdaVisitor.Visit(op);

                    // Aplicar KillAssignments para symbols que foram removidos - faz kill na LambdaVisitor também
                    foreach (var killedSymbol in lambdaVisitor.KillAssignmentTargets)
                    {
                        // A kill only clears the existing lambda set when the visitor also holds a
                        // non-empty assignment for that symbol. Clearing happens before the union
                        // below, so a reassignment leaves just the new methods.
                        if (lambdaVisitor.Assignments.TryGetValue(killedSymbol, out var methodsBefore) && methodsBefore.Count > 0)
                        {
                            // Símbolo foi atribuído a algo inválido, fazer kill aqui também
                            if (outLambdas.TryGetValue(killedSymbol, out var beforeMethods))
                            {
                                beforeMethods.Clear();
                            }
                        }
                    }

                    // Aplicar atualizações de lambda do visitor (aplicar todas as assignments)
                    foreach (var kvp in lambdaVisitor.Assignments)
                    {
                        var symbol = kvp.Key;
                        var methods = kvp.Value;

                        if (!outLambdas.TryGetValue(symbol, out var current))
                        {
                            outLambdas[symbol] = current = new HashSet<IMethodSymbol>(SymbolEqualityComparer.Default);
                        }
                        // Sempre acumular (incluindo ASSIGNMENT que já aplicou kill)
                        current.UnionWith(methods);
                    }

                    // Criar snapshot atual das lambdas para todos os símbolos
                    _lambdasHelper.StoreLambdaSnapshot(op, outLambdas);

                    // Aplicar atualizações de tipo do visitor (aplicar todas as assignments)
                    foreach (var kvp in typeVisitor.Assignments)
                    {
                        var symbol = kvp.Key;
                        var methods = kvp.Value;

                        if (!outTypes.TryGetValue(symbol, out var current))
                        {
                            outTypes[symbol] = current = new HashSet<ITypeSymbol>(SymbolEqualityComparer.Default);
                        }
                        // Acumular (incluindo ASSIGNMENT que já foi aplicada)
                        current.UnionWith(methods);

                        // Atualizar acumulador de todos os tipos já vistos para esse símbolo (nunca faz kill)
                        if (!_allTypesForSymbol.TryGetValue(symbol, out var allTypes))
                        {
                            // The accumulator lives across blocks and passes and is never cleared,
                            // so it holds every type ever assigned to the symbol anywhere in the
                            // graph.
                            _allTypesForSymbol[symbol] = allTypes = new HashSet<ITypeSymbol>(SymbolEqualityComparer.Default);
                        }
                        allTypes.UnionWith(methods);
                    }

                    // Registrar tipos para TODOS os símbolos em TODAS as operações (incluindo child operations)
                    RegisterTypesForAllOperations(op, outTypes);
                }

                // Verificar convergência
                if (!DictionaryEquals(_inTypes[block], mergedInTypes))
                {
                    _inTypes[block] = mergedInTypes.ToDictionary(
                        kvp => kvp.Key,
                        kvp => new HashSet<ITypeSymbol>(kvp.Value, SymbolEqualityComparer.Default),
                        SymbolEqualityComparer.Default);
                    changed = true;
                }

                if (!DictionaryEquals(_outTypes[block], outTypes))
                {
                    _outTypes[block] = outTypes.ToDictionary(
                        kvp => kvp.Key,
                        kvp => new HashSet<ITypeSymbol>(kvp.Value, SymbolEqualityComparer.Default),
                        SymbolEqualityComparer.Default);
                    changed = true;
                }

                if (!DictionaryEqualsLambdas(_inLambdas[block], mergedInLambdas))
                {
                    _inLambdas[block] = mergedInLambdas.ToDictionary(
                        kvp => kvp.Key,
                        kvp => new HashSet<IMethodSymbol>(kvp.Value, SymbolEqualityComparer.Default),
                        SymbolEqualityComparer.Default);
                    changed = true;
                }

                if (!DictionaryEqualsLambdas(_outLambdas[block], outLambdas))
                {
                    _outLambdas[block] = outLambdas.ToDictionary(
                        kvp => kvp.Key,
                        kvp => new HashSet<IMethodSymbol>(kvp.Value, SymbolEqualityComparer.Default),
                        SymbolEqualityComparer.Default);
                    changed = true;
                }
            }
        } while (changed);
    }

    /// <summary>
    /// Registra os tipos de um mapa em todas as operações (incluindo child operations recursivamente)
    /// </summary>
    private void RegisterTypesForAllOperations(IOperation operation, Dictionary<ISymbol, HashSet<ITypeSymbol>> currentTypes)
    {
        // Criar snapshot dos tipos para TODOS os símbolos já vistos no CFG
        var snapshot = new Dictionary<ISymbol, (HashSet<ITypeSymbol> OperationTypes, HashSet<ITypeSymbol> CurrentTypes)>(SymbolEqualityComparer.Default);
        
        // The key set and the tuple layout match the snapshot built in Visit. The first item is
        // the live set, and the second is the accumulator.
        foreach (var symbol in currentTypes.Keys.Union(_allTypesForSymbol.Keys))
        {
            var currentTypesSet = currentTypes.TryGetValue(symbol, out var currentTypesOut) ? new HashSet<ITypeSymbol>(currentTypesOut, SymbolEqualityComparer.Default) : new HashSet<ITypeSymbol>(SymbolEqualityComparer.Default);
            var allTypesSet = _allTypesForSymbol.TryGetValue(symbol, out var allTypesOut) ? new HashSet<ITypeSymbol>(allTypesOut, SymbolEqualityComparer.Default) : new HashSet<ITypeSymbol>(SymbolEqualityComparer.Default);
            snapshot[symbol] = (currentTypesSet, allTypesSet);
        }
        _typesAtOperation[operation] = snapshot;

        // Processar operações filhas recursivamente
        foreach (var childOp in operation.ChildOperations)
        {
            // The same dictionary instance is passed down, but each level copies its sets, so
            // snapshots do not share sets with outTypes.
            RegisterTypesForAllOperations(childOp, currentTypes);
        }
    }

    /// <summary>
    /// Maps are equal only when they have the same key count and equal sets for each key. A key
    /// mapped to an empty set still differs from a missing key.
    /// </summary>
    private bool DictionaryEquals<TKey, TValue>(Dictionary<TKey, HashSet<TValue>> a, Dictionary<TKey, HashSet<TValue>> b)
    {
        if (a.Count != b.Count) return false;
        foreach (var kvp in a)
        {
            if (!b.TryGetValue(kvp.Key, out var setB)) return false;
            if (!kvp.Value.SetEquals(setB)) return false;
        }
        return true;
    }

    private bool DictionaryEqualsLambdas(Dictionary<ISymbol, HashSet<IMethodSymbol>> a, Dictionary<ISymbol, HashSet<IMethodSymbol>> b)
    {
        if (a.Count != b.Count) return false;
        foreach (var kvp in a)
        {
            if (!b.TryGetValue(kvp.Key, out var setB)) return false;
            if (!kvp.Value.SetEquals(setB)) return false;
        }
        return true;
    }

    /// <summary>
    /// Helper para obter os possíveis tipos de uma variáveis ainda em uma operation específica
    /// </summary>
    public static HashSet<ITypeSymbol> GetPossibleTypesAtOperation(IOperation operation, ISymbol variable, Dictionary<IOperation, Dictionary<ISymbol, (HashSet<ITypeSymbol> OperationTypes, HashSet<ITypeSymbol> CurrentTypes)>> typesAtOperation)
    {
        // Percorrer a árvore de operações de baixo para cima (operações pai)
        IOperation? current = operation;
        // The search walks up through parents until one has a recorded entry for the variable, so
        // operations without their own entry use their nearest ancestor's.
        while (current != null)
        {
            if (typesAtOperation.TryGetValue(current, out var opTypes) &&
                opTypes.TryGetValue(variable, out var tuple))
            {
                // Retorna todos os tipos já vistos para o símbolo
                return tuple.CurrentTypes;
            }
            current = current.Parent;
        }

        // If no ancestor has an entry, the result is a fresh empty set, never null.
        return new HashSet<ITypeSymbol>(SymbolEqualityComparer.Default);
    }

    /// <summary>
    /// This yields the block itself first, then each immediate dominator in turn up to the node
    /// whose ImmediateDominator is null.
    /// </summary>
    public static IEnumerable<CfgNode> GetDominators(CfgNode block)
    {
        var current = block;
        while (current != null)
        {
            yield return current;
            current = current.ImmediateDominator;
        }
    }
}
