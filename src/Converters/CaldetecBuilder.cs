/*
 * Gathers the output of several language-specific builders into one Caldetec model and writes it
 * as XML. The constructor picks the output path, asks a factory for the builders of the source
 * directory and links their progress trackers under one parent tracker. Build visits each
 * builder's code in turn, making it the current builder so the static lookups here use its
 * semantic model and language, then merges files, CSCs, routines and fields. While visiting,
 * builders share static state held here: the routine being filled, a routine table keyed by
 * signature and a field table keyed by symbol. ClearStaticInformation empties that state between
 * runs, and GenerateXml must follow Build.
 */
using PeltaRo.Converters.FilesAndCscs;
using PeltaRo.Converters;
using PeltaRo.Exit;
using PeltaRo.Factories;
using PeltaRo.Logging;
using PeltaRo.Logging.Progress;
using PeltaRo.Model;
using PeltaRo.Settings;
using PeltaRo.Utils;
using PeltaRo.Utils.Xml;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Operations;
using File = PeltaRo.Model.File;

namespace PeltaRo.Converters;

public class CaldetecBuilder
{
    /// <summary>
    /// Assigned by InitializeProgressTracker, which the constructor always calls.
    /// </summary>
    private ProgressTracker _progressTracker = null!;
    private readonly string _output;
    /// <summary>
    /// Aliases used as default arguments of the variable lookups below.
    /// </summary>
    public const VariableKind NOT_TEMP = VariableKind.NonTemp;
    public const VariableKind TEMP = VariableKind.Temp;

    /// <summary>
    /// Holds only one routine, so a second SuspendAndSwitchRoutine before ResumeRoutine overwrites
    /// the first suspended routine.
    /// </summary>
    private static Routine? _suspendedRoutine = null;

    private Representation Representation { get; set; } = null!;

     public static Routine? CurrentRoutine { get; private set; }
     
    public static void ForceCurrentRoutine(Routine routine) => CurrentRoutine = routine;
    
     private static ICaldetecBuilder? CurrentBuilder { get; set; } 

    /// <summary>
    /// Keyed by VdbSignatureText, so a declaration and a later definition with the same signature
    /// share one entry; AddRoutine depends on this.
    /// </summary>
    private static Dictionary<string, Routine> Routines { get; } = new();
    /// <summary>
    /// One Field per symbol, created on first request by GetOrCreateField and later emitted by
    /// CreateCaldetec.
    /// </summary>
    private static Dictionary<ISymbol, Field> Fields { get; } = new();
    protected static List<ICaldetecBuilder> Builders { get; set; } = new();
    

    public Caldetec Caldetec { get; private set; }

    public CaldetecBuilder(
        string directory,
        string? outputDirectory = null)
    {
        // Without an outputFileName setting, the name is a local timestamp in
        // year-month-day-hour-minute-second order followed by .caldetec.xml; the file goes to
        // outputDirectory, or to the source directory when that is null.
        var outputFileName = SettingsGetter.GetSetting("outputFileName") ?? $"{DateTime.Now:yyyy-MM-dd-HH-mm-ss}.caldetec.xml";
        _output = Path.Combine(
            outputDirectory ?? directory,
            outputFileName);
        // Builders is static, so constructing a second CaldetecBuilder replaces the builders seen by
        // every static lookup such as GetNamedMethod.
        Builders = CaldetecBuilderFactory.CreateBuilders(directory);
        // Must run after Builders is assigned, since it walks the builders to collect their
        // trackers.
        InitializeProgressTracker();
    }

    public static bool doesCurrentRoutineMatch(Func<Routine, bool> predicate) => predicate(CurrentRoutine);

    /// <summary>
    /// Used when a routine are inside another
    /// </summary>
    /// <param name="newRoutine"></param>
    public static void SuspendAndSwitchRoutine(Routine newRoutine)
    {
        // With no current routine the earlier suspended routine, if any, is kept.
        if (CurrentRoutine != null)
        {
            _suspendedRoutine = CurrentRoutine;
        }
        CurrentRoutine = newRoutine;
    }

    /// <summary>
    /// Used when a routine are inside another
    /// </summary>
    public static void ResumeRoutine()
    {
        // With nothing suspended this does nothing, so the switched-to routine stays current.
        if (_suspendedRoutine != null)
        {
            CurrentRoutine = _suspendedRoutine;
            _suspendedRoutine = null;
        }
    }

    public static SemanticModel? GetSemanticModel() => CurrentBuilder?.GetSemanticModel();

    /// <summary>
    /// The language of the builder whose code is being visited, for GetNamedMethod lookups.
    /// </summary>
    public static LanguageType CurrentLanguageType => CurrentBuilder?.GetLanguageType() ?? LanguageType.CSharp;

