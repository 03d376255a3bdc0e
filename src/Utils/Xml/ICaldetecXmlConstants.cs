/*
 * Holds the XML element and attribute names as compile-time string constants in two sets: short
 * codes of one or two letters, and longer spelled-out names that are written verbatim. Writer code
 * passes these constants to XmlWriter calls instead of inline literals. The type holds no state
 * and needs no call order. No short code equals any spelled-out name, so the names in a document
 * show which set wrote them. C# inlines const values at each use site when it compiles, so a
 * changed value reaches other assemblies only after they are rebuilt.
 */
namespace PeltaRo.Utils.Xml;

/// <summary>
/// Centralized string constants for the CALDETEC XML output format.
/// = Single Source of Truth =
/// All Element, Attribute, and Node-type names used by the XML writer
/// should reference this interface instead of using inline magic strings.
/// Usage: <code>w.WriteAttributeString(ICaldetecXmlConstants.ATTR_ID, number);</code>
/// </summary>
public interface ICaldetecXmlConstants
{
    // ── Element names ─────────────────────────────────────────────────────────

    public const string ELEMENT_ARGUMENT = "a";             // Argument
    /// <summary>
    /// Element codes increase with position in this list, running through lowercase letters and
    /// then on into capitals B to M, with some letters left out. Because of these gaps, a code
    /// cannot be worked out from its position; there are 28 element codes in all.
    /// </summary>
    public const string ELEMENT_ARGUMENT_REFERENCE = "b";    // ArgumentReference
    public const string ELEMENT_ARGUMENTS = "c";             // Arguments
    public const string ELEMENT_CALL_OPERATION_DATA = "e";   // CallOperationData
    public const string ELEMENT_CALL_PROPERTIES = "f";       // CallProperties
    public const string ELEMENT_CSC = "i";                   // CSC
    public const string ELEMENT_CSCS = "j";                  // CSCs
    public const string ELEMENT_DATA = "l";                  // Data
    public const string ELEMENT_FIELD = "m";                 // Field
    public const string ELEMENT_FIELD_REFERENCE = "n";       // FieldReference
    /// <summary>
    /// Singular and plural names get separate codes (m, n and o here). Each code stands for one
    /// name only, so a container and its item must each be written with their own constant.
    /// </summary>
    public const string ELEMENT_FIELDS = "o";                // Fields
    public const string ELEMENT_FILE = "p";                  // File
    public const string ELEMENT_FILES = "q";                 // Files
    public const string ELEMENT_FORMAL = "r";                // Formal
    public const string ELEMENT_FORMALS = "s";               // Formals
    public const string ELEMENT_INITIAL_VALUE_PROPERTIES = "v"; // InitialValueProperties
    /// <summary>
    /// This entry sits out of alphabetical name order, but its code still falls in sequence between
    /// v and x. The codes follow list position, not the sorted names.
    /// </summary>
    public const string ELEMENT_CALDETEC = "w";                  // Caldetec
    public const string ELEMENT_LENGTH = "x";                // Length
    public const string ELEMENT_OPERATION = "y";             // Operation
    public const string ELEMENT_OPERATIONS = "z";            // Operations
    /// <summary>
    /// After z the element codes continue in capitals. XML names are case-sensitive, so B here and
    /// b for ELEMENT_ARGUMENT_REFERENCE are two different element names.
    /// </summary>
    public const string ELEMENT_REPRESENTATION = "B";        // Representation
    public const string ELEMENT_ROUTINE = "C";               // Routine
    public const string ELEMENT_ROUTINES = "E";              // Routines
    public const string ELEMENT_VALUE_PROPERTIES = "I";      // ValueProperties
    public const string ELEMENT_VALUE_REFERENCE = "J";       // ValueReference
    public const string ELEMENT_VARIABLE = "K";              // Variable
    public const string ELEMENT_VARIABLES = "L";             // Variables
    /// <summary>
    /// M is the last element code and the attribute codes begin at N, so no single letter serves as
    /// both an element name and an attribute name.
    /// </summary>
    public const string ELEMENT_VIRTUAL_ROUTINE_REFERENCE = "M"; // VirtualRoutineReference

    // ── Attribute keys ────────────────────────────────────────────────────────

