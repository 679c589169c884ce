/*
 * Builds CodeDom class and enum declarations from message and enum type descriptions, so that
 * source code can be emitted for each message type. GenerateType creates a public sealed class and
 * calls the member generators in a fixed sequence: backing fields with enum converters, change
 * events, properties, a parameterless constructor, GetFieldValue, then the message, storable,
 * serialization, key, partition, clone and equality members. The only shared state is the static
 * suffix table filled by the static constructor. The generators link to each other through emitted
 * names: backing fields are "_" plus the field name, enum converters are named like IntToColor,
 * and GetPartitionValues calls the emitted GetFieldValue.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.CodeDom;
using System.ComponentModel;
using System.Reflection;

using Lanrilin.Framework.ISC.Data;
using Lanrilin.Framework.ISC.Data.Structure;
using Lanrilin.Framework.ISC.Data.Types;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Storage;
using Lanrilin.Framework.ISC.Messaging;


namespace Lanrilin.Framework.ISC.Language.Generators
{
	/// <summary>
	/// This class contains methods required to generate a source code for the specified type.
	/// </summary>
	public partial class TypeCodeGenerator
	{
		/// <summary>
		/// Maps each concrete field-type class to the suffix appended to serializer method names,
		/// so an int field produces a call to DeserializeInt. It is filled once by the static
		/// constructor and only read afterwards. Lookups use the exact runtime type of the field
		/// type, so an unmapped type makes the Dictionary indexer throw KeyNotFoundException.
		/// </summary>
		static Dictionary<Type, string> _methodsFinale = null;
		/// <summary>
		/// Lock object taken only by the static constructor while it fills the suffix table.
		/// </summary>
		static object syncObj = new object();

		/// <summary>
		/// Static class builder
		/// </summary>
		static TypeCodeGenerator()
		{
			// Fills the table once, under the lock, when the class is first used. The null check
			// means a second pass never adds duplicate keys, which would make Dictionary.Add throw
			// ArgumentException.
			lock (syncObj)
			{
				if (_methodsFinale == null)
				{
					_methodsFinale = new Dictionary<Type, string>();
					_methodsFinale.Add(typeof(MessageFieldByte), "Byte");
					_methodsFinale.Add(typeof(MessageFieldBoolean), "Boolean");
					_methodsFinale.Add(typeof(MessageFieldChar), "Char");
					_methodsFinale.Add(typeof(MessageFieldDate), "Date");
					// The suffix is "Datetime" with a lower-case t, so a date-time field produces
					// a call to DeserializeDatetime, and GetFieldMethodType returns "datetime" for
					// it.
					_methodsFinale.Add(typeof(MessageFieldDateTime), "Datetime");
					_methodsFinale.Add(typeof(MessageFieldDouble), "Double");
					_methodsFinale.Add(typeof(MessageFieldFloat), "Float");
					_methodsFinale.Add(typeof(MessageFieldShort), "Short");
					_methodsFinale.Add(typeof(MessageFieldInt), "Int");
					_methodsFinale.Add(typeof(MessageFieldLong), "Long");
					_methodsFinale.Add(typeof(MessageFieldString), "String");
					_methodsFinale.Add(typeof(MessageFieldTime), "Time");
					// Enum fields share the "Int" suffix. The callers shown here handle enums
					// before consulting the table, choosing Int or Long from the enum's underlying
					// type.
					_methodsFinale.Add(typeof(MessageFieldEnum), "Int");
					// Message fields map to "Message". GetFieldMethodType answers for message
					// fields without reading this entry.
					_methodsFinale.Add(typeof(MessageFieldMessage), "Message");
				}
			}
		}

		/// <summary>
		/// Returns the suffix that is appended to "Deserialize" for a scalar or array field.
		/// Nullable is tested before array, so a nullable array field gets the Nullable form. For
		/// example, a nullable field whose non-nullable type name is System.Int32 yields
		/// "Nullable&lt;System.Int32&gt;", and the emitted call becomes
		/// DeserializeNullable&lt;System.Int32&gt;. An array of that type that is not nullable
		/// yields "Array&lt;System.Int32&gt;".
		/// </summary>
		private static string GetFieldMethodFinale(SimpleField field)
		{
			if (field.FieldType.IsNullable)
				return "Nullable<" + GetFieldType(field, false) + ">";
			else if (field.IsArray)
				return "Array<" + GetFieldType(field, true) + ">";
			
			// Plain scalar fields fall through to the table. An int field gives "Int", and a time
			// field gives "Time".
			return _methodsFinale[field.FieldType.GetType()];
		}

		/// <summary>
		/// In C#, the pritimive types (byte, short int, long, boolean) have an uppercase extended type (Byte, Short, Int, Long, Boolean)
		/// </summary>
		protected static string GetFieldMethodType(SimpleField field)
		{
			// Returns a type name as a string. Enum and message fields get the full CLR name of
			// their declared type. Other fields get the lower-cased table suffix, so int becomes
			// "int" and a date-time field becomes "datetime". The casts assume that a field whose
			// FieldType is the enum or message kind is an EnumField or MessageField object;
			// otherwise they throw InvalidCastException.
			if (field.FieldType is MessageFieldEnum)
				return ((EnumField)field).EnumType.FullName;
			else if (field.FieldType is MessageFieldMessage)
				return ((MessageField)field).MessageType.FullName;
			else
				return _methodsFinale[field.FieldType.GetType()].ToLower();
		}

		/// <summary>
		/// Gets the native (C#) type given a simple field
		/// </summary>
		/// <param name="field"></param>
		/// <returns></returns>
		protected static string GetFieldType(SimpleField field)
		{
			// Gives the declared C# type of the backing field and property. Message fields use the
			// message type's full name, with "[]" for arrays, and are never wrapped in Nullable.
			// Enum fields are wrapped in Nullable first and get "[]" after that: a nullable enum
			// array of Ns.Color yields "System.Nullable<Ns.Color>[]". Every other field type is
			// resolved by MessageFieldType.GetRealTypeByName.
			if (field.FieldType is MessageFieldMessage)
				if (field.IsArray)
					return ((MessageField)field).MessageType.FullName + "[]";
				else
					return ((MessageField)field).MessageType.FullName;
			else if (field.FieldType is MessageFieldEnum)
			{
				// Starts from the enum's full name. The wrapping order matters: the nullable
				// wrapper goes inside the array brackets, so the result is an array of nullables
				// rather than a nullable array.
				string ret = ((EnumField)field).EnumType.FullName;
				if (field.FieldType.IsNullable) ret = "System.Nullable<" + ret + ">";
				if (field.IsArray) ret += "[]";
				return ret;
			}
			else
				return MessageFieldType.GetRealTypeByName(field).FullName;
		}

		/// <summary>
		/// Gets the native (C#) type given a simple field
		/// </summary>
		/// <param name="field"></param>
		/// <param name="considerNullable">if TRUE, will DOUBLE the type if it's nullable, if FALSE, ignore</param>
		/// <returns></returns>
		protected static string GetFieldType(SimpleField field, bool considerNullable)
		{
			// Element-type variant. It never appends "[]" for message or enum fields, so callers
			// use it to name array elements: in array creation, as ConvertAll type arguments, and
			// in element casts. When considerNullable is false, a nullable enum yields the bare
			// enum name. The flag is passed through unchanged to GetRealTypeByName for the other
			// kinds.
			if (field.FieldType is MessageFieldMessage)
				return ((MessageField)field).MessageType.FullName;
			else if (field.FieldType is MessageFieldEnum)
			{
				// Uses the non-short-circuit & on two bools. Both operands are plain property
				// reads, so the result is the same as with &&.
				if (field.FieldType.IsNullable & considerNullable)
					return "System.Nullable<" + ((EnumField)field).EnumType.FullName + ">";
				else
					return ((EnumField)field).EnumType.FullName;
			}
			else
				return MessageFieldType.GetRealTypeByName(field, considerNullable).FullName;
		}

		/// <summary>
		/// Creates a loop and saves the loop statement ("for" statements for example)
		/// </summary>
		/// <param name="i"></param>
		/// <param name="start"></param>
		/// <param name="end"></param>
		/// <returns></returns>
		protected static CodeIterationStatement CreateLoopStatement(CodeExpression i, CodeExpression start, CodeExpression end)
		{
			// Emits "for (int i = 0; i < end; i = i + 1)". The declared variable is always named i
			// and always starts at 0. Callers pass a reference to i as the first argument so that
			// the test and the increment refer to the declared variable. The loop body is left
			// empty for the caller to fill through Statements.
			CodeIterationStatement forLoop = new CodeIterationStatement();
			// index variable declaration
			forLoop.InitStatement = new CodeVariableDeclarationStatement(typeof(int), "i", new CodePrimitiveExpression(0));
			// termination condition
			forLoop.TestExpression = new CodeBinaryOperatorExpression(i, CodeBinaryOperatorType.LessThan, end);
			// index increment
			forLoop.IncrementStatement = new CodeAssignStatement(i, new CodeBinaryOperatorExpression(i, CodeBinaryOperatorType.Add, new CodePrimitiveExpression(1)));

			return forLoop;
		}
		#region IEquatable<T>
		/// <summary>
		/// Generates the "Equals" method given the type and its fields
		/// </summary>
		/// <param name="type"></param>
		/// <param name="code"></param>
		private static void GenerateIEquatableImplementation(MessageType type, CodeTypeDeclaration code)
		{
			#region Method declaration
			// Builds "public bool Equals(T other)", where T is the generated class name, for
			// IEquatable<T>. Final makes the method non-virtual. The body compares every scalar
			// field first and every array field after that, returns false at the first difference,
			// and returns true at the end.
			CodeVariableReferenceExpression other = new CodeVariableReferenceExpression("other");

			CodeMemberMethod method = new CodeMemberMethod();
			method.Name = "Equals";
			method.Attributes = MemberAttributes.Public | MemberAttributes.Final;
			method.Parameters.Add(new CodeParameterDeclarationExpression(type.Name, "other"));
			method.ReturnType = new CodeTypeReference(typeof(bool));
			#endregion

			#region Code generation
			// The emitted method returns false at once for a null argument, so the field
			// comparisons below can dereference other without a null check.
			method.Statements.Add(new CodeConditionStatement(new CodeBinaryOperatorExpression(other, CodeBinaryOperatorType.IdentityEquality, new CodePrimitiveExpression(null)),
					new CodeMethodReturnStatement(new CodePrimitiveExpression(false))));
            
            // Scalar fields come first. The list copy exists only to use FindAll. A field
            // reference named after the field emits "this.Name", which binds to the generated
            // property because the backing field is called "_Name".
            foreach (SimpleField field in new List<SimpleField>(type.Fields).FindAll(f => !f.IsArray))
            {
                // Message fields need two checks. The first returns false when this side is null
                // and the other is not. The second returns false when this side is non-null and
                // its Equals rejects the other side. When both are null, neither check fires. When
                // only the other side is null, the result comes from the nested type's Equals with
                // a null argument.
                if (field is MessageField)
                {
                    CodeFieldReferenceExpression fieldA = new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), field.Name);
                    CodeFieldReferenceExpression fieldB = new CodeFieldReferenceExpression(other, field.Name);

                    // This is to prevent invalid dereference of message fields
                    method.Statements.Add(new CodeConditionStatement(new CodeBinaryOperatorExpression(
                                                                    new CodeBinaryOperatorExpression(fieldA,
                                                                                CodeBinaryOperatorType.IdentityEquality,
                                                                        new CodePrimitiveExpression(null)),
                                                                      CodeBinaryOperatorType.BooleanAnd,
                                                                     new CodeBinaryOperatorExpression(fieldB,
                                                                                CodeBinaryOperatorType.IdentityInequality,
                                                                        new CodePrimitiveExpression(null))),
                                        new CodeMethodReturnStatement(new CodePrimitiveExpression(false))));

                    // This is to prevent null inequality
                    method.Statements.Add(new CodeConditionStatement(new CodeBinaryOperatorExpression(
                                                                    new CodeBinaryOperatorExpression(fieldA,
                                                                                CodeBinaryOperatorType.IdentityInequality,
                                                                        new CodePrimitiveExpression(null)),
                                                                      CodeBinaryOperatorType.BooleanAnd,
                                                                     new CodeBinaryOperatorExpression(
                                                                            new CodeMethodInvokeExpression(fieldA, "Equals",
                                                                                  fieldB),
                                                                                CodeBinaryOperatorType.IdentityEquality,
                                                                        new CodePrimitiveExpression(false))),
                                        new CodeMethodReturnStatement(new CodePrimitiveExpression(false))));
                }
				else
					method.Statements.Add(new CodeConditionStatement(new CodeBinaryOperatorExpression(
													new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), field.Name),
														CodeBinaryOperatorType.IdentityInequality,
													new CodeFieldReferenceExpression(other, field.Name)),
						new CodeMethodReturnStatement(new CodePrimitiveExpression(false))));
			}
			
			
			
			// Array fields come after all scalars. A property reference emits the same "this.Name"
			// text as the field references above, so both reach the generated property.
			foreach (SimpleField field in new List<SimpleField>(type.Fields).FindAll(f => f.IsArray))
			{
				CodePropertyReferenceExpression fieldA = new CodePropertyReferenceExpression(new CodeThisReferenceExpression(), field.Name);
				CodePropertyReferenceExpression fieldB = new CodePropertyReferenceExpression(other, field.Name);

				// Elements are compared only when both arrays are non-null, after their lengths
				// match. When only one side is null, the result is false. When both are null, the
				// field counts as equal.
				CodeConditionStatement nullChecker = new CodeConditionStatement(
														new CodeBinaryOperatorExpression(
															new CodeBinaryOperatorExpression(
															   fieldA,
															   CodeBinaryOperatorType.IdentityInequality,
															   new CodePrimitiveExpression(null)),
															CodeBinaryOperatorType.BooleanAnd, 
															new CodeBinaryOperatorExpression(fieldB,
															   CodeBinaryOperatorType.IdentityInequality,
															   new CodePrimitiveExpression(null))));
				
				// Nested inside the both-non-null branch and added before the loop. Returning
				// false on a length mismatch guarantees that other's index i stays within bounds
				// while the loop runs up to this array's length.
				CodeConditionStatement lengthChecker = new CodeConditionStatement(
					new CodeBinaryOperatorExpression(new CodePropertyReferenceExpression(fieldA, "Length"),
						CodeBinaryOperatorType.IdentityInequality,
						new CodePropertyReferenceExpression(fieldB, "Length")),
						new CodeMethodReturnStatement(new CodePrimitiveExpression(false)));
				

				// The loop bound is this side's Length. Because of the length check, it is also
				// other's length. Two empty arrays run zero iterations and count as equal.
				CodeIterationStatement itStatement = CreateLoopStatement(new CodeVariableReferenceExpression("i"),
										new CodePrimitiveExpression(0), 
										new CodeFieldReferenceExpression(fieldA, "Length"));
				
				CodeIndexerExpression indexA = new CodeIndexerExpression(fieldA, new CodeVariableReferenceExpression("i"));
				CodeIndexerExpression indexB = new CodeIndexerExpression(fieldB, new CodeVariableReferenceExpression("i"));

				// Message elements use the same two-step null-then-Equals test as scalar message
				// fields. For example, [m1, null] compared with [m2, null] calls m1.Equals(m2) at
				// index 0, and passes index 1 because both elements are null.
				if (field is MessageField)
				{
                    CodeBinaryOperatorExpression conditionAnd = new CodeBinaryOperatorExpression(
                                                                    new CodeBinaryOperatorExpression(indexA,
                                                                                CodeBinaryOperatorType.IdentityEquality,
                                                                        new CodePrimitiveExpression(null)),
                                                                      CodeBinaryOperatorType.BooleanAnd,
                                                                     new CodeBinaryOperatorExpression(indexB,
                                                                                CodeBinaryOperatorType.IdentityInequality,
                                                                        new CodePrimitiveExpression(null)));
                    itStatement.Statements.Add(new CodeConditionStatement( conditionAnd,
                                        new CodeMethodReturnStatement(new CodePrimitiveExpression(false))));

                    CodeBinaryOperatorExpression condition2 = new CodeBinaryOperatorExpression(
                                                                    new CodeBinaryOperatorExpression(indexA,
                                                                                CodeBinaryOperatorType.IdentityInequality,
                                                                        new CodePrimitiveExpression(null)),
                                                                      CodeBinaryOperatorType.BooleanAnd,
                                                                    new CodeBinaryOperatorExpression(
                                                                                 new CodeMethodInvokeExpression(indexA, "Equals",
                                                                                    indexB),
                                                                                CodeBinaryOperatorType.IdentityEquality,
                                                                        new CodePrimitiveExpression(false)));
                    itStatement.Statements.Add(new CodeConditionStatement(condition2,
                                        new CodeMethodReturnStatement(new CodePrimitiveExpression(false))));
                }
                else
					itStatement.Statements.Add(new CodeConditionStatement(
															new CodeBinaryOperatorExpression(indexA, CodeBinaryOperatorType.IdentityInequality, indexB),
						                                     new CodeMethodReturnStatement(new CodePrimitiveExpression(false))));
				// The order matters: the length check must run before the loop, or a shorter other
				// array would be indexed past its end.
				nullChecker.TrueStatements.Add(lengthChecker);
				nullChecker.TrueStatements.Add(itStatement);

				// This branch runs when at least one side is null. So the references differ
				// exactly when one is null and the other is not. Two nulls are the same reference
				// and fall through to the next field.
				CodeConditionStatement notBothNullChecker = new CodeConditionStatement(
																new CodeBinaryOperatorExpression(
																		fieldA,
																		CodeBinaryOperatorType.IdentityInequality,
																		fieldB),
																new CodeMethodReturnStatement(new CodePrimitiveExpression(false)));
				nullChecker.FalseStatements.Add(notBothNullChecker);
				
				method.Statements.Add(nullChecker);
			}



            // Reached only when no field check returned false. A message type with no fields
            // therefore produces an Equals that returns true for any non-null argument.
            method.Statements.Add(new CodeMethodReturnStatement(new CodePrimitiveExpression(true)));
			#endregion

			code.Members.Add(method);
		}
		#endregion

		#region ICloneable
		/// <summary>
		/// Returns the statements to clone an array or a message field
		/// </summary>
		/// <param name="f"></param>
		private static CodeStatement GetFieldCloner(SimpleField f, string v)
		{
			// Returns null for a scalar field that is not a message. The Clone generator filters
			// on the same condition, so null is never added to a statement list. For the other
			// fields it emits "if (this.X != null) { ... }" and writes into the clone variable
			// named by v.
			if (!f.IsArray && !(f is MessageField)) return null;

			// Target of the copy: the field as seen through the clone variable, for example ret.X.
			CodeExpression msgAccessor = new CodeFieldReferenceExpression(new CodeVariableReferenceExpression(v), f.Name);
			CodeFieldReferenceExpression fieldRef = new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), f.Name);

			// There is no else branch. When this.X is null, the clone already holds null because
			// MemberwiseClone copied it.
			CodeConditionStatement ret = new CodeConditionStatement(new CodeBinaryOperatorExpression(fieldRef, CodeBinaryOperatorType.IdentityInequality, new CodePrimitiveExpression(null)));

			// Arrays of messages get a fresh array of the same length, and each non-null element
			// is cloned and cast back to the element type. For example, [a, null, b] becomes
			// [a.Clone(), null, b.Clone()]. The null slot stays null because a new array starts
			// out filled with nulls.
			if (f.IsArray && f is MessageField)
			{
				CodeVariableReferenceExpression variable = new CodeVariableReferenceExpression("i");
				CodeIterationStatement itStatement = CreateLoopStatement(variable, new CodePrimitiveExpression(0), new CodeFieldReferenceExpression(fieldRef, "Length"));
				
				itStatement.Statements.Add(new CodeConditionStatement(
						new CodeBinaryOperatorExpression(new CodeArrayIndexerExpression(fieldRef, variable), CodeBinaryOperatorType.IdentityInequality, new CodePrimitiveExpression(null)),
						new CodeAssignStatement(new CodeArrayIndexerExpression(msgAccessor, variable), new CodeCastExpression(GetFieldType(f, true),
							new CodeMethodInvokeExpression(new CodeArrayIndexerExpression(fieldRef, variable), "Clone")))));
                
				// The new array must be created before the loop, because the loop writes into
				// ret.X[i].
				ret.TrueStatements.Add(new CodeAssignStatement(msgAccessor, new CodeArrayCreateExpression(GetFieldType(f, true), new CodeFieldReferenceExpression(fieldRef, "Length"))));
				ret.TrueStatements.Add(itStatement);
            }
            else
				ret.TrueStatements.Add(new CodeAssignStatement(msgAccessor, new CodeCastExpression(GetFieldType(f), new CodeMethodInvokeExpression(fieldRef, "Clone"))));

            return ret;
		}

		/// <summary>
		/// Generates the "Clone" method given the type and its fields
		/// </summary>
		/// <param name="type"></param>
		/// <param name="code"></param>
		private static void GenerateIClonableImplementation(MessageType type, CodeTypeDeclaration code)
		{
			#region Method declaration
			// Reads the change-notification option from the type's metatags. Clone needs it to
			// know whether a PropertyChanged event exists to reset.
			Metatags.ChangeNotificationOptions change = (Metatags.ChangeNotificationOptions)Metatags.Get(type, Metatags.Tags.ChangeNotificationOptions.ToString(), typeof(Metatags.ChangeNotificationOptions));

			CodeMemberMethod method = new CodeMemberMethod();
			method.Name = "Clone";
			method.Attributes = MemberAttributes.Public | MemberAttributes.Final;
			method.ReturnType = new CodeTypeReference(typeof(object));
			#endregion

			#region Code generation
			// MemberwiseClone gives a shallow copy of every backing field. The statements that
			// follow replace only message and array fields with their own copies.
			method.Statements.Add(new CodeVariableDeclarationStatement(type.Name, "ret",
					new CodeCastExpression(type.Name, new CodeMethodInvokeExpression(new CodeThisReferenceExpression(), "MemberwiseClone"))));
			
			// MemberwiseClone also copies the event's delegate. Setting it to null keeps handlers
			// subscribed to the original from receiving the clone's notifications. With None there
			// is no event, so this statement is not emitted.
			if (change != Metatags.ChangeNotificationOptions.None)
                method.Statements.Add(new CodeAssignStatement(new CodeFieldReferenceExpression(new CodeVariableReferenceExpression("ret"), "PropertyChanged"), new CodePrimitiveExpression(null)));
            
            // Walks the fields in declaration order, and only message or array fields get cloning
            // statements.
            for (int i = 0, c = type.Fields.Length; i < c; i++)
				if (type.Fields[i] is MessageField || type.Fields[i].IsArray)
					method.Statements.Add(GetFieldCloner(type.Fields[i], "ret"));

			method.Statements.Add(new CodeMethodReturnStatement(new CodeVariableReferenceExpression("ret")));
			#endregion

			code.Members.Add(method);
		}
		#endregion

		#region IMessage
		/// <summary>
		/// Returns an array of statement to alter a field from a message. This to avoid runtime mismatch with cast (integer on bytes for example)
		/// </summary>
		/// <param name="f"></param>
		private static void GetFromMessageFieldSetter(SimpleField f, CodeExpression variable, CodeStatementCollection code)
		{
			#region Code generation
			// Emits statements that load one field from message["Name"]. Only message arrays and
			// enum arrays are wrapped in "if (message["X"].IsNull) this.X = null; else ...". Every
			// other case emits an unconditional assignment from .Value with a cast.
			CodeIndexerExpression fromFieldRef = new CodeIndexerExpression(variable, new CodePrimitiveExpression(f.Name));
			
			CodeFieldReferenceExpression fieldRef = new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), f.Name);

			CodeConditionStatement fromFieldStatement = new CodeConditionStatement(
								new CodeFieldReferenceExpression(fromFieldRef, "IsNull"),
									new CodeAssignStatement(fieldRef, new CodePrimitiveExpression(null)));

			if (f.IsArray)
			{
				if (f is MessageField)
				{
					// Message arrays read GetMessageArray() and convert each Message to the
					// generated type with Message.MessageTo<T>, passed as a method group to
					// ArrayHelper.ConvertAll.
					fromFieldStatement.FalseStatements.Add(new CodeAssignStatement(
							fieldRef, 
							new CodeMethodInvokeExpression(
									new CodeTypeReferenceExpression(typeof(ArrayHelper)),
									"ConvertAll<" + typeof(Message).FullName + "," + GetFieldType(f, false) + ">",
									new CodeMethodInvokeExpression(fromFieldRef, "GetMessageArray"),
									new CodeMethodReferenceExpression(new CodeTypeReferenceExpression(typeof(Message)),
													   "MessageTo<" + GetFieldType(f, false) + ">"))));
					code.Add(fromFieldStatement);
				}
				else if (f is EnumField)
				{
					// Any underlying type other than int is named "Long". The same rule in
					// GenerateEnumConverters keeps the composed converter names matching the
					// methods that are actually generated.
					string enumBaseType = ((EnumField)f).EnumType.Type == typeof(int) ? "Int" : "Long";
					string originalType = f.FieldType.IsNullable ? "System.Nullable<" + ((EnumField)f).EnumType.Type.FullName + ">" : ((EnumField)f).EnumType.Type.FullName;
					string targetType =  f.FieldType.IsNullable ? "System.Nullable<" + ((EnumField)f).EnumType.Name + ">" : ((EnumField)f).EnumType.Name;
					// For a non-nullable enum Color based on int, the values are originalType
					// "System.Int32", targetType "Color" and method "IntToColor". The emitted
					// statement is "this.X =
					// ArrayHelper.ConvertAll<System.Int32,Color>((System.Int32[])message["X"].Value,
					// this.IntToColor)". If the enum is nullable, both types are wrapped in
					// System.Nullable and the method is NullableIntToColor.
					string method = f.FieldType.IsNullable ? "Nullable" + enumBaseType + "To" + ((EnumField)f).EnumType.Name : enumBaseType + "To" + ((EnumField)f).EnumType.Name;

					fromFieldStatement.FalseStatements.Add(new CodeAssignStatement(
							fieldRef, 
							new CodeMethodInvokeExpression(
									new CodeTypeReferenceExpression(typeof(ArrayHelper)),
									"ConvertAll<" + originalType + "," + targetType + ">",
									// original value to convert
									new CodeCastExpression(originalType + "[]",
											new CodeFieldReferenceExpression(fromFieldRef, "Value")),
									// method to convert
									new CodeMethodReferenceExpression(
											new CodeThisReferenceExpression(),
											method))));
					code.Add(fromFieldStatement);
				}
				else
					code.Add(new CodeAssignStatement(fieldRef, 
										new CodeCastExpression(GetFieldType(f),
										new CodeFieldReferenceExpression(fromFieldRef, "Value"))));
			}
			else if (f is MessageField)
				code.Add(new CodeAssignStatement(fieldRef,
						new CodeMethodInvokeExpression(
								new CodeTypeReferenceExpression(typeof(Message)),
								"MessageTo<" + GetFieldType(f, false)  + ">",
								new CodeMethodInvokeExpression(fromFieldRef, "GetMessage"))));
			else if (f is EnumField)
				code.Add(new CodeAssignStatement(fieldRef, 
								new CodeCastExpression(GetFieldType(f), 
										new CodeCastExpression(
												f.FieldType.IsNullable ? "System.Nullable<" + ((EnumField)f).EnumType.Type.FullName + ">" : ((EnumField)f).EnumType.Type.FullName, 
														new CodeFieldReferenceExpression(fromFieldRef, "Value")))));
			else
                code.Add(new CodeAssignStatement(fieldRef, 
								new CodeCastExpression(GetFieldType(f), 
                                        new CodeFieldReferenceExpression(fromFieldRef, "Value"))));
			#endregion
		}

		/// <summary>
		/// Returns an array of statement to alter a field from a message. This to avoid runtime mismatch with cast (integer on bytes for example)
		/// </summary>
		/// <param name="f"></param>
		private static void GetToMessageFieldSetter(SimpleField f, CodeExpression variable, CodeStatementCollection code)
		{
			#region Code generation
			// Mirror of the load: emits statements that write this.X into message["Name"].Value.
			// The null guard "if (this.X == null) ... = null; else ..." is emitted only for
			// message arrays and enum arrays.
			CodeIndexerExpression toField = new CodeIndexerExpression(variable, new CodePrimitiveExpression(f.Name));

            CodeFieldReferenceExpression fieldRef = new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), f.Name);
			CodeConditionStatement fromFieldStatement = new CodeConditionStatement(
								new CodeBinaryOperatorExpression(fieldRef, CodeBinaryOperatorType.IdentityEquality, new CodePrimitiveExpression(null)),
									new CodeAssignStatement(new CodeFieldReferenceExpression(toField, "Value"), new CodePrimitiveExpression(null)));

			if (f.IsArray)
			{
				if (f is MessageField)
				{
					// Message arrays are converted element by element to Message with
					// Message.MessageFrom<T>, the reverse of the load.
					fromFieldStatement.FalseStatements.Add(new CodeAssignStatement(
							new CodeFieldReferenceExpression(toField, "Value"), 
							new CodeMethodInvokeExpression(
									new CodeTypeReferenceExpression(typeof(ArrayHelper)),
									"ConvertAll<" + GetFieldType(f, false) + "," + typeof(Message).FullName + ">",
									fieldRef,
									new CodeMethodReferenceExpression(new CodeTypeReferenceExpression(typeof(Message)),
											   "MessageFrom<" + GetFieldType(f, false) + ">"))));
					code.Add(fromFieldStatement);
				}
				else if (f is EnumField)
				{
					string enumBaseType = ((EnumField)f).EnumType.Type == typeof(int) ? "Int" : "Long";
					string originalType = f.FieldType.IsNullable ? "System.Nullable<" + ((EnumField)f).EnumType.Type.FullName + ">" : ((EnumField)f).EnumType.Type.FullName;
					string targetType =  f.FieldType.IsNullable ? "System.Nullable<" + ((EnumField)f).EnumType.Name + ">" : ((EnumField)f).EnumType.Name;
					// The converter runs in the opposite direction to the load. For an int-based
					// Color, the method is ColorToInt, and the call is
					// ConvertAll<Color,System.Int32>(this.X, this.ColorToInt).
					string method = f.FieldType.IsNullable ? "Nullable" + ((EnumField)f).EnumType.Name + "To" + enumBaseType : ((EnumField)f).EnumType.Name + "To" + enumBaseType;

					fromFieldStatement.FalseStatements.Add(new CodeAssignStatement(
							new CodeFieldReferenceExpression(toField, "Value"), 
							new CodeMethodInvokeExpression(
									new CodeTypeReferenceExpression(typeof(ArrayHelper)),
									"ConvertAll<" + targetType + "," + originalType + ">",
									// original value to convert
									fieldRef,
									// method to convert
									new CodeMethodReferenceExpression(
											new CodeThisReferenceExpression(),
											method))));
					code.Add(fromFieldStatement);
				}
				else
					code.Add(new CodeAssignStatement(new CodeFieldReferenceExpression(toField, "Value"), fieldRef));
			}
			else if (f is MessageField)
				code.Add(new CodeAssignStatement(new CodeFieldReferenceExpression(toField, "Value"),
						new CodeMethodInvokeExpression(
								new CodeTypeReferenceExpression(typeof(Message)),
								"MessageFrom<" + GetFieldType(f, false) + ">", fieldRef)));
			else if (f is EnumField)
				code.Add(new CodeAssignStatement(new CodeFieldReferenceExpression(toField, "Value"), 
								new CodeCastExpression(f.FieldType.IsNullable ? "System.Nullable<" + ((EnumField)f).EnumType.Type.FullName + ">" : ((EnumField)f).EnumType.Type.FullName, fieldRef)));
			else
				code.Add(new CodeAssignStatement(new CodeFieldReferenceExpression(toField, "Value"), fieldRef));
			#endregion
		}

		/// <summary>
		/// Generates the IMessage implementation methods and properties
		/// </summary>
		/// <param name="type"></param>
		/// <param name="code"></param>
		private static void GenerateIMessageImplementation(MessageType type, CodeTypeDeclaration code)
		{
			#region Method FromMessage
			// Builds "public void FromMessage(Message message)". The body is the concatenated
			// per-field load statements, in field declaration order, and has no return value.
			CodeVariableReferenceExpression message = new CodeVariableReferenceExpression("message");

			CodeMemberMethod fromMessage = new CodeMemberMethod();
			fromMessage.Name = "FromMessage";
			fromMessage.Attributes = MemberAttributes.Public | MemberAttributes.Final;
			fromMessage.Parameters.Add(new CodeParameterDeclarationExpression(typeof(Message), "message"));

			for (int i = 0, c = type.Fields.Length; i < c; i++)
				GetFromMessageFieldSetter(type.Fields[i], message, fromMessage.Statements);
			
			code.Members.Add(fromMessage);
			#endregion

			#region Method ToMessage
			CodeMemberMethod toMessage = new CodeMemberMethod();
			toMessage.Name = "ToMessage";
			toMessage.Attributes = MemberAttributes.Public | MemberAttributes.Final;
			toMessage.ReturnType = new CodeTypeReference(typeof(Message));

            // The Message is constructed with this instance's MessageType property, which is
            // emitted further down this method.
            toMessage.Statements.Add(new CodeVariableDeclarationStatement(typeof(Message), "message", // message = new Message(this.MessageType)
										new CodeObjectCreateExpression(typeof(Message), new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), "MessageType"))));
			// Each field writes into the local variable named message, so the variable's name must
			// match the reference created above.
			for (int i = 0, c = type.Fields.Length; i < c; i++)
				GetToMessageFieldSetter(type.Fields[i], message, toMessage.Statements);

			toMessage.Statements.Add(new CodeMethodReturnStatement(message));

			code.Members.Add(toMessage);
			#endregion

			#region Property MessageType
			// Emits a read-only MessageType property. The type's full name is baked in as a string
			// literal, and each get looks it up again through
			// ISCContext.Repository.GetMessageType.
			CodeMemberProperty mtProperty = new CodeMemberProperty();
			mtProperty.Name = "MessageType";
			mtProperty.Type = new CodeTypeReference(typeof(MessageType));
			mtProperty.Attributes = MemberAttributes.Public | MemberAttributes.Final;
			mtProperty.HasSet = false;
			mtProperty.HasGet = true;
			mtProperty.GetStatements.Add(new CodeMethodReturnStatement(
				new CodeMethodInvokeExpression(
						new CodeFieldReferenceExpression(new CodeTypeReferenceExpression(typeof(ISCContext)),
								"Repository"),
						"GetMessageType",
						new CodePrimitiveExpression(type.FullName))));
			code.Members.Add(mtProperty);
			#endregion
		}
		#endregion

		#region IStorable
		/// <summary>
		/// Returns an array of statement to alter a field from a message. This to avoid runtime mismatch with cast (integer on bytes for example)
		/// </summary>
		/// <param name="f"></param>
		private static void GetFromStorableFieldSetter(SimpleField f, CodeExpression variable, CodeStatementCollection code)
		{
			#region Code generation
			// Emits statements that load one field from storable["Name"]. Unlike the message
			// version, the null test compares the indexer result itself to null. Only message
			// arrays and enum arrays use the null branch.
			CodeIndexerExpression fromFieldRef = new CodeIndexerExpression(variable, new CodePrimitiveExpression(f.Name));
			CodeFieldReferenceExpression fieldRef = new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), f.Name);

			CodeConditionStatement fromFieldStatement = new CodeConditionStatement(
								new CodeBinaryOperatorExpression(fromFieldRef, CodeBinaryOperatorType.IdentityEquality, new CodePrimitiveExpression(null)),
									new CodeAssignStatement(fieldRef, new CodePrimitiveExpression(null)));

			if (f.IsArray)
			{
				if (f is MessageField)
				{
					// Message arrays are cast to IStorable[] and converted element by element with
					// Storable.StorableTo<T>.
					fromFieldStatement.FalseStatements.Add(new CodeAssignStatement(
							fieldRef, 
							new CodeMethodInvokeExpression(
									new CodeTypeReferenceExpression(typeof(ArrayHelper)),
									"ConvertAll<" + typeof(IStorable).FullName + "," + GetFieldType(f, false) + ">",
									new CodeCastExpression(typeof(IStorable[]), fromFieldRef),
									new CodeMethodReferenceExpression(new CodeTypeReferenceExpression(typeof(Storable)),
													   "StorableTo<" + GetFieldType(f, false) + ">" ))));
					code.Add(fromFieldStatement);
				}
				else if (f is EnumField)
				{
					string enumBaseType = ((EnumField)f).EnumType.Type == typeof(int) ? "Int" : "Long";
					string originalType = f.FieldType.IsNullable ? "System.Nullable<" + ((EnumField)f).EnumType.Type.FullName + ">" : ((EnumField)f).EnumType.Type.FullName;
					string targetType =  f.FieldType.IsNullable ? "System.Nullable<" + ((EnumField)f).EnumType.Name + ">" : ((EnumField)f).EnumType.Name;
					// Same converter naming as the message load. An int-based Color produces
					// IntToColor, and the value is cast to System.Int32[] first.
					string method = f.FieldType.IsNullable ? "Nullable" + enumBaseType + "To" + ((EnumField)f).EnumType.Name : enumBaseType + "To" + ((EnumField)f).EnumType.Name;

					fromFieldStatement.FalseStatements.Add(new CodeAssignStatement(
							fieldRef, 
							new CodeMethodInvokeExpression(
									new CodeTypeReferenceExpression(typeof(ArrayHelper)),
									"ConvertAll<" + originalType + "," + targetType + ">",
									// original value to convert
									new CodeCastExpression(originalType + "[]", fromFieldRef),
									// method to convert
									new CodeMethodReferenceExpression(
											new CodeThisReferenceExpression(),
											method))));
					code.Add(fromFieldStatement);
				}
				else
					code.Add(new CodeAssignStatement(fieldRef, 
										new CodeCastExpression(GetFieldType(f),
        								fromFieldRef)));
			}
			else if (f is MessageField)
				code.Add(new CodeAssignStatement(fieldRef,
						new CodeMethodInvokeExpression(
								new CodeTypeReferenceExpression(typeof(Storable)),
								"StorableTo<" + GetFieldType(f, false)  + ">",
								new CodeCastExpression(typeof(IStorable), fromFieldRef))));
			else if (f is EnumField)
				code.Add(new CodeAssignStatement(fieldRef, 
								new CodeCastExpression(GetFieldType(f), 
										new CodeCastExpression(
												f.FieldType.IsNullable ? "System.Nullable<" + ((EnumField)f).EnumType.Type.FullName + ">" : ((EnumField)f).EnumType.Type.FullName,
												fromFieldRef))));
            else
                code.Add(new CodeAssignStatement(fieldRef, 
								new CodeCastExpression(GetFieldType(f), fromFieldRef)));
            #endregion
		}

		/// <summary>
		/// Returns an array of statement to alter a field from a message. This to avoid runtime mismatch with cast (integer on bytes for example)
		/// </summary>
		/// <param name="f"></param>
		private static void GetToStorableFieldSetter(SimpleField f, CodeExpression variable, CodeStatementCollection code)
		{
			#region Code generation
			// Emits a single statement that writes this.X into storable["Name"]. Only enum arrays
			// get a null guard and a conversion, through the EnumToInt/Long converter. Message
			// fields, whether single or arrays, take the plain assignment branch and are stored as
			// they are.
			CodeIndexerExpression toField = new CodeIndexerExpression(variable, new CodePrimitiveExpression(f.Name));
			CodeFieldReferenceExpression fieldRef = new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), f.Name);

			CodeStatement assignStatement = null;
			if (f.IsArray)
			{
				if (f is EnumField)
				{
					CodeConditionStatement fromFieldStatement = new CodeConditionStatement(
								new CodeBinaryOperatorExpression(fieldRef, CodeBinaryOperatorType.IdentityEquality, new CodePrimitiveExpression(null)),
									new CodeAssignStatement(toField, new CodePrimitiveExpression(null)));

					// The same naming as everywhere else: an int-based Color produces ColorToInt,
					// or NullableColorToInt when the field is nullable.
					string enumBaseType = ((EnumField)f).EnumType.Type == typeof(int) ? "Int" : "Long";
					string originalType = f.FieldType.IsNullable ? "System.Nullable<" + ((EnumField)f).EnumType.Type.FullName + ">" : ((EnumField)f).EnumType.Type.FullName;
					string targetType =  f.FieldType.IsNullable ? "System.Nullable<" + ((EnumField)f).EnumType.Name + ">" : ((EnumField)f).EnumType.Name;
					string method = f.FieldType.IsNullable ? "Nullable" + ((EnumField)f).EnumType.Name + "To" + enumBaseType : ((EnumField)f).EnumType.Name + "To" + enumBaseType;

					fromFieldStatement.FalseStatements.Add(new CodeAssignStatement(
							toField, 
							new CodeMethodInvokeExpression(
									new CodeTypeReferenceExpression(typeof(ArrayHelper)),
									"ConvertAll<" + targetType + "," + originalType + ">",
									// original value to convert
									fieldRef,
									// method to convert
									new CodeMethodReferenceExpression(
											new CodeThisReferenceExpression(),
											method))));
					assignStatement = fromFieldStatement;
				}
				else
					assignStatement = new CodeAssignStatement(toField, fieldRef);
			}
			else if (f is EnumField)
				assignStatement = new CodeAssignStatement(toField, 
					new CodeCastExpression(f.FieldType.IsNullable ? "System.Nullable<" + ((EnumField)f).EnumType.Type.FullName + ">" : ((EnumField)f).EnumType.Type.FullName, fieldRef));
			else
				assignStatement = new CodeAssignStatement(toField, fieldRef);
			
			code.Add(assignStatement);
			#endregion
		}

		/// <summary>
		/// Generates the IStorable implementation methods and properties
		/// </summary>
		/// <param name="type"></param>
		/// <param name="code"></param>
		private static void GenerateIStorableImplementation(MessageType type, CodeTypeDeclaration code)
		{
			#region Method FromStorable
			// The variable is named message, but it references the "storable" parameter in
			// FromStorable and the "storable" local in ToStorable, so both generated methods use
			// one name.
			CodeVariableReferenceExpression message = new CodeVariableReferenceExpression("storable");

			CodeMemberMethod fromMessage = new CodeMemberMethod();
			fromMessage.Name = "FromStorable";
			fromMessage.Attributes = MemberAttributes.Public | MemberAttributes.Final;
			// Builds "public void FromStorable(Storable storable)" from the per-field load
			// statements, in field order.
			fromMessage.Parameters.Add(new CodeParameterDeclarationExpression(typeof(Storable), "storable"));

			for (int i = 0, c = type.Fields.Length; i < c; i++)
				GetFromStorableFieldSetter(type.Fields[i], message, fromMessage.Statements);
			
			code.Members.Add(fromMessage);
			#endregion

			#region Method ToStorable
			CodeMemberMethod toMessage = new CodeMemberMethod();
			toMessage.Name = "ToStorable";
			toMessage.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            toMessage.ReturnType = new CodeTypeReference(typeof(Storable));

            // ToStorable starts from a new empty Storable, fills each field's slot, and returns
            // it.
            toMessage.Statements.Add(new CodeVariableDeclarationStatement(typeof(Storable), "storable",
										new CodeObjectCreateExpression(typeof(Storable))));
			for (int i = 0, c = type.Fields.Length; i < c; i++)
				GetToStorableFieldSetter(type.Fields[i], message, toMessage.Statements);

			toMessage.Statements.Add(new CodeMethodReturnStatement(message));

			code.Members.Add(toMessage);
			#endregion
		}
		#endregion

		#region ISerializable
		/// <summary>
		/// Returns an array of statement to alter a field from a message. This to avoid runtime mismatch with cast (integer on bytes for example)
		/// </summary>
		/// <param name="f"></param>
		private static void GetDeserializeFieldSetter(SimpleField f, CodeExpression stream, CodeExpression offsetVariable, string lengthVariable, CodeStatementCollection code)
		{
			#region Code generation
			// Emits the statements that read one field from the byte stream. Every serializer call
			// receives offset by ref, so each read advances one shared cursor. This makes the
			// order of the emitted statements the order of the bytes: it must match the order the
			// serialize side writes in.
			CodeFieldReferenceExpression toField = new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), f.Name);
			CodePropertyReferenceExpression serializer = new CodePropertyReferenceExpression(new CodeTypeReferenceExpression(typeof(ISCContext)), "Serializer");

			CodeDirectionExpression offsetRef = new CodeDirectionExpression(FieldDirection.Ref, offsetVariable);
			
			// Emits a read of one header byte and masks it with 2. A header of 3 gives 2, and the
			// field is set to null. A header of 1 gives 0, and the data follows. The header is
			// emitted only in the enum-array branch, because fieldStatement is added to code only
			// there.
			CodeBinaryOperatorExpression isFieldEmpty = new CodeBinaryOperatorExpression(
								new CodeMethodInvokeExpression(serializer, "DeserializeByte", stream, offsetRef),
								CodeBinaryOperatorType.BitwiseAnd, new CodePrimitiveExpression((byte)2));

			CodeConditionStatement fieldStatement = new CodeConditionStatement(
								new CodeBinaryOperatorExpression(isFieldEmpty, CodeBinaryOperatorType.IdentityEquality, new CodePrimitiveExpression((byte)2)),
									new CodeAssignStatement(toField, new CodePrimitiveExpression(null)));

			if (f.IsArray)
			{
				CodeVariableReferenceExpression variable = new CodeVariableReferenceExpression("i");
				CodeIterationStatement itStatement = CreateLoopStatement(variable, new CodePrimitiveExpression(0), new CodeFieldReferenceExpression(toField, "Length"));

				if (f is EnumField)
				{
					// Element reader: DeserializeNullable<underlying> for a nullable enum,
					// otherwise DeserializeInt or DeserializeLong depending on whether the
					// underlying type is int.
					string deserializer = f.FieldType.IsNullable ? "DeserializeNullable<" + ((EnumField)f).EnumType.Type.FullName + ">" :
																	"Deserialize" + (((EnumField)f).EnumType.Type == typeof(int) ? "Int" : "Long");
					itStatement.Statements.Add(new CodeAssignStatement(new CodeArrayIndexerExpression(toField, variable), 
						new CodeCastExpression(GetFieldType(f, true), new CodeMethodInvokeExpression(serializer, deserializer, stream, offsetRef))));
					
					// The element count is read as an int right after the header and used to size
					// the new array. The loop that follows reads exactly that many elements,
					// because its bound is the new array's Length.
					fieldStatement.FalseStatements.Add(new CodeAssignStatement(toField, 
						new CodeArrayCreateExpression(GetFieldType(f, true), new CodeMethodInvokeExpression(serializer, "DeserializeInt", stream, offsetRef))));
					fieldStatement.FalseStatements.Add(itStatement);
					code.Add(fieldStatement);
				}
				else if (f is StringField)
					code.Add(new CodeAssignStatement(toField, 
						new CodeCastExpression(GetFieldType(f), new CodeMethodInvokeExpression(serializer, 
						"DeserializeArray<" + GetFieldType(f, false) + (f.FieldType.IsNullable ? "?" : "") + ">", stream, new CodePrimitiveExpression(null), offsetRef))));
				else
					code.Add(new CodeAssignStatement(toField, 
						new CodeCastExpression(GetFieldType(f), new CodeMethodInvokeExpression(serializer, 
						"DeserializeArray<" + GetFieldType(f, false) + (f.FieldType.IsNullable ? "?" : "") + ">", stream, new CodeObjectCreateExpression(GetFieldType(f, true)), offsetRef))));
			}
			else if (f is MessageField)
				code.Add(new CodeAssignStatement(toField,
						new CodeMethodInvokeExpression(serializer, 
						"Deserialize<" + ((MessageField)f).MessageType.FullName + ">",
										stream, new CodeObjectCreateExpression(((MessageField)f).MessageType.FullName), offsetRef)));
			else if (f is EnumField)
			{
				// Scalar enums read their underlying integer, or a nullable one, and cast it to
				// the field type.
				string deserializer = f.FieldType.IsNullable ? "DeserializeNullable<" + ((EnumField)f).EnumType.Type.FullName + ">" : "Deserialize" + (((EnumField)f).EnumType.Type == typeof(int) ? "Int" : "Long");
				code.Add(new CodeAssignStatement(toField, new CodeCastExpression(GetFieldType(f), new CodeMethodInvokeExpression(serializer, deserializer, stream, offsetRef))));
			}
			else
				code.Add(new CodeAssignStatement(toField, new CodeMethodInvokeExpression(serializer, "Deserialize" + GetFieldMethodFinale(f), stream, offsetRef)));
			#endregion
		}

		/// <summary>
		/// Generates the ISerializable implementation methods and properties
		/// </summary>
		/// <param name="type"></param>
		/// <param name="code"></param>
		private static void GenerateISerializableImplementation(MessageType type, CodeTypeDeclaration code)
		{
			#region Method Deserialize
			// Passed to every field reader, although the readers shown here emit no reference to
			// it.
			string lengthVariable = "length";

			// The same variable reference names the byte[] parameter in Deserialize and the
			// List<byte> local in Serialize, so the two methods share one name.
			CodeVariableReferenceExpression stream = new CodeVariableReferenceExpression("stream");
			CodeVariableReferenceExpression offset = new CodeVariableReferenceExpression("offset");
			CodeBinaryOperatorExpression lengthCheck = new CodeBinaryOperatorExpression(new CodePropertyReferenceExpression(stream, "Length"),
																							CodeBinaryOperatorType.ValueEquality, new CodePrimitiveExpression(0));
			// An empty stream makes the emitted Deserialize return at once, before offset is
			// declared, leaving every field as it was.
			CodeConditionStatement isLengthValid = new CodeConditionStatement(lengthCheck, new CodeMethodReturnStatement());

			CodeMemberMethod deserialize = new CodeMemberMethod();
			deserialize.Name = "Deserialize";
			deserialize.Attributes = MemberAttributes.Public | MemberAttributes.Final;
			deserialize.Parameters.Add(new CodeParameterDeclarationExpression(typeof(byte[]), "stream"));

			deserialize.Statements.Add(isLengthValid);
			deserialize.Statements.Add(new CodeVariableDeclarationStatement(typeof(int), "offset", new CodePrimitiveExpression(0)));
			
			// Fields are read in declaration order, starting at offset 0.
			for (int i = 0, c = type.Fields.Length; i < c; i++)
				GetDeserializeFieldSetter(type.Fields[i], stream, offset, lengthVariable, deserialize.Statements);

			code.Members.Add(deserialize);
			#endregion

			#region Method Serialize
			CodePropertyReferenceExpression serializer = new CodePropertyReferenceExpression(new CodeTypeReferenceExpression(typeof(ISCContext)), "Serializer");

			CodeMemberMethod serialize = new CodeMemberMethod();
			serialize.Name = "Serialize";
			serialize.Attributes = MemberAttributes.Public | MemberAttributes.Final;
			serialize.ReturnType = new CodeTypeReference(typeof(byte[]));

			// Serialize collects bytes in a List<byte> named stream and returns ToArray() at the
			// end.
			serialize.Statements.Add(new CodeVariableDeclarationStatement(typeof(System.Collections.Generic.List<byte>), "stream", new CodeObjectCreateExpression(typeof(System.Collections.Generic.List<byte>))));

			// GetSerializeFieldSetter is called once per field, in the same declaration order that
			// Deserialize reads in.
			for (int i = 0, c = type.Fields.Length; i < c; i++)
				GetSerializeFieldSetter(type.Fields[i], stream, serialize.Statements);

			serialize.Statements.Add(new CodeMethodReturnStatement(new CodeMethodInvokeExpression(stream, "ToArray")));

			code.Members.Add(serialize);
			#endregion
		}
		#endregion

		#region Other Methods
		/// <summary>
		/// An instance method, unlike the other generators, called from GenerateType. It emits
		/// GetFieldValue, which the emitted GetPartitionValues calls by name.
		/// </summary>
		private void GenerateHelperMethods(MessageType type, CodeTypeDeclaration code)
		{
			Generate_GetFieldValue(type, code);
		}

		/// <summary>
		/// Emits "public object GetFieldValue(string name)" as a chain of "if ("A" == name) return
		/// ...;" tests, one per field in declaration order. The string == compares contents and is
		/// case-sensitive. With fields A and B, GetFieldValue("B") fails the first test and returns
		/// this.B boxed. Any other name reaches the final throw of ArgumentException.
		/// </summary>
		private static void Generate_GetFieldValue(MessageType type, CodeTypeDeclaration code)
		{
			CodeMemberMethod method = new CodeMemberMethod();
			method.Name = "GetFieldValue";
			method.Attributes = MemberAttributes.Public | MemberAttributes.Final;
			method.Parameters.Add(new CodeParameterDeclarationExpression(typeof(string), "name"));
			method.ReturnType = new CodeTypeReference(typeof(object));

			CodeVariableReferenceExpression field = new CodeVariableReferenceExpression("name");

			for (int i = 0, c = type.Fields.Length; i < c; i++)
			{
				method.Statements.Add(new CodeConditionStatement(
						new CodeBinaryOperatorExpression(new CodePrimitiveExpression(type.Fields[i].Name), CodeBinaryOperatorType.IdentityEquality, field),
							Generate_ReturnFieldStatement(type.Fields[i], field)));
			}

			method.Statements.Add(new CodeThrowExceptionStatement(new CodeObjectCreateExpression(new CodeTypeReference(typeof(ArgumentException)), new CodePrimitiveExpression("Invalid field name"))));

			code.Members.Add(method);
		}
		#endregion
		
		#region IKeyable
		/// <summary>
		/// Adds GetKeyValues and SetKeyValues, which read and write backing fields by reflection.
		/// They do not depend on the type description.
		/// </summary>
		private static void GenerateIKeyableImplementation(MessageType type, CodeTypeDeclaration code)
		{
			// 1) GetKeyValue
			Generate_GetKeyValues(code);

			// 2) SetKeyValue
			Generate_SetKeyValues(code);
		}

		/// <summary>
		/// Builds the return statement for one GetFieldValue branch. Enum values are returned as
		/// their underlying integer, for example "(System.Int32)this.X". Enum arrays are converted
		/// to integer arrays through the EnumToInt/Long converter, and a null array returns null.
		/// Every other field returns its value as it is.
		/// </summary>
		private static CodeStatement Generate_ReturnFieldStatement(SimpleField f, CodeVariableReferenceExpression name)
		{
			CodeFieldReferenceExpression reference = new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), f.Name);

			if (f.IsArray)
			{
				if (f is EnumField)
				{
					CodeConditionStatement fromFieldStatement = new CodeConditionStatement(
							new CodeBinaryOperatorExpression(reference, CodeBinaryOperatorType.IdentityEquality, new CodePrimitiveExpression(null))
							, new CodeMethodReturnStatement(new CodePrimitiveExpression(null)));

					string enumBaseType = ((EnumField)f).EnumType.Type == typeof(int) ? "Int" : "Long";
					string originalType = f.FieldType.IsNullable ? "System.Nullable<" + ((EnumField)f).EnumType.Type.FullName + ">" : ((EnumField)f).EnumType.Type.FullName;
					string targetType = f.FieldType.IsNullable ? "System.Nullable<" + ((EnumField)f).EnumType.Name + ">" : ((EnumField)f).EnumType.Name;
					string method = f.FieldType.IsNullable ? "Nullable" + ((EnumField)f).EnumType.Name + "To" + enumBaseType : ((EnumField)f).EnumType.Name + "To" + enumBaseType;

					fromFieldStatement.FalseStatements.Add(new CodeMethodReturnStatement(new CodeMethodInvokeExpression(
									new CodeTypeReferenceExpression(typeof(ArrayHelper)),
									"ConvertAll<" + targetType + "," + originalType + ">",
									// original value to convert
									reference,
									// method to convert
									new CodeMethodReferenceExpression(
											new CodeThisReferenceExpression(),
											method))));
					return fromFieldStatement;
				}

				return new CodeMethodReturnStatement(reference);
			}
			else if (f is EnumField)
				return new CodeMethodReturnStatement(new CodeCastExpression(
								f.FieldType.IsNullable ? "System.Nullable<" + ((EnumField)f).EnumType.Type.FullName + ">" : ((EnumField)f).EnumType.Type.FullName, reference));
			else
				return new CodeMethodReturnStatement(reference);
		}

		/// <summary>
		/// Generates the Key Value methods
		/// </summary>
		/// <param name="code"></param>
		private static void Generate_SetKeyValues(CodeTypeDeclaration code)
		{
			// Emits "public void SetKeyValues(KeyValues values)". For each segment in
			// values.Definition.Segments, it finds the private instance field "_" plus the
			// segment's field name and sets it to values[name]. Writing the backing field directly
			// skips the property setter, so length checks and change notifications do not run. A
			// name with no such field makes GetField return null and the SetValue call throw
			// NullReferenceException.
			CodeBinaryOperatorExpression flagsBind = new CodeBinaryOperatorExpression(
				new CodeFieldReferenceExpression(new CodeTypeReferenceExpression(typeof(System.Reflection.BindingFlags)), "Instance"),
				   CodeBinaryOperatorType.BitwiseOr,
				new CodeFieldReferenceExpression(new CodeTypeReferenceExpression(typeof(System.Reflection.BindingFlags)), "NonPublic"));
			CodeVariableReferenceExpression i = new CodeVariableReferenceExpression("i");
			// The segments come from the definition carried by the values argument, so a caller
			// supplies the key layout and the values together.
			CodeFieldReferenceExpression rif = new CodeFieldReferenceExpression(new CodeFieldReferenceExpression(new CodeVariableReferenceExpression("values"), "Definition"), "Segments");
			CodeIterationStatement forLoop = CreateLoopStatement(new CodeVariableReferenceExpression("i"),
				new CodePrimitiveExpression(0),
				new CodeFieldReferenceExpression(rif, "Count"));

			CodeMethodInvokeExpression sFieldInfo = new CodeMethodInvokeExpression(new CodeVariableReferenceExpression("t"), "GetField",
																new CodeBinaryOperatorExpression(new CodePrimitiveExpression("_"),
																	CodeBinaryOperatorType.Add,
																	new CodeFieldReferenceExpression(new CodeFieldReferenceExpression(new CodeIndexerExpression(rif, i), "Field"), "Name")),
											flagsBind);
			CodeMemberMethod method = new CodeMemberMethod();
			method.Name = "SetKeyValues";
			method.Attributes = MemberAttributes.Public | MemberAttributes.Final;
			method.Parameters.Add(new CodeParameterDeclarationExpression(new CodeTypeReference(typeof(KeyValues)), "values"));
			method.Statements.Add(new CodeVariableDeclarationStatement(typeof(System.Type), "t",
				new CodeMethodInvokeExpression(new CodeThisReferenceExpression(), "GetType")));
			forLoop.Statements.Add(new CodeMethodInvokeExpression(
				sFieldInfo, "SetValue", new CodeThisReferenceExpression(),
                new CodeIndexerExpression(new CodeVariableReferenceExpression("values"),
					new CodeFieldReferenceExpression(new CodeFieldReferenceExpression(new CodeIndexerExpression(rif, i), "Field"), "Name")))
			);
			
			method.Statements.Add(forLoop);
			code.Members.Add(method);
		}

		/// <summary>
		/// Generates the Key Value methods
		/// </summary>
		/// <param name="code"></param>
		private static void Generate_GetKeyValues(CodeTypeDeclaration code)
		{
			// Emits "public KeyValues GetKeyValues(KeyDefinition key)". It creates a KeyValues for
			// the key, adds each segment's name paired with the value read by reflection from its
			// "_" backing field, and returns the result. Enum fields come back as boxed enum
			// values, not as the integers that GetFieldValue returns.
			CodeBinaryOperatorExpression flagsBind = new CodeBinaryOperatorExpression(
				new CodeFieldReferenceExpression(new CodeTypeReferenceExpression(typeof(System.Reflection.BindingFlags)), "Instance"),
				CodeBinaryOperatorType.BitwiseOr,
				new CodeFieldReferenceExpression(new CodeTypeReferenceExpression(typeof(System.Reflection.BindingFlags)), "NonPublic"));
			CodeVariableReferenceExpression i = new CodeVariableReferenceExpression("i");
			CodeFieldReferenceExpression rif = new CodeFieldReferenceExpression(new CodeVariableReferenceExpression("key"), "Segments");
			CodeIterationStatement forLoop = CreateLoopStatement(new CodeVariableReferenceExpression("i"),
				new CodePrimitiveExpression(0),
				new CodeFieldReferenceExpression(rif, "Count"));

			CodeMethodInvokeExpression sFieldInfo = new CodeMethodInvokeExpression(new CodeVariableReferenceExpression("t"), "GetField",
																new CodeBinaryOperatorExpression(new CodePrimitiveExpression("_"),
																	CodeBinaryOperatorType.Add,
																	new CodeFieldReferenceExpression(new CodeFieldReferenceExpression(new CodeIndexerExpression(rif, i), "Field"), "Name")),
											flagsBind);
			CodeMemberMethod method = new CodeMemberMethod();
			method.Name = "GetKeyValues";
			method.Attributes = MemberAttributes.Public | MemberAttributes.Final;
			method.Parameters.Add(new CodeParameterDeclarationExpression(new CodeTypeReference(typeof(KeyDefinition)), "key"));
			method.ReturnType = new CodeTypeReference(typeof(KeyValues));
			method.Statements.Add(new CodeVariableDeclarationStatement(typeof(KeyValues), "ret",
				new CodeObjectCreateExpression(typeof(KeyValues), new CodeVariableReferenceExpression("key"))));
			method.Statements.Add(new CodeVariableDeclarationStatement(typeof(System.Type), "t",
				new CodeMethodInvokeExpression(new CodeThisReferenceExpression(), "GetType")));
			forLoop.Statements.Add(new CodeMethodInvokeExpression(
				new CodeVariableReferenceExpression("ret"), "Add",
				new CodeFieldReferenceExpression(new CodeFieldReferenceExpression(new CodeIndexerExpression(rif, i), "Field"), "Name"),
				new CodeMethodInvokeExpression(sFieldInfo, "GetValue", new CodeThisReferenceExpression()))
			);
			method.Statements.Add(forLoop);
			method.Statements.Add(new CodeMethodReturnStatement(new CodeVariableReferenceExpression("ret")));

			code.Members.Add(method);
		}
		#endregion

		#region IPartitionable
		/// <summary>
		/// Generates the "GetPartitionValues" method given the type and a partition
		/// </summary>
		/// <param name="type"></param>
		/// <param name="code"></param>
		private static void GenerateIPartitionableImplementation(MessageType type, CodeTypeDeclaration code)
		{
			#region Code generation
			// Emits "public string GetPartitionValues(PartitionDefinition partition)". A null
			// partition returns "*". Otherwise the method joins GetFieldValue for each partition
			// field with ".". For example, fields Region = "EU" and Year = 7 give "EU.7". An empty
			// field list returns an empty string, and enum fields appear as their integer values.
			CodeVariableReferenceExpression i = new CodeVariableReferenceExpression("i");

			CodeFieldReferenceExpression partitionFields = new CodeFieldReferenceExpression(new CodeVariableReferenceExpression("partition"), "Fields");

			CodeIterationStatement forLoop = CreateLoopStatement(new CodeVariableReferenceExpression("i"),
					new CodePrimitiveExpression(0), new CodeFieldReferenceExpression(partitionFields, "Length"));

			CodeFieldReferenceExpression partitionFieldName = new CodeFieldReferenceExpression(new CodeIndexerExpression(partitionFields, i), "Name");

			CodeMemberMethod method = new CodeMemberMethod();
			method.Name = "GetPartitionValues";
			method.Attributes = MemberAttributes.Public | MemberAttributes.Final;
			method.Parameters.Add(new CodeParameterDeclarationExpression(typeof(PartitionDefinition), "partition"));
			method.ReturnType = new CodeTypeReference(typeof(string));
			method.Statements.Add(new CodeConditionStatement(
									new CodeBinaryOperatorExpression(new CodeVariableReferenceExpression("partition"), 
															CodeBinaryOperatorType.IdentityEquality,
												new CodePrimitiveExpression(null)), new CodeMethodReturnStatement(new CodePrimitiveExpression("*"))));
			method.Statements.Add(new CodeVariableDeclarationStatement(typeof(StringBuilder), "ret",
				new CodeObjectCreateExpression(typeof(StringBuilder))));
			// Index 0 appends the value alone, and every later index appends "." before it, so the
			// result has no leading or trailing separator.
			CodeConditionStatement appendOrDot = new CodeConditionStatement(
												   new CodeBinaryOperatorExpression(i, CodeBinaryOperatorType.IdentityEquality,
												new CodePrimitiveExpression(0)));
			appendOrDot.TrueStatements.Add(new CodeMethodInvokeExpression(new CodeVariableReferenceExpression("ret"), "Append", 
					new CodeMethodInvokeExpression(new CodeThisReferenceExpression(), "GetFieldValue", partitionFieldName)));
			appendOrDot.FalseStatements.Add(new CodeMethodInvokeExpression(new CodeVariableReferenceExpression("ret"), "Append", new CodePrimitiveExpression(".")));
			appendOrDot.FalseStatements.Add(new CodeMethodInvokeExpression(new CodeVariableReferenceExpression("ret"), "Append",
					new CodeMethodInvokeExpression(new CodeThisReferenceExpression(), "GetFieldValue", partitionFieldName)));
			forLoop.Statements.Add(appendOrDot);

			method.Statements.Add(forLoop);
			method.Statements.Add(new CodeMethodReturnStatement(new CodeMethodInvokeExpression(new CodeVariableReferenceExpression("ret"), "ToString")));

			code.Members.Add(method);
			#endregion
		}
		#endregion

		#region TYPE GENERATION
		/// <summary>
		/// Emits an empty public parameterless constructor, so every field starts at its default
		/// value. Nested message deserialization creates instances through this constructor.
		/// </summary>
		private static void GenerateConstructors(CodeTypeDeclaration code)
		{
			CodeConstructor constructor = new CodeConstructor();
			constructor.Attributes = MemberAttributes.Public;
			code.Members.Add(constructor);
		}

		/// <summary>
		/// Generates all the fields based on the specified type
		/// </summary>
		/// <param name="type"></param>
		/// <param name="code"></param>
		private static void GenerateFields(MessageType type, CodeTypeDeclaration code)
		{
			// Emits the private backing fields, named "_" plus the field name. Enum converters are
			// also emitted here, once for each enum type the fields use.
			Metatags.ChangeNotificationOptions change = (Metatags.ChangeNotificationOptions)Metatags.Get(type, Metatags.Tags.ChangeNotificationOptions.ToString(), typeof(Metatags.ChangeNotificationOptions));
			// Enum short names whose converters already exist in this class. Two fields of the
			// same enum therefore produce one set of four converters.
			List<string> createdEnumConv = new List<string>();

			#region Code generation
			// Freezable types get a private _frozen flag. The generated IsFrozen property reads
			// and writes this flag.
			if (change == Metatags.ChangeNotificationOptions.Freezable)
			{
				CodeMemberField frozen = new CodeMemberField(typeof(bool), "_frozen");
				frozen.Attributes = MemberAttributes.Private | MemberAttributes.Final;
				code.Members.Add(frozen);
			}

            foreach (SimpleField f in type.Fields)
			{
				// Rejects an array field when a sibling field is named after it with "Length"
				// appended. For example, an array field Items next to a field ItemsLength throws
				// ISCException before any member is emitted for Items.
				if (f.IsArray && new List<SimpleField>(type.Fields).Find((SimpleField e) => e.Name == f.Name + "Length") != null)
					throw new ISCException("Invalid declaration of array field {0} in message {1}, no fields named {0}Length are allowed", f.Name, type.FullName);

				// creates the field with the correct name
				CodeMemberField field = new CodeMemberField(GetFieldType(f), "_" + f.Name);
				
                // creates the corresponding enum integer converter if the parameter is an enum
				if (f is EnumField && createdEnumConv.IndexOf(((EnumField)f).EnumType.Name) == -1)
				{
					// Converters must be generated here because the message, storable and key code
					// emitted later calls methods such as IntToColor by name.
					GenerateEnumConverters((EnumField)f, code);
					createdEnumConv.Add(((EnumField)f).EnumType.Name);
				}
				
				field.Attributes = MemberAttributes.Private | MemberAttributes.Final;
				// Attaches the field's NETAttribute metatags to the backing field.
				// GenerateProperties attaches the same tags to the property.
				field = (CodeMemberField)AddAttributes(f, field);
				code.Members.Add(field);
            }
            #endregion
		}

		/// <summary>
		/// Generates all the properties based on the specified type
		/// </summary>
		/// <param name="type"></param>
		/// <param name="code"></param>
		private static void GenerateProperties(MessageType type, CodeTypeDeclaration code)
		{
			// Emits one public read-write property per field, plus IsFrozen for Freezable types.
			// Each setter validates the new value, returns early when it equals the current one,
			// assigns the backing field, and then raises a change notification, depending on the
			// option.
			Metatags.ChangeNotificationOptions change = (Metatags.ChangeNotificationOptions)Metatags.Get(type, Metatags.Tags.ChangeNotificationOptions.ToString(), typeof(Metatags.ChangeNotificationOptions));

			#region Code generation
			if (change == Metatags.ChangeNotificationOptions.Freezable)
			{
				CodeMemberProperty freezable = new CodeMemberProperty();
				freezable.Attributes = MemberAttributes.Final | MemberAttributes.Public;
				freezable.Type = new CodeTypeReference(typeof(bool));
				freezable.Name = "IsFrozen";
				freezable.HasGet = true;
				freezable.HasSet = true;
				freezable.GetStatements.Add(new CodeMethodReturnStatement(new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), "_frozen")));
				freezable.SetStatements.Add(new CodeAssignStatement(new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), "_frozen"), new CodeVariableReferenceExpression("value")));
				code.Members.Add(freezable);
			}

			for (int i = 0, c = type.Fields.Length; i < c; i++)
			{
				SimpleField f = type.Fields[i];
				// creates the field with the correct name
				CodeMemberProperty prop = new CodeMemberProperty();
				prop.Attributes = MemberAttributes.Public | MemberAttributes.Final;
				prop.Type = new CodeTypeReference(GetFieldType(f));
				prop.Name = f.Name;
				prop.HasGet = true;
				prop.HasSet = true;
				prop.GetStatements.Add(new CodeMethodReturnStatement(new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), "_" + f.Name)));
				
				if (f.IsArray)
				{
					// Array setters throw ArgumentException when the new array is longer than the
					// field's ArraySize. For example, with ArraySize 4, a 5-element array throws,
					// while null or a 4-element array passes.
					prop.SetStatements.Add(new CodeConditionStatement(
							new CodeBinaryOperatorExpression(
									new CodeBinaryOperatorExpression(new CodeVariableReferenceExpression("value"), CodeBinaryOperatorType.IdentityInequality, new CodePrimitiveExpression(null)),
									CodeBinaryOperatorType.BooleanAnd,
									new CodeBinaryOperatorExpression(new CodeFieldReferenceExpression(new CodeVariableReferenceExpression("value"), "Length"),
												CodeBinaryOperatorType.GreaterThan,
												new CodePrimitiveExpression(f.ArraySize))),
								new CodeThrowExceptionStatement(new CodeObjectCreateExpression(typeof(ArgumentException), new CodePrimitiveExpression("Array value is too long")))));
				}
				else if (f.FieldType is MessageFieldString)
						prop.SetStatements.Add(new CodeConditionStatement(
							new CodeBinaryOperatorExpression(
									new CodeBinaryOperatorExpression(new CodeVariableReferenceExpression("value"), CodeBinaryOperatorType.IdentityInequality, new CodePrimitiveExpression(null)),
									CodeBinaryOperatorType.BooleanAnd,
									new CodeBinaryOperatorExpression(new CodeFieldReferenceExpression(new CodeVariableReferenceExpression("value"), "Length"),
												CodeBinaryOperatorType.GreaterThan,
												new CodePrimitiveExpression(((StringField)f).Length))),
								new CodeThrowExceptionStatement(new CodeObjectCreateExpression(typeof(ArgumentException), new CodePrimitiveExpression("String value is too long")))));
				

				// The early return uses ==. Assigning an equal value, or the same array or message
				// reference, therefore changes nothing and raises no notification.
				prop.SetStatements.Add(new CodeConditionStatement(
                                    new CodeBinaryOperatorExpression(
                                        new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), "_" + f.Name),
                                        CodeBinaryOperatorType.IdentityEquality,
                                        new CodeVariableReferenceExpression("value")),
                                        new CodeMethodReturnStatement()));
                prop.SetStatements.Add(new CodeAssignStatement(
										new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), "_" + f.Name), new CodeVariableReferenceExpression("value")));
				
				// So don't notify on set unless all construction are completed
				if (change == Metatags.ChangeNotificationOptions.Freezable)
					prop.SetStatements.Add(new CodeConditionStatement(new CodeBinaryOperatorExpression(
						new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), "IsFrozen"), CodeBinaryOperatorType.IdentityEquality, new CodePrimitiveExpression(false)),
						new CodeExpressionStatement(new CodeMethodInvokeExpression(new CodeThisReferenceExpression(), "OnPropertyChanged", new CodePrimitiveExpression(f.Name)))));
				
				// Automatic types raise the notification unconditionally after every assignment
				// that changes the value. Only Freezable and Automatic add a notification call to
				// the setter.
				if (change == Metatags.ChangeNotificationOptions.Automatic)
					prop.SetStatements.Add(new CodeMethodInvokeExpression(new CodeThisReferenceExpression(), "OnPropertyChanged", new CodePrimitiveExpression(f.Name)));
				
				// Property-level attributes come from the same field metatags that were applied to
				// the backing field.
				prop = (CodeMemberProperty)AddAttributes(f, prop);
				code.Members.Add(prop);
			}
			#endregion
		}

		/// <summary>
		/// With None, no event members are emitted. Otherwise it emits a public PropertyChanged
		/// event and OnPropertyChanged(string), which raises the event with this and a new
		/// PropertyChangedEventArgs when there are handlers.
		/// </summary>
		private static void GenerateEvents(MessageType type, CodeTypeDeclaration code)
		{
			Metatags.ChangeNotificationOptions change = (Metatags.ChangeNotificationOptions)Metatags.Get(type, Metatags.Tags.ChangeNotificationOptions.ToString(), typeof(Metatags.ChangeNotificationOptions));
			if (change == Metatags.ChangeNotificationOptions.None)
                return;

			#region Code generation
			CodeMemberEvent propertyChanged = new CodeMemberEvent();
			propertyChanged.Name = "PropertyChanged";
			propertyChanged.Type = new CodeTypeReference(typeof(PropertyChangedEventHandler));
			propertyChanged.Attributes = MemberAttributes.Public;
			code.Members.Add(propertyChanged);

			string parameter = "propertyName";

			CodeMemberMethod evMethod = new CodeMemberMethod();
			evMethod.Name = "OnPropertyChanged";
			// None has already returned above, so this expression yields Public here.
			evMethod.Attributes = (change == Metatags.ChangeNotificationOptions.None ? MemberAttributes.Private : MemberAttributes.Public) | MemberAttributes.Final;
			evMethod.Parameters.Add(new CodeParameterDeclarationExpression(new CodeTypeReference(typeof(string)), parameter));
			CodeEventReferenceExpression propDelegate = new CodeEventReferenceExpression(new CodeThisReferenceExpression(), "PropertyChanged");
			CodeBinaryOperatorExpression op = new CodeBinaryOperatorExpression(propDelegate, CodeBinaryOperatorType.IdentityInequality, new CodePrimitiveExpression(null));
			// PropertyChangedEventArgs is referenced by its short name. It resolves through the
			// System.ComponentModel import that GenerateType adds whenever notifications are on.
			evMethod.Statements.Add(new CodeConditionStatement(op, new CodeExpressionStatement(
					new CodeDelegateInvokeExpression(propDelegate, new CodeThisReferenceExpression(), new CodeObjectCreateExpression("PropertyChangedEventArgs", new CodeArgumentReferenceExpression(parameter)))
			)));
			code.Members.Add(evMethod);
			#endregion
		}

		/// <summary>
		/// Emits four private converters for one enum. For an int-based Color they are
		/// ColorToInt(Color), IntToColor(int), NullableColorToInt(Color?) and
		/// NullableIntToColor(int?), each a single cast. These names are exactly the ones composed
		/// in the message, storable and key generators.
		/// </summary>
		private static void GenerateEnumConverters(EnumField f, CodeTypeDeclaration code)
		{
			// Any underlying type other than int is named "Long", while the parameter and return
			// types use the actual underlying type.
			string converterType = f.EnumType.Type == typeof(int) ? "Int" : "Long";

			#region EnumTo<integer type> converter
			CodeMemberMethod converter = new CodeMemberMethod();
			converter.Name = f.EnumType.Name + "To" + converterType;
			converter.Attributes = MemberAttributes.Private;
			converter.Parameters.Add(new CodeParameterDeclarationExpression(GetFieldType(f, false), "n"));
			converter.ReturnType = new CodeTypeReference(f.EnumType.Type);
			converter.Statements.Add(new CodeMethodReturnStatement(
					new CodeCastExpression(f.EnumType.Type,
								new CodeVariableReferenceExpression("n"))));
			code.Members.Add(converter);
			#endregion

			#region <integer type>ToEnum converter
			converter = new CodeMemberMethod();
			converter.Name = converterType + "To" + f.EnumType.Name;
			converter.Attributes = MemberAttributes.Private;
			converter.Parameters.Add(new CodeParameterDeclarationExpression(f.EnumType.Type, "n"));
			converter.ReturnType = new CodeTypeReference(GetFieldType(f, false));
			converter.Statements.Add(new CodeMethodReturnStatement(
					new CodeCastExpression(GetFieldType(f, false),
								new CodeVariableReferenceExpression("n"))));
			code.Members.Add(converter);
			#endregion


			#region Nullable<EnumTo<integer type>> converter
			converter = new CodeMemberMethod();
			converter.Name = "Nullable" + f.EnumType.Name + "To" + converterType;
			converter.Attributes = MemberAttributes.Private;
			converter.Parameters.Add(new CodeParameterDeclarationExpression("System.Nullable<" + GetFieldType(f, false) + ">", "n"));
			converter.ReturnType = new CodeTypeReference("System.Nullable<" + f.EnumType.Type.FullName + ">");
			converter.Statements.Add(new CodeMethodReturnStatement(
					new CodeCastExpression("System.Nullable<" + f.EnumType.Type.FullName + ">",
								new CodeVariableReferenceExpression("n"))));
			code.Members.Add(converter);
			#endregion

			#region Nullable<<integer type>>ToEnum converter
			converter = new CodeMemberMethod();
			converter.Name = "Nullable" + converterType + "To" + f.EnumType.Name;
			converter.Attributes = MemberAttributes.Private;
			converter.Parameters.Add(new CodeParameterDeclarationExpression("System.Nullable<" + f.EnumType.Type.FullName + ">", "n"));
			converter.ReturnType = new CodeTypeReference("System.Nullable<" + GetFieldType(f, false) + ">");
			converter.Statements.Add(new CodeMethodReturnStatement(
					new CodeCastExpression("System.Nullable<" + GetFieldType(f, false) + ">",
								new CodeVariableReferenceExpression("n"))));
			code.Members.Add(converter);
			#endregion
		}

		/// <summary>
		/// Copies each NETAttribute metatag onto the member as a custom attribute. A tag like
		/// Foo("a",3,'x',2.5) becomes attribute Foo with a string, a long, a char and a double
		/// argument. A tag without parentheses becomes an attribute with no arguments. Returns the
		/// member it was given, so callers can cast the result back.
		/// </summary>
		private static CodeTypeMember AddAttributes(BaseType type, CodeTypeMember code)
		{
			string[] attributes = Metatags.GetAll(type, Metatags.Tags.NETAttribute.ToString());
			if (attributes == null) return code;
			foreach (string attr in attributes)
			{
				int openingP = attr.IndexOf('(');
				// The attribute name is everything before the first "(", used verbatim.
				string attName = openingP == -1 ? attr : attr.Substring(0, openingP);
				List<CodeAttributeArgument> argumentsList = new List<CodeAttributeArgument>();

				if (openingP != -1)
				{
					// Skip the open parentesis
					openingP++;
					// Each pass parses one argument starting at openingP. A quoted argument must
					// begin directly after "(" or ",": a leading space sends it to the numeric
					// branch, where it fails to parse.
					while (openingP < attr.Length)
					{
						StringBuilder sb = new StringBuilder();

						#region Analyze each argument, generating the correct primitive for each (in short attempt to identify type, memorize as a string-type or not memorize as a numeric type)
						if (attr[openingP] == '\"')
						{
							// Skip the first open quot
							openingP++;
                            // Copies characters up to the closing quote. A quote preceded by a
                            // backslash is copied together with the backslash, so "a\"b" yields
                            // the text a\"b, with the backslash kept.
                            while (!(openingP >= attr.Length || attr[openingP] == '\"') || attr[openingP] == '\"' && attr[openingP - 1] == '\\')
                                sb.Append(attr[openingP++]);
                            argumentsList.Add(new CodeAttributeArgument(new CodePrimitiveExpression(sb.ToString())));
                        }
						else if (attr[openingP] == '\'')
						{   // Char type
							// Skip the first open quot
							openingP++;
							while (!(openingP >= attr.Length || attr[openingP] == '\'') || attr[openingP] == '\'' && attr[openingP - 1] == '\\')
                                sb.Append(attr[openingP++]);
                            // Char.Parse requires exactly one character and throws FormatException
                            // otherwise.
                            argumentsList.Add(new CodeAttributeArgument(new CodePrimitiveExpression(Char.Parse(sb.ToString()))));
                        }
                        else
                        {
							// Numeric
                            while (openingP < attr.Length && attr[openingP] != ',' && attr[openingP] != ')')
                                sb.Append(attr[openingP++]);

                            // Numeric text runs up to the next "," or ")". Int64.TryParse is tried
                            // first, so 3 becomes a long and 2.5 becomes a double. Surrounding
                            // whitespace is accepted by both parsers. Empty parentheses give an
                            // empty string and throw ParserException.
                            string sbs = sb.ToString();

							long vl;
							if (Int64.TryParse(sbs, out vl))
								argumentsList.Add(new CodeAttributeArgument(new CodePrimitiveExpression(vl)));
							else
							{
								double vd;
								if (Double.TryParse(sbs, out vd))
									argumentsList.Add(new CodeAttributeArgument(new CodePrimitiveExpression(vd)));
								else
									throw new ParserException("Impossible to parse attribute argument {0}", sbs);
							}
						}

						#endregion

						// start a new argument
						openingP = attr.IndexOf(',', openingP) + 1;
						// When no comma remains, the scan jumps to the end of the tag and the loop
						// ends. After a string, the search starts at the closing quote, so commas
						// inside the string are not taken as separators.
						if (openingP == 0)
							openingP = attr.Length;
					}
				}
				// Added even when the argument list is empty.
				code.CustomAttributes.Add(new CodeAttributeDeclaration(attName, argumentsList.ToArray()));
			}
			return code;
		}
		#endregion

		#region GENERATION
		/// <summary>
		/// Generates the code (in System.CodeDom format) based on the MessageType given as input.
		/// </summary>
		/// <param name="type">Type Information</param>
		/// <returns>The corresponding code in System.CodeDom format ready to be saved</returns>
		public CodeTypeDeclaration GenerateType(CodeNamespace ns, MessageType type)
		{
			#region Check BaseImplentation metatag
			// The change-notification option decides whether the class implements
			// INotifyPropertyChanged.
			Metatags.ChangeNotificationOptions change = (Metatags.ChangeNotificationOptions)Metatags.Get(type, Metatags.Tags.ChangeNotificationOptions.ToString(), typeof(Metatags.ChangeNotificationOptions));
			#endregion

			#region Generation
			// The class is public and sealed, and implements the storage, message, serialization
			// and partition interfaces. IEquatable is added by name with the class's own name as
			// its type argument.
			CodeTypeDeclaration code = new CodeTypeDeclaration(type.Name);
			code.TypeAttributes = TypeAttributes.Public | TypeAttributes.Sealed;
            code.BaseTypes.Add(typeof(IStorable));
			code.BaseTypes.Add(typeof(IMessage));
			code.BaseTypes.Add(typeof(ISerializable));
			code.BaseTypes.Add(typeof(IPartitionable));
			code.BaseTypes.Add("IEquatable<" + type.Name + ">");
			
			// Both the namespace import and the short interface name are needed, because the
			// emitted event code refers to PropertyChangedEventArgs by short name as well.
			if (change != Metatags.ChangeNotificationOptions.None)
			{
				ns.Imports.Add(new CodeNamespaceImport("System.ComponentModel"));
				code.BaseTypes.Add("INotifyPropertyChanged");
			}

			// Member generation order. GenerateFields must run, because it also emits the enum
			// converters that later members call by name. The order of these calls is the order of
			// members in the emitted class.
			GenerateFields(type, code);
			GenerateEvents(type, code);
			GenerateProperties(type, code);

			GenerateConstructors(code);
			GenerateHelperMethods(type, code);

			GenerateIMessageImplementation(type, code);
			GenerateIStorableImplementation(type, code);
			GenerateISerializableImplementation(type, code);
			GenerateIKeyableImplementation(type, code);
			GenerateIPartitionableImplementation(type, code);
			GenerateIClonableImplementation(type, code);
			GenerateIEquatableImplementation(type, code);
			#endregion

			// Type-level attributes from the type's own metatags are applied last.
			return (CodeTypeDeclaration)AddAttributes(type, code);
		}

		/// <summary>
		/// Emits a public enum with the description's underlying type as its base. Each item
		/// becomes a member, and only items with an explicit value get an initializer. The others
		/// follow C#'s implicit numbering, so A, B = 5, C produce 0, 5 and 6.
		/// </summary>
		public CodeTypeDeclaration GenerateType(CodeNamespace ns, EnumType type)
		{
			CodeTypeDeclaration code = new CodeTypeDeclaration(type.Name);
			code.TypeAttributes = TypeAttributes.Public | TypeAttributes.Sealed;
			code.IsEnum = true;
			code.BaseTypes.Add(type.Type);

			for (int i = 0, c = type.Items.Length; i < c; i++)
			{
				CodeMemberField field = new CodeMemberField(type.Type, type.Items[i].Name);
				if (type.Items[i].Value.HasValue)
					field.InitExpression = new CodePrimitiveExpression(type.Items[i].Value.Value);
				code.Members.Add(field);
			}

			return (CodeTypeDeclaration)AddAttributes(type, code);
		}
		#endregion
	}
}
