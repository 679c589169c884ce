using System.CodeDom;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Data.Types;

namespace Lanrilin.Framework.ISC.Language.Generators
{
	public partial class TypeCodeGenerator
	{
		/// <summary>
		/// Adds the statements that append a field to the stream list, in the layout
		/// GetDeserializeFieldSetter reads: an enum array as a flag byte (2 when null, else 1), the
		/// count and each item as the enum's base type; a single enum as its base type; any other
		/// field through the serializer overload for its type (SerializeArray for arrays).
		/// </summary>
		private static void GetSerializeFieldSetter(SimpleField f, CodeExpression stream, CodeStatementCollection code)
		{
			CodeFieldReferenceExpression fromField = new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), f.Name);
			CodePropertyReferenceExpression serializer = new CodePropertyReferenceExpression(new CodeTypeReferenceExpression(typeof(ISCContext)), "Serializer");
			string enumBaseType = f is EnumField ? (f.FieldType.IsNullable ? "System.Nullable<" + ((EnumField)f).EnumType.Type.FullName + ">" : ((EnumField)f).EnumType.Type.FullName) : null;

			if (f.IsArray && f is EnumField)
			{
				CodeVariableReferenceExpression variable = new CodeVariableReferenceExpression("i");
				CodeIterationStatement itStatement = CreateLoopStatement(variable, new CodePrimitiveExpression(0), new CodePropertyReferenceExpression(fromField, "Length"));
				itStatement.Statements.Add(Append(stream, serializer, "Serialize", new CodeCastExpression(enumBaseType, new CodeArrayIndexerExpression(fromField, variable))));

				code.Add(new CodeConditionStatement(
					new CodeBinaryOperatorExpression(fromField, CodeBinaryOperatorType.IdentityEquality, new CodePrimitiveExpression(null)),
					new CodeStatement[] { Append(stream, serializer, "Serialize", new CodeCastExpression(typeof(byte), new CodePrimitiveExpression(2))) },
					new CodeStatement[] {
						Append(stream, serializer, "Serialize", new CodeCastExpression(typeof(byte), new CodePrimitiveExpression(1))),
						Append(stream, serializer, "Serialize", new CodePropertyReferenceExpression(fromField, "Length")),
						itStatement }));
			}
			else if (f.IsArray)
				code.Add(Append(stream, serializer, "SerializeArray", fromField));
			else if (f is EnumField)
				code.Add(Append(stream, serializer, "Serialize", new CodeCastExpression(enumBaseType, fromField)));
			else
				code.Add(Append(stream, serializer, "Serialize", fromField));
		}

		private static CodeStatement Append(CodeExpression stream, CodeExpression serializer, string method, CodeExpression value)
		{
			return new CodeExpressionStatement(new CodeMethodInvokeExpression(stream, "AddRange", new CodeMethodInvokeExpression(serializer, method, value)));
		}
	}
}