    public const string ATTR_ASSOCIATED_VALUE_ENTRY_ID = "N";        // AssociatedValueEntryId / ValueEntryId
    /// <summary>
    /// Attribute codes also increase with list position: first single capitals N to Z, then
    /// lowercase pairs starting at aa.
    /// </summary>
    public const string ATTR_ASSOCIATED_VALUE_ENTRY_KIND = "O";    // AssociatedValueEntryKind / EntryKind
    public const string ATTR_CALLED_ROUTINE_ID = "P";               // CalledRoutineId
    public const string ATTR_CALLED_ROUTINE_NAME = "Q";             // CalledRoutineName
    public const string ATTR_CANONICAL_FILE_PATH = "R";             // CanonicalFilePath
    public const string ATTR_CLASS_COUNT = "S";                     // ClassCount
    public const string ATTR_CLASS_NAME = "T";                     // ClassName
    public const string ATTR_COLUMN_NUMBER = "U";                    // ColumnNumber
    public const string ATTR_CONDITIONAL_FOLLOWS_QUERY = "V";      // ConditionalFollowsQuery
    public const string ATTR_CONDITIONAL_IS_DOMINATED = "W";        // ConditionalIsDominated
    public const string ATTR_CONDITIONAL_TESTS_QUERY = "X";         // ConditionalTestsQuery
    public const string ATTR_DECLARATION_KIND = "Y";               // DeclKind
    public const string ATTR_DESCRIPTION = "Z";                     // Description
    /// <summary>
    /// This is the first two-letter code. After Z the sequence restarts at aa, and the pair after
    /// the last one, cq, would be cr.
    /// </summary>
    public const string ATTR_ERR_STATUS = "aa";                     // ErrStatus
    public const string ATTR_FIELD_NAME = "ab";                     // FieldName
    public const string ATTR_FILE_NAME = "ac";                      // FileName
    public const string ATTR_FILE_PATH = "ad";                      // FilePath
    public const string ATTR_FILENAME_IS_IDENTICAL = "ae";          // FileNameIsIdentical
    public const string ATTR_FINISHED = "af";                      // Finished
    public const string ATTR_FORMAL_NAME = "ag";                    // FormalName
    public const string ATTR_HAS_SPECIAL_ARG = "ah";               // HasSpecialArg
    public const string ATTR_HAS_VARARGS = "ai";                   // HasVarArgs
    /// <summary>
    /// The spelled-out counterpart of this code is the ID constant further down, whose value is Id.
    /// </summary>
    public const string ATTR_ID = "aj";                            // Id
    public const string ATTR_IN_FINALLY_BLOCK = "ak";              // InFinallyBlock
    public const string ATTR_INCLUDED_BY_REFERENCE_ID = "al";       // IncludedByReferenceId
    public const string ATTR_INDEX = "am";                         // Index
    public const string ATTR_IS_ADDRESS_EXPOSED = "an";             // IsAddressExposed
    public const string ATTR_IS_ASSUMED_TAINT_PROP = "ao";         // IsAssumedTaintProp
    public const string ATTR_IS_CALLBACK = "ap";                    // IsCallback
    public const string ATTR_IS_CLASS_MEMBER = "aq";               // IsClassMember
    public const string ATTR_IS_CONSTRUCTOR = "ar";                // IsConstructor
    public const string ATTR_IS_DEFINED = "as";                    // IsDefined
    public const string ATTR_IS_DOMINATED = "at";                  // IsDominated
    public const string ATTR_IS_FINAL_VIRTUAL = "au";              // IsFinalVirtual
    public const string ATTR_IS_FUNC_ADDR_COMPARE = "av";           // IsFunctionAddressCompare
    public const string ATTR_IS_MAIN = "aw";                        // IsMain
    public const string ATTR_IS_STATIC = "ax";                      // IsStatic
    public const string ATTR_IS_TEMP = "ay";                        // IsTemp
    public const string ATTR_IS_TRACED = "az";                     // IsTraced
    /// <summary>
    /// With ba following az, the second letter runs through a to z before the first letter
    /// advances. That makes cq the 69th two-letter code; adding the 13 capitals N to Z gives 82
    /// attribute codes.
    /// </summary>
    public const string ATTR_LANGUAGE_FAMILY_TYPE = "ba";          // LanguageFamilyType
    public const string ATTR_LANGUAGE_TYPE = "bb";                  // LanguageType
    public const string ATTR_LINE_COUNT = "bc";                    // LineCount
    public const string ATTR_LINE_NUMBER = "bd";                     // LineNumber
    public const string ATTR_METHOD_COUNT = "be";                  // MethodCount
    /// <summary>
    /// Only the attribute name is fixed here; nothing in these constants sets how the numeric value
    /// is formatted.
    /// </summary>
    public const string ATTR_MIN_VALUE = "bf";                     // MinValue   (numeric)
    public const string ATTR_MAX_VALUE = "bg";                    // MaxValue   (numeric)
    public const string ATTR_NAME = "bh";                          // Name
    public const string ATTR_OPERATION_KIND = "bi";                  // OperationKind / OpKind
    public const string ATTR_ORDINAL = "bj";                       // Ordinal
    public const string ATTR_OUNCE_GENERATED = "bk";              // OunceGenerated
    public const string ATTR_PACKAGE = "bl";                       // PackageName / Package
    public const string ATTR_POINTER_NON_CONST = "bm";            // PointerNonConst
    public const string ATTR_PROPERTIES_RANGE_KIND = "bn";         // PropertiesRangeKind
    public const string ATTR_RACE_CONDITION = "bo";                // RaceCondition
    public const string ATTR_RANGE_KIND = "bp";                    // RangeKind
    public const string ATTR_REFERENCE_ID = "bq";                  // ReferenceId
    public const string ATTR_RETURN_TYPE = "br";                  // ReturnType
    public const string ATTR_ROUTINE_CLASSNAME = "bs";              // RoutineClassName
    public const string ATTR_ROUTINE_METHODNAME = "bt";            //RoutineMethodName
    public const string ATTR_ROUTINE_NAME = "bu";                  // RoutineName
    public const string ATTR_ROUTINE_NAMESPACE = "bv";             // RoutineNamespace
    public const string ATTR_SIGNATURE = "bw";                   // Signature
    public const string ATTR_SPECIAL_FORMAL = "bx";                // SpecialFormal
    public const string ATTR_STRING_VALUE = "by";                  // StringValue
    public const string ATTR_TAINT_CONFIDENCE_TYPE = "bz";         // TaintConfidenceType
    public const string ATTR_TARGET_PATH = "ca";                  // TargetPath
    public const string ATTR_THIS_CLASS_NAME = "cb";              // ThisClassName
    public const string ATTR_TOTAL_SITES_COUNT = "cc";             // TotalSitesCount
    public const string ATTR_USED_RESULT_TYPE = "cd";             // UsedResultType
    public const string ATTR_VALIDATION_SIGNATURE = "ce";         // ValidationSignature
    public const string ATTR_VALUE_ID = "cf";                     // ValueId
    public const string ATTR_VALUE_PROPERTIES_KIND = "cg";        // ValuePropertiesKind
    public const string ATTR_VALUE_PROPERTIES_MEMORY_KIND = "ch";   // ValuePropertiesMemoryKind
    public const string ATTR_VALUE_PROPERTIES_NULL_TERMINATED_KIND = "ci";// ValuePropertiesNullTerminatedKind
    public const string ATTR_VALUE_PROPERTIES_ORIGIN_KIND = "cj";   // ValuePropertiesOriginKind
    public const string ATTR_VALUE_PROPERTIES_STRING_KIND = "ck";   // ValuePropertiesStringKind
    public const string ATTR_VARIABLE_DURATION_TYPE = "cl";        // DurationType (Static/Auto)
    public const string ATTR_VARIABLE_NAME = "cm";                 // VariableName
    public const string ATTR_VDB_SIGNATURE_TEXT = "cn";            // VdbSignatureText
    public const string ATTR_VERSION = "co";                      // Version
    /// <summary>
    /// This entry and the next break the alphabetical name order but continue the code sequence
    /// after co, so every attribute code stays distinct. Two attributes with the same code on one
    /// element would not be well-formed XML.
    /// </summary>
    public const string ATTR_IS_VALIDATION_FUNC = "cp";           // IsValidationFunc
    public const string ATTR_IS_SUPPRESSED_FUNC = "cq";           // IsSuppressedFunc

