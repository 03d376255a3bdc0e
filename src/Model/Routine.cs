/*
 * Models one routine for XML output: its flags and signature become attributes, and its
 * operations, variables and formals become arrays. Variables live in private tables split into
 * temporary and non-temporary, keyed by name and by Id, with per-name suffix counters alongside.
 * AddVariable is the only path that fills these tables, and the Variables and Formals properties
 * rebuild their lists from them on each read. A name clash within one kind is settled by renaming
 * the older variable with a numeric suffix, and CopyVariableCollisionStateFrom carries those
 * counters over from another routine.
 */
using System.Xml.Serialization;
using PeltaRo.Logging;
using PeltaRo.Logging.Progress;
using PeltaRo.Utils;

namespace PeltaRo.Model;

public class Routine : AbstractItem
{
    [XmlAttribute(AttributeName = "class_name")]
    public string ClassName { get; set; } = string.Empty;

    [XmlAttribute(AttributeName = "has_varargs")]
    public bool HasVarArgs { get; set; }

    [XmlAttribute(AttributeName = "is_address_exposed")]
    public bool IsAddressExposed { get; set; }

    [XmlAttribute(AttributeName = "is_assumed_taint_prop")]
    public bool IsAssumedTaintProp { get; set; }

    [XmlAttribute(AttributeName = "is_callback")]
    public bool IsCallBack { get; set; }

    [XmlAttribute(AttributeName = "is_class_member")]
    public bool IsClassMember { get; set; }

    [XmlAttribute(AttributeName = "is_constructor")]
    public bool IsConstructor { get; set; }

    [XmlAttribute(AttributeName = "is_defined")]
    public bool IsDefined { get; set; }

    [XmlAttribute(AttributeName = "is_final_virtual")]
    public bool IsFinalVirtual { get; set; }

    [XmlAttribute(AttributeName = "is_main")]
    public bool IsMain { get; set; }

    [XmlAttribute(AttributeName = "is_suppressed_func")]
    public bool IsSuppressedFunc { get; set; }

    [XmlAttribute(AttributeName = "is_validation_func")]
    public bool IsValidationFunc { get; set; }

    [XmlAttribute(AttributeName = "ounce_generated")]
    public bool OunceGenerated { get; set; }

    [XmlAttribute(AttributeName = "declaration_kind")]
    public DeclarationKind DeclKind { get; set; }

    [XmlAttribute(AttributeName = "language_type")]
    public LanguageType LangType { get; set; }

    [XmlAttribute(AttributeName = "return_type")]
    public string ReturnType { get; set; } = string.Empty;

    [XmlAttribute(AttributeName = "routine_name")]
    public string RoutineName { get; set; } = string.Empty;

    [XmlAttribute(AttributeName = "signature")]
    public string Signature { get; set; } = string.Empty;

    [XmlAttribute(AttributeName = "vdb_signature_text")]
    public string VdbSignatureText { get; set; } = string.Empty;

    // arrays
    [XmlArray(ElementName = "Operations")]
    public List<Operation> Operations { get; set; }

    /// <summary>
    /// Built fresh on every read, non-temporary variables first, then temporary ones; changing the
    /// returned list does not change the routine.
    /// </summary>
    [XmlArray(ElementName = "Variables")]
    public List<Variable> Variables
    {
        get
        {
            var variables = new List<Variable>();
            if (NonTempDefinedVariables != null)
            {
                variables.AddRange(NonTempDefinedVariables.Values);
            }
            if (TempDefinedVariables != null)
            {
                variables.AddRange(TempDefinedVariables.Values);
            }
            return variables;
        }
    }
    
    /// <summary>
    /// Null until a formal is added; otherwise a new copy of the formals table's values.
    /// </summary>
    [XmlArray(ElementName = "Formals")]
    public List<Formal> Formals => DefinedFormals?.Values == null ? null : new List<Formal>(DefinedFormals.Values);

