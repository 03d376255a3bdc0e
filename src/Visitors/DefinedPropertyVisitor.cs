/*
 * Gives auto-implemented property accessors a synthesized body in the model. After the base visit,
 * if an AutoImplemented accessor is expected to have a body, a field for the property is created
 * or fetched. Each such accessor whose defined routine exists but has no operations then receives
 * a body. The getter loads the field into a temporary named after the backing field and returns
 * it; the setter stores the value formal into the field. Each body built is marked defined and has
 * its argument references normalized through CaldetecBuilder.
 */
using PeltaRo.Converters;
using PeltaRo.Factories;
using PeltaRo.Logging;
using PeltaRo.Model;
using PeltaRo.Utils;
using Microsoft.CodeAnalysis;
using System.Linq;
using OperationKind = PeltaRo.Model.OperationKind;

namespace PeltaRo.Visitors
{
    public class DefinedPropertyVisitor : PropertyVisitor
    {
        /// <summary>
        /// How each accessor is implemented; only AutoImplemented accessors get synthesized bodies.
        /// </summary>
        private PropertiesUtil.AccessorType getterType;
        private PropertiesUtil.AccessorType setterType;

        /// <summary>
        /// Null until Visit finds an auto-implemented accessor expected to have a body; generated
        /// operations reference its Id.
        /// </summary>
        public Field? Field { get; private set; }

        public DefinedPropertyVisitor(IPropertySymbol property, SyntaxNode node, PropertiesUtil.AccessorType getterType, PropertiesUtil.AccessorType setterType) : base(property, node)
        {
            this.getterType = getterType;
            this.setterType = setterType;
        }

        public override void Visit()
        {
            base.Visit();

            var hasGetterWithBody = Symbol.GetMethod != null && TypeUtil.Routine.IsSupposedToHaveABody(Symbol.GetMethod);
            var hasSetterWithBody = Symbol.SetMethod != null && TypeUtil.Routine.IsSupposedToHaveABody(Symbol.SetMethod);

            // The field is created once when either accessor qualifies, before either body is
            // built, because both bodies dereference Field.
            if ((getterType == PropertiesUtil.AccessorType.AutoImplemented && hasGetterWithBody) ||
                (setterType == PropertiesUtil.AccessorType.AutoImplemented && hasSetterWithBody))
            {
                CreateField();
                if (getterType == PropertiesUtil.AccessorType.AutoImplemented && hasGetterWithBody)
                {
                    var routine = CaldetecBuilder.GetDefinedRoutine(Getter.VdbSignatureText);
                    if (routine != null)
                    {
                        // A routine that already has operations is left untouched, so an existing
                        // body is never overwritten.
                        if (routine.Operations == null || routine.Operations.Count == 0)
                        {
                            CreateGetterDefinition(routine);
                        }
                    }
                }
                if (setterType == PropertiesUtil.AccessorType.AutoImplemented && hasSetterWithBody)
                {
                    var routine = CaldetecBuilder.GetDefinedRoutine(Setter.VdbSignatureText);
                    if (routine != null)
                    {
                        if (routine.Operations == null || routine.Operations.Count == 0)
                        {
                            CreateSetterDefinition(routine);
                        }
                    }
                }
            }
        }

        private void CreateField()
        {
            Field = CaldetecBuilder.GetOrCreateField(Symbol, Symbol.ToDisplayString());
        }