    // ── Older attribute / element-name constants (no "ATTR_" prefix) ────────
    //   These literal values are written to the XML output verbatim and must
    //   be preserved for backward compatibility with the schema.

    public const string ARGUMENTS = "Arguments";                  // element <Arguments>
    /// <summary>
    /// What gets written is the value, ValueEntryId, which drops the Associated prefix of the
    /// constant's name. EntryKind below does the same, so searching output for the constant's name
    /// will not find either one.
    /// </summary>
    public const string ASSOCIATED_VALUE_ENTRY_ID = "ValueEntryId";
    public const string ASSOCIATED_VALUE_ENTRY_KIND = "EntryKind";
    public const string CALL_OPERATION_DATA = "CallOperationData";  // element <CallOperationData>
    public const string CALL_PROPERTIES = "CallProperties";        // element <CallProperties>
    public const string CALLED_ROUTINE_ID = "CalledRoutineId";   
    public const string CALLED_ROUTINE_NAME = "CalledRoutineName";

    /// <summary>
    /// Its value matches the spelled-out label beside ATTR_CLASS_COUNT above, which pairs the short
    /// code S with ClassCount.
    /// </summary>
    public const string CLASS_COUNT = "ClassCount";
    public const string CLASS_NAME = "ClassName";
    public const string COLUMN_NUMBER = "ColumnNumber";
    public const string CONDITIONAL_FOLLOWS_QUERY = "ConditionalFollowsQuery";
    public const string CONDITIONAL_IS_DOMINATED = "ConditionalIsDominated";
    public const string CONDITIONAL_TESTS_QUERY = "ConditionalTestsQuery";