    /// <summary>
    /// Uses the current builder's semantic model; with no builder set the lookup yields null and
    /// the result is an empty list.
    /// </summary>
    public static List<IOperation> GetLambdaBodyOperations(SyntaxNode body) =>
        GetLambdaBodyOperations(body, syntax => GetSemanticModel()?.GetOperation(syntax));
    
    /// <summary>
    /// Takes the operation lookup as a delegate so it can run without a semantic model. Only a
    /// block body yields operations; an expression body gives an empty list, as does an
    /// InvalidCastException from the lookup, which is logged as an advisory first.
    /// </summary>
    internal static List<IOperation> GetLambdaBodyOperations(
        SyntaxNode body, Func<SyntaxNode, IOperation?> getOperation)
    {
        IBlockOperation? blockOperation;
        try
        {
            blockOperation = getOperation(body) as IBlockOperation;
        }
        catch (InvalidCastException e)
        {
            LogManager.Instance.Log(
                new
                    Message(
                        Severity
                            .Advisory, 
                        "Roslyn_Semantic_Binding_Failed",
                        [
                            "<anonymous function>",
                            "lambda body acquisition",
                            e.Message,
                            SyntaxUtil.SyntaxCutter(body, 30)
                        ]),
                e);
            return new List<IOperation>();
        }
        if (blockOperation != null)
        {
            return blockOperation.Operations.ToList();
        }
        return new List<IOperation>();
    }


    /// <summary>
    /// Returns CurrentRoutine, not necessarily the argument. Example: a declaration of f(int) is
    /// stored undefined and the current routine is unchanged; a later definition of f(int) moves
    /// its operations into that stored entry, marks it defined and makes it current. A second
    /// definition of an already defined f(int) fails TryAdd and also leaves the current routine
    /// unchanged.
    /// </summary>
    public static Routine AddRoutine(Routine routine, bool isDefinition = false)
    {
        if (isDefinition && 
            Routines.TryGetValue(routine.VdbSignatureText, out var existingRoutine) && 
            existingRoutine is { IsDefined: false })
        {
            existingRoutine.Operations = routine.Operations;
            existingRoutine.IsDefined = true;
            RoutineFactory.CaptureOldRoutineVariables(routine, existingRoutine);
            CurrentRoutine = existingRoutine;
        }
        else if (Routines.TryAdd(routine.VdbSignatureText, routine) && isDefinition)
        {
            CurrentRoutine = routine;
        }

        return CurrentRoutine!;
    }

    public static bool IsRoutineDefined(Routine routine)
    {
        return Routines.TryGetValue(routine.VdbSignatureText, out var existing) && existing.IsDefined;
    }

    /// <summary>
    /// The pair (-1, null) signals that no routine is current.
    /// </summary>
    public static (int Id, string? BaseType) AddVariable(Variable variable) => 
        CurrentRoutine?.AddVariable(variable) ?? (-1, null);

    /// <summary>
    /// Zero also when no routine is current.
    /// </summary>
    public static int GetVariablesCount() => CurrentRoutine?.Variables.Count ?? 0;

    public static Routine? GetDefinedRoutine(string signature)
    {
        Routines.TryGetValue(signature, out var routine);
        return routine;
    }

    public static bool HasDefinedRoutine(string signature) =>
        GetDefinedRoutine(signature) != null;

    public static IVariableFormalOrField? GetVariableOrFormal(string name, VariableKind kind = NOT_TEMP) =>
        CurrentRoutine?.GetVariableOrFormal(name, kind);

    public static Formal? GetFormal(string name) =>
        CurrentRoutine?.GetFormal(name);

    public static Variable? GetVariable(string name, VariableKind kind = NOT_TEMP) => 
        kind is TEMP ? CurrentRoutine?.GetTempVariable(name) : CurrentRoutine?.GetNonTempVariable(name);
    
    public static Variable? GetTempVariable(string name) =>
        CurrentRoutine?.GetTempVariable(name);

    public static Variable? GetNonTempVariable(string name) =>
        CurrentRoutine?.GetNonTempVariable(name);

    public static IVariableFormalOrField? GetReferencedVariableOrFormal(int referenceId) => 
        CurrentRoutine?.GetReferencedVariableOrFormal(referenceId);

    /// <summary>
    /// A non-numeric id such as "x1" gives null; "12" is looked up as 12.
    /// </summary>
    public static IVariableFormalOrField? GetReferencedVariableOrFormal(string referenceId)
    {
        if (!int.TryParse(referenceId, out var id))
        {
            
            return null;
        }
        return GetReferencedVariableOrFormal(id);
    }

