/*
 * Parses the execute, query, publish and messageset service blocks into ServiceType entries in the
 * shared symbol table. Each handler is registered in the constructor and matches its directives
 * with regular expressions. It requires the expected count of each directive, resolves message
 * type names through GetMessageType and turns metadata text into Metadata through ParseMeta.
 * Messageset blocks also read key declarations and an optional partition, and their field lists
 * are checked against the data message type. A message type must already be in the local or
 * imported tables before a service that names it is parsed.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Data;
using Lanrilin.Framework.ISC.Data.Structure;
using Lanrilin.Framework.ISC.Data.Types;
using Lanrilin.Framework.Configuration;
using Lanrilin.Framework.Monitoring;

namespace Lanrilin.Framework.ISC.Language.Parsers
{
	public class ServiceParser : TypeParser
	{
		/// <summary>
		/// Service types defined by this parser; each of the four handlers writes into
		/// _symbols.ServiceTypes.
		/// </summary>
		public Dictionary<string, ServiceType> DefinedServiceTypes
		{
			get { return this._symbols.ServiceTypes; }
		}
		/// <summary>
		/// Imported service types, which GetServiceType checks after the local ones.
		/// </summary>
		public Dictionary<string, ServiceType> ImportedServiceTypes
		{
			get { return this._imports.ServiceTypes; }
		}

		/// <summary>
		/// One column of a key: an identifier, then optionally separators and an order word. Both
		/// order words are optional, so the group can be empty or can capture "ascendingdescending"
		/// written together, which ParseOrderedFieldList then rejects.
		/// </summary>
		private Regex orderedFieldListExp = new Regex(string.Format(
			"(?<identifier>{0})({1}+(?<order>({2})?({3})?))?({1}+)?", CommonEx.identifier, CommonEx.separators, "ascending", "descending"),
			RegexOptions.Singleline
		);
		/// <summary>
		/// One entry of a plain field list: an identifier with optional trailing separators.
		/// </summary>
		private Regex fieldListExp = new Regex(string.Format(
			"(?<identifier>{0})({1}+)?", CommonEx.identifier, CommonEx.separators),
			RegexOptions.Singleline
		);
		/// <summary>
		/// A "partition { ... }" block, with the field list inside the braces captured as content.
		/// </summary>
		private Regex partitionExp = new Regex(string.Format(
			"partition{0}*\\{{(?<content>{1})\\}}", CommonEx.separators, CommonEx.whatever),
			RegexOptions.Singleline
		);
		/// <summary>
		/// A declaration of the form "key name [unique] [meta] { fields }"; ParseKey reads the
		/// name, unique, meta and content groups.
		/// </summary>
		private Regex keyExp = new Regex(string.Format(
			"key{0}+(?<name>{1})({0}+(?<unique>unique))?({0}+(?<meta>{2}))?{0}*\\{{(?<content>{3})\\}}", CommonEx.separators, CommonEx.identifier, CommonEx.meta, CommonEx.whatever),
			RegexOptions.Singleline
		);
		/// <summary>
		/// The "input" directive used by ParseQuery; ParseExecute declares its own local pattern
		/// with the same name.
		/// </summary>
		private Regex inputExp = new Regex(string.Format(
			"input{0}+(?<identifier>{1})({0}+(?<meta>{2}))?{3}", CommonEx.separators, CommonEx.identifier, CommonEx.meta, CommonEx.whatever),
			RegexOptions.Singleline
		);
		/// <summary>
		/// The "data" directive, which names the message type that a query, publish or messageset
		/// service carries.
		/// </summary>
		private Regex serviceExp = new Regex(string.Format(
			"data{0}+(?<identifier>{1})({0}+(?<meta>{2}))?{3}", CommonEx.separators, CommonEx.identifier, CommonEx.meta, CommonEx.whatever),
			RegexOptions.Singleline
		);

		/// <summary>
		/// Binds each block keyword to its handler. A handler gets the block's identifier, its
		/// metadata and its body text.
		/// </summary>
		public ServiceParser() : base() {
			RegisterBlockParser("execute", ParseExecute);
			RegisterBlockParser("query", ParseQuery);
			RegisterBlockParser("publish", ParsePublish);
			RegisterBlockParser("messageset", ParseMessageset);
		}

		/// <summary>
		/// Returns parallel arrays, where fields[i] and orders[i] describe the same key column, in
		/// declared order. Each field must exist in referredType and must be a scalar, so array
		/// fields and nested message fields are rejected.
		/// </summary>
		private KeyValuePair<SimpleField[], FieldOrder[]> ParseOrderedFieldList(string identifier, string type, string name, string content, MessageType referredType)
		{
			var orderedFieldsItem = this.orderedFieldListExp.Matches(content);
			if (orderedFieldsItem.Count == 0) throw new ParserException("No identifier found in the key {0} of {1} referred in service {2}", name, type, identifier);
			SimpleField[] fields = new SimpleField[orderedFieldsItem.Count];
			FieldOrder[] orders = new FieldOrder[orderedFieldsItem.Count];
			for (int index = 0; index < orderedFieldsItem.Count; index++) {
				var vi = orderedFieldsItem[index];
				string fieldName = vi.Groups["identifier"].Value;
				try
				{
					// Any failure from GetField becomes a ParserException that names the field and
					// the message type.
					fields[index] = referredType.GetField(fieldName);
				}
				catch (Exception)
				{
					throw new ParserException("Cannot access field {0} in message type {1}", fieldName, referredType.FullName);
				}
				if (fields[index].IsArray) throw new ParserException("Invalid use of array field {0} in the fields of {1}", fields[index].Name, name);
				if (fields[index].FieldType is MessageFieldMessage) throw new ParserException("Invalid use of message field {0} in the fields of {1}", fields[index].Name, name);
				
				if (vi.Groups["order"].Value != "" && 
					vi.Groups["order"].Value != "descending" && 
					vi.Groups["order"].Value != "ascending") 
					throw new ParserException("Unknown ordering in the key {0} of {1} referred in service {2}", name, type, identifier);
				// A missing order word defaults to Ascending. The entry "id" gives Ascending, and
				// "id descending" gives Descending.
				orders[index] = vi.Groups["order"].Value == "descending" ? FieldOrder.Descending : FieldOrder.Ascending;
			}
			return new KeyValuePair<SimpleField[], FieldOrder[]>(fields, orders);
		}

		/// <summary>
		/// Works like ParseOrderedFieldList but takes no order words, keeps the same scalar-field
		/// rule and returns the fields in declared order.
		/// </summary>
		private SimpleField[] ParseFieldList(string identifier, string type, string name, string content, MessageType referredType)
		{
			var fieldsItem = this.fieldListExp.Matches(content);
			if (fieldsItem.Count == 0) throw new ParserException("No identifier found in the {0} of {1} referred in service {2}", name, type, identifier);
			SimpleField[] fields = new SimpleField[fieldsItem.Count];
			for (int index = 0; index < fieldsItem.Count; index++)
			{
				var vi = fieldsItem[index];
				string vIdentifier = vi.Groups["identifier"].Value;
				fields[index] = referredType.GetField(vIdentifier);
				if (fields[index].IsArray) throw new ParserException("Invalid use of array field {0} in the fields of {1}", fields[index].Name, name);
				if (fields[index].FieldType is MessageFieldMessage) throw new ParserException("Invalid use of message field {0} in the fields of {1}", fields[index].Name, name);
			}
			return fields;
		}

		private ServicePartitionItem ParsePartition(string identifier, string type, string content, MessageType referredType)
		{
			// More than one partition block is an error. No partition block gives null, which
			// ParseMessageset passes on unchanged.
			var partitionItem = this.partitionExp.Matches(content);
			if (partitionItem.Count > 1) throw new ParserException("Too many partition defined for data type {0} in service {1}", type, identifier);
			if (partitionItem.Count == 0) return null;
			var vi = partitionItem[0];
			return new ServicePartitionItem("partition", ParseFieldList(identifier, type, "partition", vi.Groups["content"].Value, referredType));
		}

		private ServiceKeyItem[] ParseKey(string identifier, string type, string content, MessageType referredType)
		{
			var keyItems = this.keyExp.Matches(content);
			// With no key declarations this returns null, not an empty array. If any key is
			// declared, one of them must be named KeyDefinition.PrimaryKeyName.
			if (keyItems.Count == 0) return null;
			
			ServiceKeyItem[] serviceKeys = new ServiceKeyItem[keyItems.Count];
			bool hasPrimaryKey = false;
			for (int index = 0; index < keyItems.Count; index++)
			{
				var vi = keyItems[index];
				string vIdentifier = vi.Groups["name"].Value;
				bool isPrimary = vIdentifier == KeyDefinition.PrimaryKeyName;
				hasPrimaryKey |= isPrimary;
				// The primary key is always unique, even when the keyword is left out.
				bool isUnique = vi.Groups["unique"].Value == "unique" | isPrimary;
				string meta = vi.Groups["meta"].Value;
				var fromFields = ParseOrderedFieldList(identifier, type, vIdentifier, vi.Groups["content"].Value, referredType);
				serviceKeys[index] = new ServiceKeyItem(vIdentifier, isUnique, fromFields.Key, fromFields.Value);
			}
			if (!hasPrimaryKey) throw new ParserException("Primary key declaration not found in service {0}", identifier);
			return serviceKeys;
		}

		/// <summary>
		/// Resolves a message type name. A name with no dot is first qualified with the current
		/// namespace and looked up locally, then in imports. After that the name is tried exactly
		/// as written, in the same order. With Namespace "shop", "Order" tries "shop.Order" locally
		/// and in imports, then "Order" locally and in imports. A dotted name is used as given.
		/// Null means the name was not found.
		/// </summary>
		private MessageType GetMessageType(string name)
		{
			string fullname = name.IndexOf(".") < 0 ? ( String.IsNullOrEmpty(Namespace) ? name : Namespace + "." + name ) : name;
			MessageType messageType;
			if (this._symbols.MessageTypes.TryGetValue(fullname, out messageType)) return messageType;
			if (this._imports.MessageTypes.TryGetValue(fullname, out messageType)) return messageType;

			if (this._symbols.MessageTypes.TryGetValue(name, out messageType)) return messageType;
			if (this._imports.MessageTypes.TryGetValue(name, out messageType)) return messageType;
			return null;
		}

		/// <summary>
		/// Uses the same lookup order as GetMessageType, applied to service types.
		/// </summary>
		private ServiceType GetServiceType(string name)
		{
			string fullname = name.IndexOf(".") < 0 ? ( String.IsNullOrEmpty(Namespace) ? name : Namespace + "." + name ) : name;
			ServiceType serviceType;
			if (this._symbols.ServiceTypes.TryGetValue(fullname, out serviceType)) return serviceType;
			if (this._imports.ServiceTypes.TryGetValue(fullname, out serviceType)) return serviceType;

			if (this._symbols.ServiceTypes.TryGetValue(name, out serviceType)) return serviceType;
			if (this._imports.ServiceTypes.TryGetValue(name, out serviceType)) return serviceType;
			return null;
		}

		internal void ParseExecute(string name, string identifier, Metadata meta, string content)
		{
			// These locals hide the inputExp field, so execute blocks use their own "input" and
			// "output" patterns, each an identifier followed by optional metadata.
			Regex inputExp = new Regex(string.Format(
					"input{0}+(?<identifier>{1}){0}*(?<meta>{2})?", CommonEx.separators, CommonEx.identifier, CommonEx.meta),
				RegexOptions.Singleline
			);
			Regex outputExp = new Regex(string.Format(
					"output{0}+(?<identifier>{1}){0}*(?<meta>{2})?", CommonEx.separators, CommonEx.identifier, CommonEx.meta),
				RegexOptions.Singleline
			);
			var inputItem = inputExp.Matches(content);
			var outputItem = outputExp.Matches(content);
			// An execute service needs exactly one input directive and exactly one output
			// directive. These checks run before any use of index 0.
			if (inputItem.Count == 0) throw new ParserException("Undefined input data type in service {0}", identifier);
			if (inputItem.Count > 1) throw new ParserException("Too many input data type in service {0}", identifier);
			if (outputItem.Count == 0) throw new ParserException("Undefined output data type in service {0}", identifier);
			if (outputItem.Count > 1) throw new ParserException("Too many output data type in service {0}", identifier);

			string 	inputIdentifier = inputItem[0].Groups["identifier"].Value;
			string	inputMeta = inputItem[0].Groups["meta"].Value;
			MessageType inputMessageType = GetMessageType(inputIdentifier);
			if (inputMessageType == null) throw new ParserException("Unknown data type {0}, referred in service {1}", inputIdentifier, identifier);
			// ParseMeta receives a context label, the type name and the captured meta text, which
			// is empty when no metadata was written.
			var serviceInputItem = new ServiceInputItem("input", inputMessageType, ParseMeta("input data", inputIdentifier, inputMeta));	

			string 	outputIdentifier = outputItem[0].Groups["identifier"].Value;
			string	outputMeta = outputItem[0].Groups["meta"].Value;
			MessageType outputMessageType = GetMessageType(outputIdentifier);
			if (outputMessageType == null) throw new ParserException("Unknown data type {0} referred in service {1}", outputIdentifier, identifier);
			var serviceOutputItem = new ServiceOutputItem("output", outputMessageType, ParseMeta("output data", outputIdentifier, outputMeta));	

			// Stores the service under "Namespace.identifier", or under the bare identifier when
			// there is no namespace, and replaces any service already stored under that key.
			string serviceName = String.IsNullOrEmpty(Namespace) ? identifier : Namespace + "." + identifier;
			this._symbols.ServiceTypes[serviceName] = (
				new ServiceExecuteType(
					identifier,
					Namespace,
					serviceInputItem,
					serviceOutputItem,
					meta
				)
			);
		}

		internal void ParseQuery(string name, string identifier, Metadata meta, string content)
		{
			// A query needs exactly one input directive and exactly one data directive, and both
			// names must resolve to message types.
			var inputItem = inputExp.Matches(content);
			var serviceItem = serviceExp.Matches(content);
			if (inputItem.Count == 0) throw new ParserException("Undefined input type in service {0}", identifier);
			if (inputItem.Count > 1) throw new ParserException("Too many input type in service {0}", identifier);
			if (serviceItem.Count == 0) throw new ParserException("Undefined data type in service {0}", identifier);
			if (serviceItem.Count > 1) throw new ParserException("Too many data type in service {0}", identifier);

			string 	inputIdentifier = inputItem[0].Groups["identifier"].Value;
			MessageType inputMessageType = GetMessageType(inputIdentifier);
			if (inputMessageType == null) throw new ParserException("Unknown input type {0} referred in service {1}", inputIdentifier, identifier);
			
			string 	dataIdentifier = serviceItem[0].Groups["identifier"].Value;
			MessageType dataMessageType = GetMessageType(dataIdentifier);
			if (dataMessageType == null) throw new ParserException("Unknown data type {0} referred in service {1}", dataIdentifier, identifier);
			
			var serviceInputItem = new ServiceItem("input", inputMessageType, ParseMeta("query input", inputIdentifier, inputItem[0].Groups["meta"].Value));	
			var serviceDataItem = new ServiceItem("data", dataMessageType, ParseMeta("query data", dataIdentifier, serviceItem[0].Groups["meta"].Value));	
			
			string serviceName = String.IsNullOrEmpty(Namespace) ? identifier : Namespace + "." + identifier;
			// Each ServiceDataItem keeps the type name as written together with the item that
			// holds the resolved type.
			this._symbols.ServiceTypes[serviceName] = (
				new ServiceQueryType(
					identifier,
					Namespace,
					new ServiceDataItem(inputIdentifier, serviceInputItem),
					new ServiceDataItem(dataIdentifier, serviceDataItem),
					meta
				)
			);
		}

		internal void ParsePublish(string name, string identifier, Metadata meta, string content)
		{
			// A publish service needs exactly one data directive and takes no input.
			var serviceItem = serviceExp.Matches(content);
			if (serviceItem.Count == 0) throw new ParserException("Undefined data type in service {0}", identifier);
			if (serviceItem.Count > 1) throw new ParserException("Too many data type in service {0}", identifier);

			string 	dataIdentifier = serviceItem[0].Groups["identifier"].Value;
			MessageType dataMessageType = GetMessageType(dataIdentifier);
			if (dataMessageType == null) throw new ParserException("Unknown data type {0} referred in service {1}", dataIdentifier, identifier);
			
			var serviceDataItem = new ServiceItem("data", dataMessageType, ParseMeta("publish data", dataIdentifier, serviceItem[0].Groups["meta"].Value));	

			string serviceName = String.IsNullOrEmpty(Namespace) ? identifier : Namespace + "." + identifier;
			this._symbols.ServiceTypes[serviceName] = (
				new ServicePublishType(
					identifier,
					Namespace,
					new ServiceDataItem(dataIdentifier, serviceDataItem),
					meta
				)
			);
		}

		internal void ParseMessageset(string name, string identifier, Metadata meta, string content)
		{
			// The same single data directive rule applies as for publish.
			var serviceItem = serviceExp.Matches(content);
			if (serviceItem.Count == 0) throw new ParserException("Undefined data type in service {0}", identifier);
			if (serviceItem.Count > 1) throw new ParserException("Too many data type in service {0}", identifier);

			string 	dataIdentifier = serviceItem[0].Groups["identifier"].Value;
			MessageType dataMessageType = GetMessageType(dataIdentifier);
			if (dataMessageType == null) throw new ParserException("Unknown data type {0} referred in service {1}", dataIdentifier, identifier);
			
			var serviceDataItem = new ServiceItem("data", dataMessageType, ParseMeta("dataset data", dataIdentifier, serviceItem[0].Groups["meta"].Value));	

			// Keys and the partition are searched in the whole block body and checked against the
			// data message type, so their fields must belong to that type. Either result may be
			// null.
			var keyItems = ParseKey(identifier, dataIdentifier, content, dataMessageType);	
			var partitionItem = ParsePartition(identifier, dataIdentifier, content, dataMessageType);	
			
			string serviceName = String.IsNullOrEmpty(Namespace) ? identifier : Namespace + "." + identifier;
			this._symbols.ServiceTypes[serviceName] = (
				new ServiceMessagesetType(
					identifier,
					Namespace,
					new ServiceDataItem(dataIdentifier, serviceDataItem, keyItems, partitionItem),
					meta
				)
			);
		}
	}
}