    /// <summary>
    /// The mixed case is part of the name: XML names are case-sensitive, so CSCs and CSCS would be
    /// different elements.
    /// </summary>
    public const string CSCS = "CSCs";                            // element <CSCs>
    public const string DATA = "Data";                            // element <Data>
    /// <summary>
    /// The value is the abbreviated DeclKind rather than the constant's name. ERROR_STATUS,
    /// OPERATION_KIND and LANGTYPE below are abbreviated in the same way.
    /// </summary>
    public const string DECLARATION_KIND = "DeclKind";
    public const string DESCRIPTION = "Description";
    /// <summary>
    /// No short-code constant in this interface carries a DisplayName label.
    /// </summary>
    public const string DISPLAY_NAME = "DisplayName";
    public const string ERROR_STATUS = "ErrStatus";
    public const string FIELDS = "Fields";                        // element <Fields>
    /// <summary>
    /// The plural FieldReferences has no short-code counterpart; the short codes have only the
    /// singular ELEMENT_FIELD_REFERENCE, n.
    /// </summary>
    public const string FIELD_REFERENCES = "FieldReferences";      // element <FieldReferences>
    public const string FILE_NAME = "FileName";
    public const string FILE_NAME_IS_IDENTICAL = "FileNameIsIdentical";
    public const string FILES = "Files";                          // element <Files>
    public const string FORMALS = "Formals";                     // element <Formals>
    public const string HAS_SPECIAL_ARG = "HasSpecialArg";
    public const string HAS_VAR_ARGS = "HasVarArgs";
    /// <summary>
    /// Id is the only two-character value in this list. It cannot clash with the two-letter short
    /// codes, because those are all lowercase and XML compares names by case.
    /// </summary>
    public const string ID = "Id";
    /// <summary>
    /// The written value reads IsFinallyBlock, with Is rather than In. Anything matching this name
    /// must use the literal value, not a form derived from the constant's name.
    /// </summary>
    public const string IN_FINALLY_BLOCK = "IsFinallyBlock";
    public const string INDEX = "Index";
    public const string INITIAL_VALUE_PROPERTIES = "InitialValueProperties";  // element <InitialValueProperties>
    public const string IS_ADDRESS_EXPOSED = "IsAddressExposed";
    public const string IS_ASSUMED_TAINT_PROP = "IsAssumedTaintProp";
    /// <summary>
    /// Note the capital B in IsCallBack: because XML names are case-sensitive, IsCallback would not
    /// match it.
    /// </summary>
    public const string IS_CALLBACK = "IsCallBack";
    public const string IS_CLASS_MEMBER = "IsClassMember";
    public const string IS_CONSTRUCTOR = "IsConstructor";
    public const string IS_DEFINED = "IsDefined";
    public const string IS_DOMINATED = "IsDominated";
    public const string IS_FINAL_VIRTUAL = "IsFinalVirtual";
    /// <summary>
    /// Its short-code counterpart is ATTR_FINISHED (af), whose label Finished lacks the Is prefix
    /// used here.
    /// </summary>
    public const string IS_FINISHED = "IsFinished";
    public const string IS_FUNC_ADDR_COMPARE = "IsFunctionAddressCompare";
    public const string IS_MAIN = "IsMain";
    public const string IS_SUPPRESSED_FUNC = "IsSuppressedFunc";
    public const string IS_TEMP = "IsTemp";
    public const string IS_TRACED = "IsTraced";
    public const string IS_VALIDATION_FUNC = "IsValidationFunc";