        /// <summary>
        /// Builds the getter body. It adds a temporary local carrying the property's value
        /// properties, a FieldLoad into it for instance properties only, and a Return pairing the
        /// return-value formal with that local. A static getter gets only the Return. The parameter
        /// Getter shadows the member of the same name used in Visit.
        /// </summary>
        private void CreateGetterDefinition(Routine Getter)
        {
            // Create local variable to return
            var localVariable = new Variable()
            {
                Name = GettingBackingVariableName(),
                IsTemp = true,
                Symbol = Symbol,
            };
            localVariable.InitialValueProperties = ValuePropertiesFactory.CreateValueProperties(Symbol, localVariable.Id, false);
            localVariable.ValueProperties = ValuePropertiesFactory.CreateValueProperties(Symbol, localVariable.Id, false);
            Getter.AddVariable(localVariable, false);
            var fieldLoadOperation = OperationFactory.Create(Syntax, OperationKind.FieldLoad);
            // The operation refers to the field by its Id string.
            fieldLoadOperation.AddFieldReference(new FieldReference() { ReferenceId = Field!.Id.ToString() });
            // Get formals from getter
            var thisFormal = Getter.GetFormal(ThisFormal);
            var retFormal = Getter.GetFormal(ReturnValueFormal);

            // Create load call, if required
            if (!Symbol.IsStatic)
            {
                // FieldLoad arguments come in order: result first, pointing at the local's value
                // properties, then this; the this formal records the new argument's Id.
                fieldLoadOperation.AddArgument(CreateArgument($"FieldLoad Result", localVariable.ValueProperties.Id.ToString()!));
                var thisArg = CreateArgument("this", thisFormal!.ValueReference.Id.ToString()!);
                fieldLoadOperation.AddArgument(thisArg);
                thisFormal.AddArgumentReference(thisArg.Id);
                Getter.AddOperation(fieldLoadOperation);
            }
            // Create return clause
            var returnOperation = OperationFactory.Create(Syntax, OperationKind.Return);
            returnOperation.AddArgument(CreateArgument(ReturnValueFormal, retFormal!.ValueReference.Id.ToString()!));
            // The following argument correspond to the local variable that is getting returned and Argument.symbol should be set in this case
            var localVarArgument = CreateArgument(GettingBackingVariableName(), localVariable.ValueProperties.Id.ToString()!);
            returnOperation.AddArgument(localVarArgument);
            Getter.AddOperation(returnOperation);
            // Following line is important as we've added an operation referencing the local variable
            localVariable.AddArgumentReference(localVarArgument.Id);
            Getter.IsDefined = true;
            // Normalize Argument.symbols and make sure references to symbols are correct
            CaldetecBuilder.NormalizeDefinedRoutineFormalArgumentReferences(Getter);
        }

        /// <summary>
        /// Builds the setter body. For instance properties this is one FieldStore with arguments
        /// this, then value, each registered on its formal. A static setter gets no operation but
        /// is still marked defined.
        /// </summary>
        private void CreateSetterDefinition(Routine Setter)
        {
            var fieldStoreOperation = OperationFactory.Create(Syntax, OperationKind.FieldStore);
            fieldStoreOperation.AddFieldReference(new FieldReference() { ReferenceId = Field!.Id.ToString() });
            // Get formals from setter
            var thisFormal = Setter.GetFormal(ThisFormal);
            var valueFormal = Setter.GetFormal(ValueFormal);
            // Create store call, if required
            if (!Symbol.IsStatic)
            {
                // Here the this argument is described with the backing-field name, whereas the
                // getter's this argument is described as "this".
                var thisArg = CreateArgument(GettingBackingVariableName(), thisFormal!.ValueReference.Id.ToString()!);
                fieldStoreOperation.AddArgument(thisArg);
                thisFormal.AddArgumentReference(thisArg.Id);
                var valueArg = CreateArgument(ValueFormal, valueFormal!.ValueReference.Id.ToString()!);
                fieldStoreOperation.AddArgument(valueArg);
                valueFormal.AddArgumentReference(valueArg.Id);
                Setter.AddOperation(fieldStoreOperation);
            }
            Setter.IsDefined = true;
            // Normalize Argument.symbol and make sure that references to symbols are correct
            CaldetecBuilder.NormalizeDefinedRoutineFormalArgumentReferences(Setter);
        }

        /// <summary>
        /// For a property named Count this returns this-&gt;&lt;Count&gt;k__BackingField, following
        /// the C# compiler's backing-field naming.
        /// </summary>
        private string GettingBackingVariableName()
        {
            return "this-><" + Symbol.Name + ">k__BackingField";
        }

        /// <summary>
        /// Creates an argument whose value reference names the argument's own Id as an Argument
        /// entry and points at the given value id, linking the argument to the variable or formal
        /// it reads.
        /// </summary>
        private Argument CreateArgument(string name, string valueReferenceId)
        {
            var localVarArg = new Argument()
            {
                Description = name,
            };
            var localVarArgValueReference = new ValueReference()
            {
                ValueEntryId = localVarArg.Id,
                EntryKind = ValueEntryKind.Argument,
                ReferenceId = valueReferenceId
            };

            localVarArg.ValueReference = localVarArgValueReference;
            return localVarArg;
        }
    }
}