    // dictionaries 
    [XmlIgnore]
    private Dictionary<string, Variable> TempDefinedVariables { get; set; }
    [XmlIgnore]
    private Dictionary<string, Variable> NonTempDefinedVariables { get; set; }
    [XmlIgnore]
    private Dictionary<int, Variable> TempDefinedVariablesById { get; set; }
    [XmlIgnore]
    private Dictionary<int, Variable> NonTempDefinedVariablesById { get; set; }
    /// <summary>
    /// Holds the next numeric suffix to try for each original name, with one counter table per
    /// kind.
    /// </summary>
    [XmlIgnore]
    private Dictionary<string, int> TempVariableNextSuffixes { get; set; }
    [XmlIgnore]
    private Dictionary<string, int> NonTempVariableNextSuffixes { get; set; }
    [XmlIgnore]
    private Dictionary<string, Formal> DefinedFormals { get; set; }
    
    public void AddOperation(Operation operation)
    {
        Operations ??= new List<Operation>();
        // Index is the operation's position in the list, so indices run 0, 1, 2 in call order.
        operation.Index = Operations.Count;
        Operations.Add(operation);
    }

    /// <summary>
    /// Registers a variable and returns its final index and name. A variable whose Id is already
    /// held with the same name and content is not added again. Otherwise, if the name is taken
    /// within the same kind, the older variable is renamed and the new one keeps the plain name.
    /// The flag only silences the log for a non-temporary clash.
    /// </summary>
    public (int Index, string Name) AddVariable(Variable variable, bool noCollisionLog_For_AsDesigned = false)
    {
        ArgumentNullException.ThrowIfNull(variable);
        if (variable.Name == null)
        {
            throw new ArgumentException("Variable name cannot be null.", nameof(variable));
        }

        // initialize dictionaries
        TempDefinedVariables ??= new();
        NonTempDefinedVariables ??= new();
        TempDefinedVariablesById ??= new();
        NonTempDefinedVariablesById ??= new();
        TempVariableNextSuffixes ??= new();
        NonTempVariableNextSuffixes ??= new();

        // set some convenient variables
        var name = variable.Name;
        // The same-kind tables are used for lookup and renaming; the other kind's name table is
        // checked only to log a cross-kind clash.
        var definedVariables = variable.IsTemp ? TempDefinedVariables : NonTempDefinedVariables;
        var definedVariablesById = variable.IsTemp ? TempDefinedVariablesById : NonTempDefinedVariablesById;
        var existingTypeDefinedVariables = variable.IsTemp ? NonTempDefinedVariables : TempDefinedVariables;
        var nextSuffixes = variable.IsTemp ? TempVariableNextSuffixes : NonTempVariableNextSuffixes;

        if (IsAlreadyRegisteredWithIdenticalSerializedContent(variable, definedVariablesById))
        {
            // Returns the incoming variable's own Index and Name, and nothing is stored.
            return (variable.Index, variable.Name);
        }

        // check for var id reuse w/ different type
        if (existingTypeDefinedVariables.ContainsKey(name))
        {
            // A matching name in the other kind is only logged; both entries are kept, since the
            // two kinds' tables are separate.
            LogManager.Instance.Log(new Message(Severity.Debug, "Cross_Dictionary_Variable_Collision",
                new[] { name, VdbSignatureText }));
        }
        
        // add variable
        if (definedVariables.TryGetValue(name, out var otherVariable))
        {
            if (!variable.IsTemp && !noCollisionLog_For_AsDesigned) // temporary collisions are handled via suffixes, don't need to log
            {
                LogManager.Instance.Log(new Message(Severity.Debug, "Non_Temp_Variable_Already_Exist",
                    new[] { name }));
            }
            // The older entry is removed and re-added under its new name, and its Index stays as
            // it was.
            definedVariables.Remove(name);
            // Counters start at 1 and skip names already in use: if x and x1 exist, the older x
            // becomes x2 and the counter is stored as 3.
            int nextSuffix = nextSuffixes.TryGetValue(name, out int storedSuffix) ? storedSuffix : 1;
            string newName;
            do
            {
                newName = name + nextSuffix;
                nextSuffix++;
            } while (definedVariables.ContainsKey(newName));
            nextSuffixes[name] = nextSuffix;

            if (string.IsNullOrEmpty(otherVariable.DisplayName))
            {
                otherVariable.DisplayName = name; // keep the original name as display name
            }
            // With three adds of tmp, the first ends as tmp1, the second as tmp2, and the newest
            // holds tmp.
            otherVariable.Name = newName;
            definedVariables.Add(otherVariable.Name, otherVariable);
        }

        variable.DisplayName = name;
        variable.Name = name;
        // Index counts the variables of both kinds before this add, so indices follow registration
        // order across kinds: 0, 1, 2 and so on.
        variable.Index = TempDefinedVariables.Count + NonTempDefinedVariables.Count;
        definedVariables.Add(variable.Name, variable);
        // TryAdd keeps the first variable seen for an Id; a later variable with the same Id is
        // still stored by name.
        definedVariablesById.TryAdd(variable.Id, variable);
        return (variable.Index, variable.Name);
    }