    /// <summary>
    /// The short codes split language into ATTR_LANGUAGE_TYPE and ATTR_LANGUAGE_FAMILY_TYPE, while
    /// this list has only LangType.
    /// </summary>
    public const string LANGTYPE = "LangType";
    public const string LENGTH = "Length";                        // element <Length>
    public const string LINE_COUNT = "LineCount";
    public const string LINE_NUMBER = "LineNumber";
    public const string MAX_VALUE = "MaxValue";
    public const string MIN_VALUE = "MinValue";
    /// <summary>
    /// MemoryKind, NullTerminatedKind, OriginKind, StringKind and PropertiesKind are written
    /// without the ValueProperties prefix that the labels of the matching ATTR_VALUE_PROPERTIES_
    /// codes carry.
    /// </summary>
    public const string MEMORY_KIND = "MemoryKind";
    public const string METHOD_COUNT = "MethodCount";
    /// <summary>
    /// Its trailing note marks it as an element, while its short-code counterpart ATTR_NAME (bh)
    /// sits among the attribute keys.
    /// </summary>
    public const string NAME = "Name";                            // element <Name>
    public const string NULL_TERMINATED_KIND = "NullTerminatedKind";
    public const string OPERATION_KIND = "OpKind";
    public const string OPERATIONS = "Operations";                // element <Operations>
    public const string ORDINAL = "Ordinal";
    public const string ORIGIN_KIND = "OriginKind";
    public const string OUNCE_GENERATED = "OunceGenerated";

    public const string POINTER_NON_CONST = "PointerNonConst";
    public const string PROPERTIES_KIND = "PropertiesKind";
    public const string PROPERTIES_RANGE_KIND = "PropertiesRangeKind";
    public const string RACE_CONDITION = "RaceCondition";
    public const string RANGE_KIND = "RangeKind";
    public const string REPRESENTATION = "Representation";        // element <Representation>
    public const string REFERENCE_ID = "ReferenceId";
    public const string RETURN_TYPE = "ReturnType";
    public const string ROUTINE_NAME = "RoutineName";
    public const string ROUTINES = "Routines";                    // element <Routines>

    public const string SIGNATURE = "Signature";
    public const string SPECIAL_FORMAL = "SpecialFormal";
    public const string STRING_KIND = "StringKind";
    public const string STRING_VALUE = "StringValue";
    public const string VDB_SIGNATURE_TEXT = "VdbSignatureText";

    /// <summary>
    /// The written value drops the Type suffix of the constant's name; USED_RESULT_TYPE does the
    /// same with UsedResult.
    /// </summary>
    public const string TAINT_CONFIDENCE_TYPE = "TaintConfidence";
    public const string TARGET_PATH = "TargetPath";
    public const string THIS_CLASS_NAME = "ThisClassName";
    /// <summary>
    /// This value spells out Call, while the label beside ATTR_TOTAL_SITES_COUNT (cc) reads
    /// TotalSitesCount.
    /// </summary>
    public const string TOTAL_CALL_SITES_COUNT = "TotalCallSitesCount";
    public const string USED_RESULT_TYPE = "UsedResult";
    public const string VALUE_PROPERTIES = "ValueProperties";     // element <ValueProperties>
    public const string VALUE_REFERENCE = "ValueReference";     // element <ValueReference>
    public const string VARIABLES = "Variables";                 // element <Variables>
    public const string VERSION = "Version";
    /// <summary>
    /// Like FIELD_REFERENCES, this name is plural; the short codes have only the singular
    /// ELEMENT_VIRTUAL_ROUTINE_REFERENCE, M.
    /// </summary>
    public const string VIRTUAL_ROUTINE_REFERENCES = "VirtualRoutineReferences"; // element <VirtualRoutineReferences>
}