    /// <summary>
    /// Scans all fields linearly each call; a null id gives null.
    /// </summary>
    public static Field? GetField(string? referenceId)
    {
        // With ValueProperty.Ids shared between Fields as initial values, taking the Id, transforming into string, and checking equality should work.
        return referenceId != null 
            ? Fields.Values.FirstOrDefault(f => f.Id.ToString().Equals(referenceId)) 
            : null;
    }

    public static Field? GetField(ISymbol symbol)
    {
        Fields.TryGetValue(symbol, out var field);
        return field;
    }

    public static Field GetOrCreateField(ISymbol symbol, string? name = null)
    {
        //We do not check if it's a global variable, as obtaining it is proving difficult thanks to Roslyn's whims.
        //Also, even if we can obtain the field id, we can never modify the field id through a dummy variable, which we never use
        //due to a forced preservation of too early generated derefs (or so).
        if (Fields.TryGetValue(symbol, out var field))
        {
            return field;
        }

        field = new Field
        {
            Symbol = symbol, 
            Name = name ?? NamingUtil.Fields.GetQualifiedSymbolName(symbol),
        };
        // Built by two separate calls, both tied to the field's Id, one for the current value
        // properties and one for the initial ones.
        field.ValueProperties = ValuePropertiesFactory.CreateValueProperties(symbol, field.Id);
        field.InitialValueProperties = ValuePropertiesFactory.CreateValueProperties(symbol, field.Id);

        Fields.Add(symbol, field);
        return field;
    }

    /// <summary>
    /// Builders are searched in list order and the first one of the given language that finds the
    /// method wins; null if none does.
    /// </summary>
    public static IMethodSymbol? GetNamedMethod(string typeName, string methodName, List<string> paramTypes, LanguageType languageType)
    {
        foreach (var builder in Builders)
        {
            if (!builder.GetLanguageType().Equals(languageType)) continue;
            var method = builder.GetNamedMethod(typeName, methodName, paramTypes);
            if (method != null) return method;
        }
        return null;
    }

    public static string? GetCurrentClassName() => CurrentRoutine.ClassName;

    public void Build()
    {
        // Building with no builders is a fatal error with its own exit code.
        if (Builders.Count == 0)
        {
            throw new PeltaRoException(ExitCode.NoBuildersAvailable_NoSupport,
            MessageProvider.GetInstance().getFromId("No_builders_available_to_process"));
        }
        
        foreach (var builder in Builders)
        {
            // Set before visiting so the static GetSemanticModel and CurrentLanguageType resolve
            // against this builder; it stays set to the last builder afterwards.
            CurrentBuilder = builder;
            builder.VisitCodeUnit();
        }
        // Runs only after every builder has visited its code, so the routine and field tables are
        // complete.
        CreateCaldetec();
    }
    
    public void GenerateXml()
    {
        // Caldetec is set only by Build, so this must run after Build.
        var writer = new CaldetecWriter(Caldetec, _output);
        writer.Write();
    }

    public static void ClearStaticInformation()
    {
        // Factory statics are reset together with the tables here so a later run starts from empty
        // state.
        OrdinalFactory.resetStatics();
        RoutineFactory.resetStatics();
        Routines.Clear();
        CurrentRoutine = null;
        Fields.Clear();
        Builders.Clear();
    }

    public static void NormalizeDefinedRoutineFormalArgumentReferences(Routine? routine)
    {
        // A null routine is ignored.
        if (routine == null) return;
        PeltaRo.Factories.RoutineFactory.RetainOnlyRelevantFormalArgumentReferences(routine);
    }

    private void CreateCaldetec()
    {
        var files = new List<File>();
        var cscs = new List<CSC>();
        // Merge accumulates each builder's files and CSCs into the two lists, comparing file names
        // with the helper's default comparison.
        var cscHelper = new CscHelper(CscHelper.GetDefaultComparisonToUseForFileNames());
        
        foreach (var builder in Builders)
        {
            cscHelper.Merge((files, cscs), (builder.GetFiles(), builder.GetCsCs()));
        }

        // Routines includes every signature entry, whether or not it was defined.
        Representation = new Representation
        {
            Files = files,
            Routines = Routines.Values.ToList(),
            Fields = Fields.Values.ToList(),
        };

        Caldetec = new Caldetec
        {
            CSCs = cscs,
            Representation = Representation
        };
    }

    private void InitializeProgressTracker()
    {
        _progressTracker = new ProgressTracker();
        foreach (var builder in Builders)
        {
            var childProgress = builder.GetProgressTracker();
            _progressTracker.AddChildProgress(childProgress);

            // Only BuilderProgress children get a link back to the parent tracker; other trackers
            // are added as children only.
            if (childProgress is BuilderProgress bProgress)
            {
                bProgress.SetParentProgress(_progressTracker);
            }
        }
    }
}