    /// <summary>
    /// True only when the Id is already held by a variable with the same name and the same
    /// serializable content, as judged by RoutineUtil. An Id held with a different name or content
    /// is logged as advisory and reported as false, so the caller still stores the new variable.
    /// </summary>
    private bool IsAlreadyRegisteredWithIdenticalSerializedContent(Variable variable,
        Dictionary<int, Variable> definedVariablesById)
    {
        if (!definedVariablesById.TryGetValue(variable.Id, out var existingVariable))
        {
            return false;
        }

        bool hasSameName = existingVariable.Name == variable.Name;
        bool hasSameSerializableContent = RoutineUtil.HasSameSerializableContent(existingVariable, variable);
        if (hasSameName && hasSameSerializableContent)
        {
            return true;
        }

        // Names what differs: a matching name gives serialized content, matching content gives
        // name, and neither gives both.
        string duplicateReason = hasSameName
            ? "serialized content"
            : hasSameSerializableContent
                ? "name"
                : "name and serialized content";
        LogManager.Instance.Log(new Message(Severity.Advisory, "Variable_Id_Already_Registered_With_Different_Content",
            new[]
            {
                variable.Id.ToString(),
                VdbSignatureText,
                existingVariable.Name,
                variable.Name,
                duplicateReason
            }));
        return false;
    }

    public void AddFormal(Formal formal)
    {
        DefinedFormals ??= new Dictionary<string, Formal>();
        if (formal.Index < 0)
        {
            // A negative Index means unset: the formal gets the last listed formal's Index plus
            // one, or 0 if it is the first.
            formal.Index = DefinedFormals.Count > 0 && Formals != null ? Formals.Last().Index + 1 : 0;
        }
        // Dictionary.Add throws on a duplicate formal name.
        DefinedFormals.Add(formal.Name, formal);
    }

    /// <summary>
    /// Merges the other routine's suffix counters into this routine's, keeping the higher counter
    /// for each name, so suffixes generated here continue past the source's counters.
    /// </summary>
    internal void CopyVariableCollisionStateFrom(Routine source)
    {
        ArgumentNullException.ThrowIfNull(source);
        TempVariableNextSuffixes = CopyNextSuffixes(source.TempVariableNextSuffixes, TempVariableNextSuffixes);
        NonTempVariableNextSuffixes = CopyNextSuffixes(source.NonTempVariableNextSuffixes, NonTempVariableNextSuffixes);
    }

