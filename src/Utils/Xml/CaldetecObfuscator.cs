/*
 * Builds one XmlAttributeOverrides that gives the model short XML names. Types get renamed XML
 * type names, list properties get a renamed wrapper and item element, and scalar properties become
 * short-named attributes or elements. CreateOverridesForCaldetec fills the static Overrides field
 * on its first call and returns that same instance afterwards. The private Add helpers write into
 * that field, so they work only after it has been assigned there. Some property names reuse one
 * short name across types, such as ReferenceId as "bq" on three reference types and LangType as
 * "bb" on CSC and Routine.
 */
using System;
using System.Xml.Serialization;
using PeltaRo.Model;
using File = PeltaRo.Model.File;

namespace PeltaRo.Utils.Xml
{
    public class CaldetecObfuscator
    {
        /// <summary>
        /// Cached overrides shared by every caller, null until the first build.
        /// </summary>
        private static XmlAttributeOverrides Overrides;

        public static XmlAttributeOverrides CreateOverridesForCaldetec()
        {
            // Every call after the first returns the same instance without rebuilding it.
            if (Overrides != null)
            {
                return Overrides;
            }

            Overrides = new XmlAttributeOverrides();
            var caldetec = typeof(Caldetec);

            // Renames the XML type of the root model class itself rather than one of its members.
            AddElementOverride(caldetec, "w");
            // The CSCs list is written as a "j" wrapper holding one "i" element per CSC item.
            AddListOverride(caldetec, typeof(CSC), "CSCs", "i", "j");
            AddElementOverride(caldetec, "Representation", "B");
            AddAttributeOverride(caldetec, "Version", "co");

            // Scalar CSC properties become attributes on one element, so two of them given the
            // same short name would collide.
            var csc = typeof(CSC);
            AddAttributeOverride(csc, "ClassCount", "S");
            AddAttributeOverride(csc, "ErrorStatus", "aa");
            AddAttributeOverride(csc, "FileName", "ac");
            AddAttributeOverride(csc, "IsFinished", "af");
            AddAttributeOverride(csc, "LangType", "bb");
            AddAttributeOverride(csc, "LineCount", "bc");
            AddAttributeOverride(csc, "MethodCount", "be");
            AddAttributeOverride(csc, "TargetPath", "ca");
            AddAttributeOverride(csc, "TotalCallSitesCount", "cc");

            // File shares the property name FileName with CSC but maps it to "ad", not "ac".
            var file = typeof(File);
            AddAttributeOverride(file, "FileName", "ad");

            var representation = typeof(Representation);
            // Each of the three Representation lists gets its own wrapper and item names; Fields
            // becomes an "o" wrapper with "m" items.
            AddListOverride(representation, typeof(Field), "Fields", "m", "o");
            AddListOverride(representation, typeof(File), "Files", "p", "q");
            AddListOverride(representation, typeof(Routine), "Routines", "C", "E");

            // Routine maps its three lists first, then its flags and names as attributes.
            var routine = typeof(Routine);
            AddListOverride(routine, typeof(Formal), "Formals", "r", "s");
            AddListOverride(routine, typeof(Operation), "Operations", "y", "z");
            AddListOverride(routine, typeof(Variable), "Variables", "K", "L");
            AddAttributeOverride(routine, "HasVarArgs", "ai");
            AddAttributeOverride(routine, "IsAddressExposed", "an");
            AddAttributeOverride(routine, "IsAssumedTaintProp", "ao");
            AddAttributeOverride(routine, "IsCallBack", "ap");
            AddAttributeOverride(routine, "IsClassMember", "aq");
            AddAttributeOverride(routine, "ClassName", "T");
            AddAttributeOverride(routine, "IsConstructor", "ar");
            AddAttributeOverride(routine, "DeclKind", "Y");
            AddAttributeOverride(routine, "IsDefined", "as");
            AddAttributeOverride(routine, "IsFinalVirtual", "au");
            AddAttributeOverride(routine, "IsMain", "aw");
            AddAttributeOverride(routine, "IsSuppressedFunc", "cq");
            AddAttributeOverride(routine, "IsValidationFunc", "cp");
            AddAttributeOverride(routine, "LangType", "bb");
            AddAttributeOverride(routine, "OunceGenerated", "bk");
            AddAttributeOverride(routine, "ReturnType", "br");
            AddAttributeOverride(routine, "RoutineName", "bu");
            AddAttributeOverride(routine, "Signature", "bw");
            AddAttributeOverride(routine, "VdbSignatureText", "cn");

            var operation = typeof(Operation);
            // Operation's Arguments use items "a" in a "c" wrapper.
            // VariableFormalOrField.Arguments reuses the "c" wrapper but names its items "b".
            AddListOverride(operation, typeof(Argument), "Arguments", "a", "c");
            AddElementOverride(operation, "FieldReferences", "n");
            AddAttributeOverride(operation, "ColumnNumber", "U");
            AddAttributeOverride(operation, "FileName", "ac");
            AddAttributeOverride(operation, "HasSpecialArg", "ah");
            AddAttributeOverride(operation, "IsTraced", "az");
            AddAttributeOverride(operation, "LineNumber", "bd");
            AddAttributeOverride(operation, "OpKind", "bi");

            AddElementOverride(typeof(CallOperation), "CallOperationData", "e");
            var callOperationData = typeof(CallOperationData);
            AddElementOverride(callOperationData, "CallProperties", "f");
            AddElementOverride(callOperationData, "VirtualRoutineReferences", "M");
            AddAttributeOverride(callOperationData, "CalledRoutineId", "P");
            AddAttributeOverride(callOperationData, "CalledRoutineName", "Q");
            AddAttributeOverride(callOperationData, "Ordinal", "bj");
            AddAttributeOverride(callOperationData, "ThisClassName", "cb");

            var callProperties = typeof(CallProperties);
            AddAttributeOverride(callProperties, "ConditionalFollowsQuery", "V");
            AddAttributeOverride(callProperties, "ConditionalIsDominated", "W");
            AddAttributeOverride(callProperties, "ConditionalTestsQuery", "X");
            AddAttributeOverride(callProperties, "FileNameIsIdentical", "ae");
            AddAttributeOverride(callProperties, "IsFinallyBlock", "ak");
            AddAttributeOverride(callProperties, "IsDominated", "at");
            AddAttributeOverride(callProperties, "IsFunctionAddressCompare", "av");
            AddAttributeOverride(callProperties, "RaceCondition", "bo");
            AddAttributeOverride(callProperties, "TaintConfidence", "bz");
            AddAttributeOverride(callProperties, "UsedResult", "cd");

            // Data and Length receive identical range attribute names. They are told apart by the
            // element holding them: "l" and "x" under ValueProperties.
            var data = typeof(Data);
            AddAttributeOverride(data, "MaxValue", "bg");
            AddAttributeOverride(data, "MinValue", "bf");
            AddAttributeOverride(data, "PropertiesRangeKind", "bn");
            AddAttributeOverride(data, "RangeKind", "bp");

            var length = typeof(Length);
            AddAttributeOverride(length, "MaxValue", "bg");
            AddAttributeOverride(length, "MinValue", "bf");
            AddAttributeOverride(length, "PropertiesRangeKind", "bn");
            AddAttributeOverride(length, "RangeKind", "bp");

            var valueProperties = typeof(ValueProperties);
            AddElementOverride(valueProperties, "Data", "l");
            AddElementOverride(valueProperties, "Length", "x");
            AddAttributeOverride(valueProperties, "MemoryKind", "ch");
            AddAttributeOverride(valueProperties, "NullTerminatedKind", "ci");
            AddAttributeOverride(valueProperties, "OriginKind", "cj");
            AddAttributeOverride(valueProperties, "PropertiesKind", "cg");
            AddAttributeOverride(valueProperties, "StringKind", "ck");
            AddAttributeOverride(valueProperties, "StringValue", "by");

            var reference = typeof(Reference);
            AddAttributeOverride(reference, "ValueEntryId", "N");
            AddAttributeOverride(reference, "EntryKind", "O");

            // ReferenceId is mapped separately on each of the three reference types because
            // overrides are keyed by type.
            AddAttributeOverride(typeof(ValueReference), "ReferenceId", "bq");
            AddAttributeOverride(typeof(ArgumentReference), "ReferenceId", "bq");
            AddAttributeOverride(typeof(VirtualRoutineReference), "ReferenceId", "bq");

            var variableFormalOrField = typeof(VariableFormalOrField);
            AddListOverride(variableFormalOrField, typeof(ArgumentReference), "Arguments", "b", "c");
            AddElementOverride(variableFormalOrField, "InitialValueProperties", "v");
            // Id and Index are mapped once, on AbstractItem and AbstractListItem, rather than on
            // each model type.
            AddAttributeOverride(typeof(AbstractItem), "Id", "aj");
            AddAttributeOverride(typeof(AbstractListItem), "Index", "am");

            var formal = typeof(Formal);
            AddElementOverride(formal, "ValueReference", "J");
            AddAttributeOverride(formal, "Name", "ag");
            AddAttributeOverride(formal, "PointerNonConst", "bm");
            AddAttributeOverride(formal, "SpecialFormal", "bx");

            // Field, Variable and Argument all write ValueProperties as "I", and Formal and
            // Argument both write ValueReference as "J".
            var field = typeof(Field);
            AddElementOverride(field, "ValueProperties", "I");
            AddAttributeOverride(field, "Name", "ab");

            var variable = typeof(Variable);
            AddElementOverride(variable, "ValueProperties", "I");
            AddAttributeOverride(variable, "IsTemp", "ay");
            AddAttributeOverride(variable, "DisplayName", "cm");

            var argument = typeof(Argument);
            AddElementOverride(argument, "ValueProperties", "I");
            AddElementOverride(argument, "ValueReference", "J");
            AddAttributeOverride(argument, "Description", "Z");

            return Overrides;
        }

