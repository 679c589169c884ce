/*
 * Shares collection definitions between processes through a "Definitions" collection in the
 * locator's internal scope. Each record is keyed on scope plus subject and partitioned by the
 * publishing source. The static constructor builds the record's message type and collection
 * definition once. Observed publishes definitions as serialized bytes into its own partition.
 * Aligned subscribes to the same collection, raises DefinitionAdded for each newly added record
 * and answers Get lookups by deserializing the stored bytes.
 */
using Lanrilin.Framework.ISC.Data.Collections.Structure;
using Lanrilin.Framework.ISC.Core.Host;
using Lanrilin.Framework.ISC.Data.Types;
using System;
using System.Linq;
using Lanrilin.Framework.ISC.Messaging.Locator;
using Lanrilin.Framework.ISC.Messaging.Runtime;

namespace Lanrilin.Framework.ISC.Data.Collections
{
	#region Collection for aligning metadata of observed/remote collections

	public class TypeAligner
	{
		public static MessageType Type { get; private set; }
		public static CollectionDefinition Definition { get; private set; }

		static TypeAligner()
		{
			// Type has a private setter and is only assigned here, so the check holds on the
			// single run of the static constructor.
			if (Type == null)
			{
				// Scope, Subject and Source are strings. The Definition field holds the byte form
				// produced by CollectionDefinition.Serialize.
				Type = new MessageType("AllTypes", "Locator", new SimpleField[] { new StringField("Scope", 1000), new StringField("Subject", 1000), new StringField("Source", 1000), new SimpleField("Definition", MessageFieldType.GetTypeByName("byte"), 64000) }, null);
				// The primary key is Scope plus Subject, and the partition is Source, so each
				// publisher owns its own slice of the records.
				ServiceMessagesetType setType = new ServiceMessagesetType("TypeManager", "UnitTests",
					new ServiceDataItem("AllTypes", new ServiceItem("data", Type), 
						new ServiceKeyItem[] { new ServiceKeyItem("primary", true, new SimpleField[] { Type.Fields.First(f => f.Name == "Scope"), Type.Fields.First(f => f.Name == "Subject") }, new FieldOrder[2]) },
					new ServicePartitionItem("partition", new SimpleField[] { Type.Fields.First(f => f.Name == "Source") })));
				Definition = new CollectionDefinition(setType);
			}
		}

		public class TypeAlignerEventArgs : EventArgs
		{
			public string Scope { get; private set; }
			public string Subject { get; private set; }
			public CollectionDefinition Definition { get; private set; }
			public TypeAlignerEventArgs(string scope, string subject, CollectionDefinition definition)
			{
				Scope = scope;
				Subject = subject;
				Definition = definition;
			}
		}

		public class Observed
		{
			private string _source;
			private ObservedSet<Message> _observed;

			public Observed()
			{
				// Combines the node name with the hash of a fresh GUID, so each Observed instance
				// normally publishes under its own Source partition.
				_source = string.Format("{0}_{1}", Hosting.NetworkNodeName, System.Guid.NewGuid().GetHashCode());
				_observed = new ObservedSet<Message>(Definition, Locator.InternalScope, "Definitions", new string[] { "Source" }, ServiceBehavior.Exclusive, endpoints: (Messaging.EndpointAddress[])null);
			}

			public void Start()
			{
				_observed.Start();
			}

			public void Shutdown(int timeout, bool waitForCompletion = true)
			{
				_observed.Shutdown(timeout, waitForCompletion);
			}

			/// <summary>
			/// The record carries this instance's Source, so it lands in the partition this
			/// instance serves. The definition travels as bytes for Aligned to deserialize.
			/// </summary>
			public void Add(string scope, string subject, CollectionDefinition definition)
			{
				Message signal = new Message(Type);
				signal["Scope"].SetString(scope);
				signal["Subject"].SetString(subject);
				signal["Source"].SetString(_source);
				signal["Definition"].SetByteArray(definition.Serialize());
				_observed.Set(signal);
			}
		}

		public class Aligned
		{
			private AlignedSet<Message> _aligned;

			public event EventHandler<TypeAlignerEventArgs> DefinitionAdded;

			/// <summary>
			/// Only additions raise DefinitionAdded; updates and removals are ignored. The
			/// definition is rebuilt from the record's bytes.
			/// </summary>
			private void HandleCollectionChanged(object sender, LocalCollectionChangedEventArgs<Message> e)
			{
				if (e.Operation != LocalCollectionOperations.Add) return;
				string scope = e.NewItem["Scope"].GetString();
				string subject = e.NewItem["Subject"].GetString();
				CollectionDefinition definition = new CollectionDefinition();
				definition.Deserialize(e.NewItem["Definition"].GetByteArray());
				if (DefinitionAdded != null) DefinitionAdded(this, new TypeAlignerEventArgs(scope, subject, definition));
			}

			public Aligned()
			{
				_aligned = new AlignedSet<Message>(Definition, Locator.InternalScope, "Definitions");
				_aligned.CollectionChanged += HandleCollectionChanged;
			}

			public void Connect()
			{
				_aligned.Connect();
			}

			public void Disconnect()
			{
				_aligned.Disconnect();
			}

			/// <summary>
			/// The request carries only the key fields. The pre-built result is replaced by
			/// TryGetItem's out value, and null is returned when no record matches.
			/// </summary>
			public CollectionDefinition Get(string scope, string subject)
			{
				Message request = new Message(Type);
				request["Scope"].SetString(scope);
				request["Subject"].SetString(subject);
				Message result = new Message(Type);
				if (!_aligned.TryGetItem(request, out result)) return null;
				CollectionDefinition definition = new CollectionDefinition();
				definition.Deserialize(result["Definition"].GetByteArray());
				return definition;
			}
		}
	}

	#endregion
}