    private static Dictionary<string, int> CopyNextSuffixes(Dictionary<string, int> source,
        Dictionary<string, int> target)
    {
        // Works on a copy of target: with target {a:2} and source {a:5, b:1}, the result is {a:5,
        // b:1}.
        var merged = target != null ? new Dictionary<string, int>(target) : new Dictionary<string, int>();
        if (source == null)
        {
            return merged;
        }

        foreach ((string sourceName, int sourceSuffix) in source)
        {
            if (!merged.TryGetValue(sourceName, out int targetSuffix) || sourceSuffix > targetSuffix)
            {
                merged[sourceName] = sourceSuffix;
            }
        }

        return merged;
    }

    /// <summary>
    /// Checks both kinds by name; a null name gives false.
    /// </summary>
    public bool HasVariable(string name)
    {
        if (name == null)
        {
            return false;
        }

        return (NonTempDefinedVariables != null && NonTempDefinedVariables.ContainsKey(name))
               || (TempDefinedVariables != null && TempDefinedVariables.ContainsKey(name));
    }

    /// <summary>
    /// Non-temporary names are searched before temporary ones, and an unknown name is ignored.
    /// </summary>
    public void AddArgumentReferenceToVariable(string variableName, int argumentId)
    {
        Variable variable = null;

        if (NonTempDefinedVariables != null && NonTempDefinedVariables.TryGetValue(variableName, out variable))
        {
            variable.AddArgumentReference(argumentId);
        }
        else if (TempDefinedVariables != null && TempDefinedVariables.TryGetValue(variableName, out variable))
        {
            variable.AddArgumentReference(argumentId);
        }
    }
    
    public int GetVariableOrFormalId(string variableName, VariableKind kind = VariableKind.NonTemp)
    {
        // Returns -1 when neither a variable of that kind nor a formal has the name.
        return GetVariableOrFormal(variableName, kind)?.GetId() ?? -1;
    }

    public IVariableFormalOrField GetVariableOrFormal(string name, VariableKind kind = VariableKind.NonTemp)
    {
        var variable = GetVariable(name, kind);
        // A variable of the requested kind wins over a formal with the same name.
        return (IVariableFormalOrField?)variable ?? GetFormal(name);
    }
        
    public Variable GetVariable(string name, VariableKind kind)
    {
        if (name == null)
        {
            return null;
        }
        
        return kind == VariableKind.NonTemp ? GetNonTempVariable(name) : GetTempVariable(name);
    }
 
    public Variable GetTempVariable(string name)
    {
        if (TempDefinedVariables == null || name == null)
        {
            return null;
        }
        
        TempDefinedVariables.TryGetValue(name, out var variable);
            
        return variable;
    }

    public Variable GetNonTempVariable(string name)
    {
        if (NonTempDefinedVariables == null || name == null)
        {
            return null;
        }

        NonTempDefinedVariables.TryGetValue(name, out var variable);

        return variable;
    }

    /// <summary>
    /// Scans a freshly built list, matching on the variable's Id rather than its name.
    /// </summary>
    public Variable GetVariable(int id)
    {
        return Variables.FirstOrDefault(variable => variable.GetId() == id);
    }

    /// <summary>
    /// Matches on the Id of a variable's ValueProperties or of a formal's ValueReference. Variables
    /// are tried first, and the first hit is returned, or null if there is none.
    /// </summary>
    public IVariableFormalOrField GetReferencedVariableOrFormal(int id)
    {
        // look for variables
        foreach (Variable v in Variables.Where(variable => variable.ValueProperties?.Id == id))
        {
            return v;
        }

        // look for formals
        if (Formals == null)
        {
            return null;
        }
        foreach (Formal f in Formals.Where(formal => formal.ValueReference?.Id == id))
        {
            return f;
        }

        return null;
    }

    /// <summary>
    /// Null when no formal has ever been added, when the name is null, or when the name is unknown.
    /// </summary>
    public Formal GetFormal(string name)
    {
        if (DefinedFormals == null || name == null)
        {
            return null;
        }
        DefinedFormals.TryGetValue(name, out var formal);
            
            
        return formal;
    }
}