        /// <summary>
        /// Names the list's wrapper element listElementName and each item of type propertyType
        /// singleElementName. For example, CSCs on Caldetec becomes a "j" element containing "i"
        /// items.
        /// </summary>
        private static void AddListOverride(Type theType, Type propertyType, string propertyName, string singleElementName, string listElementName)
        {
            var attributes = new XmlAttributes
            {
                XmlArray = new XmlArrayAttribute(listElementName)
            };
            attributes.XmlArrayItems.Add(new XmlArrayItemAttribute(singleElementName, propertyType));
            Overrides.Add(theType, propertyName, attributes);
        }

        /// <summary>
        /// Despite the parameter name, this sets the XML type name of theType and is keyed by the
        /// type alone, not by a member.
        /// </summary>
        private static void AddElementOverride(Type theType, string attributeName)
        {
            Overrides.Add(theType, new XmlAttributes
            {
                XmlType = new XmlTypeAttribute(attributeName)
            });
        }

        /// <summary>
        /// Gives a property a new element name and leaves its declared type to decide the content.
        /// </summary>
        private static void AddElementOverride(Type theType, string propertyName, string elementName)
        {
            var attributes = new XmlAttributes();
            attributes.XmlElements.Add(new XmlElementAttribute
            {
                ElementName = elementName
            });
            Overrides.Add(theType, propertyName, attributes);
        }

        /// <summary>
        /// Writes the property as an XML attribute named attributeName on theType's element, so its
        /// value must be one XmlSerializer can write as text.
        /// </summary>
        private static void AddAttributeOverride(Type theType, string propertyName, string attributeName)
        {
            var attributes = new XmlAttributes
            {
                XmlAttribute = new XmlAttributeAttribute(attributeName)
            };
            Overrides.Add(theType, propertyName, attributes);
        }
    }
}
