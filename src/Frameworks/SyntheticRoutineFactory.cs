/*
 * Builds a synthetic routine that models an outside request invoking one controller action. The
 * routine first calls a shared external source routine, whose result lands in a "<User Input>"
 * temp variable. It then calls the action's own routine, passing that variable for every string or
 * named-type parameter and a per-parameter variable for the others. The action's routine is looked
 * up by signature in CaldetecBuilder and added there first if it is absent.
 */
using PeltaRo.Converters;
using PeltaRo.Factories;
using PeltaRo.Factories.Symbols;
using PeltaRo.Model;
using PeltaRo.Utils;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace PeltaRo.Frameworks
{
	/// <summary>
	/// Factory for creating synthetic routines
	/// </summary>
	public class SyntheticRoutineFactory : RoutineFactory
	{
		private const string UserInput = "<User Input>";
		private const string WebForm = "<Web Form>";
		private const string ExternalTaint = "<external_taint>";
		private const string ReturnValue = "return value";

		/// <summary>
		/// External source routine
		/// </summary>
		private static readonly Routine ExternalSource;

		/// <summary>
		/// Static constructor
		/// </summary>
		static SyntheticRoutineFactory()
		{
			// Built once per process. It is variadic, has no body (IsDefined false) and returns
			// string.
			ExternalSource = new Routine
			{
				HasVarArgs = true,
				IsAddressExposed = false,
				IsCallBack = true,
				IsClassMember = false,
				IsConstructor = false,
				IsAssumedTaintProp = false,
				IsDefined = false,
				IsFinalVirtual = false,
				IsMain = false,
				IsSuppressedFunc = false,
				IsValidationFunc = false,
				OunceGenerated = false,
				ReturnType = TypeUtil.String,
				RoutineName = ExternalTaint,
				Signature = "...",
				VdbSignatureText = ExternalTaint + "(...):" + TypeUtil.String,
				DeclKind = DeclarationKind.GlobalScope,
				LangType = LanguageType.DotNet
			};
			// Formal index 0 is the return slot. CreateOperations places the "<User Input>"
			// argument at index 0 to match it.
			ExternalSource.AddFormal(new Formal
			{
				PointerNonConst = false,
				Name = "Return Value",
				Index = 0
			});
		}


		/// <summary>
		/// Create routine
		/// </summary>
		/// <param name="classname">class name</param>
		/// <param name="method">method</param>
		/// <param name="syntax">syntax</param>
		/// <returns>routine instance</returns>
		public static Routine CreateRoutine(string classname, IMethodSymbol method,
			SyntaxNode syntax)
		{
			// For example, with classname "AspDotNetMvcFramework", the name becomes
			// "AspDotNetMvcFramework." plus the action's routine name, and the signature text gets
			// "():" and the void type appended.
			string routineName = classname + "." + VdbSignatureUtil.GetRoutineName(method, false);
			var syntheticRoutine = new Routine
			{
				HasVarArgs = false,
				IsAddressExposed = false,
				IsCallBack = true,
				IsClassMember = false,
				IsConstructor = false,
				IsAssumedTaintProp = false,
				IsDefined = true,
				IsFinalVirtual = false,
				IsMain = false,
				IsSuppressedFunc = false,
				IsValidationFunc = false,
				OunceGenerated = true,
				ClassName = classname,
				ReturnType = TypeUtil.Void,
				RoutineName = routineName,
				Signature = string.Empty,
				VdbSignatureText = routineName + "():" + TypeUtil.Void,
				DeclKind = DeclarationKind.ClassStatic,
				LangType = LanguageType.DotNet
			};

			// Operations are added before normalization, so the normalization sees every argument
			// they reference.
			CreateOperations(syntax, method, syntheticRoutine);
			CaldetecBuilder.NormalizeDefinedRoutineFormalArgumentReferences(syntheticRoutine);
			return syntheticRoutine;
		}

		/// <summary>
		/// Creates operations
		/// </summary>
		/// <param name="node">node instance</param>
		/// <param name="method">method</param>
		/// <param name="syntheticRoutine">routine instance</param>
		private static void CreateOperations(SyntaxNode node, IMethodSymbol method,
			Routine syntheticRoutine)
		{
			// The one global source routine is registered on every use, so it is back in the model
			// after ClearStaticInformation; AddRoutine keeps the first copy.
			CaldetecBuilder.AddRoutine(ExternalSource, false);
			var callOp = OperationFactory.CreateCallOperation(node, ExternalSource);
			// Temp variable shared by the source call and every tainted parameter of the action
			// call, because CreateOrGetVariable returns the existing one by name.
			var inputVar = CreateOrGetVariable(syntheticRoutine, method, UserInput);
			var inputArg = ArgumentFactory.CreateArgument(inputVar);

			// Index 0 binds the argument to the source routine's return-value formal, so the
			// call's result flows into inputVar.
			inputArg.Index = 0;
			callOp.AddArgument(inputArg);
			syntheticRoutine.AddOperation(callOp);

			var actualMeth = CaldetecBuilder.GetDefinedRoutine(VdbSignatureUtil.GetSignature(method, false));
			if (actualMeth == null)
			{
				// If the action has no defined routine yet, one is built from its symbol and
				// registered, then fetched again so the call targets the stored instance.
				CaldetecBuilder.AddRoutine(RoutineFactory.CreateRoutine(method, false), false);
				actualMeth = CaldetecBuilder.GetDefinedRoutine(VdbSignatureUtil.GetSignature(method, false));
			}

			var actualMethCallOp = OperationFactory.CreateCallOperation(node, actualMeth);
			// Only non-void actions get a "return value" temp at index 0. Void actions start
			// directly with the web form argument.
			if (!method.ReturnsVoid)
			{
				var retVar = CreateOrGetVariable(syntheticRoutine, method, ReturnValue);
				var retArg = ArgumentFactory.CreateArgument(retVar);

				retArg.Index = 0;
				actualMethCallOp.AddArgument(retArg);
			}

			// Non-temp lookup, so this variable is kept apart from temps with the same name. Its
			// argument gets no explicit index.
			Variable webFormVar = CreateOrGetVariable(syntheticRoutine, method, WebForm, false);
			actualMethCallOp.AddArgument(ArgumentFactory.CreateArgument(webFormVar));
			foreach (IParameterSymbol parameter in method.Parameters)
			{
				// This is the same test as HasTaintedArgs. Since int and other primitives are
				// named types too, only parameters such as arrays or type parameters take the else
				// branch. For example, Edit(int[] ids, string name) passes a variable "ids" for
				// the first parameter and "<User Input>" for the second.
				if (TypeUtil.IsStringType(parameter.Type) || parameter.Type.Kind == SymbolKind.NamedType)
				{
					actualMethCallOp.AddArgument(ArgumentFactory.CreateArgument(inputVar));
				}
				else
				{
					var paramVar = CreateOrGetVariable(syntheticRoutine, parameter, parameter.Name);
					actualMethCallOp.AddArgument(ArgumentFactory.CreateArgument(paramVar));
				}
			}

			syntheticRoutine.AddOperation(actualMethCallOp);
		}


		/// <summary>
		/// Create or gets a variable
		/// </summary>
		/// <param name="routine">routine instance</param>
		/// <param name="symbol">symbol instance</param>
		/// <param name="name">name of the variable</param>
		/// <param name="isTemp">whether the variable is temporary</param>
		/// <returns>variable instance</returns>
		private static Variable CreateOrGetVariable(Routine routine, ISymbol symbol, string name, bool isTemp = true)
		{
			// Falls back to the symbol's own name. Every call in this class passes an explicit
			// name.
			name ??= symbol.Name;
			// An existing variable of the same name and temp-ness is reused, so repeated
			// parameters or calls never duplicate it.
			Variable existingVariable = isTemp ? routine.GetTempVariable(name) : routine.GetNonTempVariable(name);

			if (existingVariable != null)
			{
				return existingVariable;
			}

			var variable = new Variable
			{
				Name = name,
				DisplayName = symbol.Name,
				Symbol = symbol,
				IsTemp = isTemp
			};
			// Current and initial value properties are created as two separate objects from the
			// same symbol.
			variable.ValueProperties = ValuePropertiesFactory.CreateValueProperties(symbol, variable.Id, false);
			variable.InitialValueProperties = ValuePropertiesFactory.CreateValueProperties(symbol, variable.Id, false);
			routine.AddVariable(variable, false);
			return variable;
		}
	}
}
