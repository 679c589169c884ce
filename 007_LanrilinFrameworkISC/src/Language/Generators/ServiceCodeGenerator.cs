/*
 * Builds CodeDOM class declarations for messaging services defined in the interface language, one
 * public sealed outer class per service, named after the service, holding public sealed nested
 * classes that derive from the framework's generic runtime types. Four GenerateService overloads
 * are chosen at compile time by the service's static type: execute, query, publish and message-set
 * services. Each nested class gets only constructors, which forward their parameters to a base
 * constructor, sometimes adding a fresh message instance or the outer class's static Definition.
 * For message-set services, a static constructor fills Definition with fields, keys and partition
 * data, and every nested set class reads that field.
 */
using System.CodeDom;
using System.Collections.Generic;
using System.Reflection;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Data.Types;
using Lanrilin.Framework.ISC.Data.Collections.Structure;
using Lanrilin.Framework.ISC.Messaging.Runtime;
using Lanrilin.Framework.ISC.Data.Collections;

namespace Lanrilin.Framework.ISC.Language.Generators
{
	/// <summary>
	/// Each overload hands back a CodeTypeDeclaration but does not add it to the namespace passed
	/// in, so the caller must attach it to a CodeNamespace before code is emitted.
	/// </summary>
	public class ServiceCodeGenerator : TypeCodeGenerator
	{
    	/// <summary>
    	/// Builds the nested "Requester" class for an execute service, typed by the service's input
    	/// and output message types.
    	/// </summary>
    	private static CodeTypeMember GenerateRequester (ServiceExecuteType service)
    	{
      		var request = new CodeTypeDeclaration ("Requester");
      		request.TypeAttributes = TypeAttributes.Public | TypeAttributes.Sealed;
      		// The generic base is written as raw text from the two FullName values, so the emitted
      		// base is exactly "Requester<InputFullName,OutputFullName>" and must resolve in the
      		// generated file's usings and namespace.
      		request.BaseTypes.Add ("Requester<" + service.InputData.MessageType.FullName + "," + service.OutputData.MessageType.FullName + ">");

      		var ctor = new CodeConstructor ();
      		ctor.Attributes = MemberAttributes.Public;
      		// Parameter order of the generated constructor: scope, subject, family, context.
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "scope"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "subject"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "family"));
			ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (Core.Threading.IDispatchingContext), "context"));
      		// Base arguments render as plain identifiers, so their order must match the base
      		// constructor's own signature, not the order of the generated parameters.
      		ctor.BaseConstructorArgs.Add (new CodeArgumentReferenceExpression ("scope"));
      		ctor.BaseConstructorArgs.Add (new CodeArgumentReferenceExpression ("subject"));
      		// A new instance of the output message type is inserted as the third base argument,
      		// between subject and family; the output type therefore needs a public parameterless
      		// constructor in the generated code.
      		ctor.BaseConstructorArgs.Add (new CodeObjectCreateExpression (service.OutputData.MessageType.FullName));
      		ctor.BaseConstructorArgs.Add (new CodeArgumentReferenceExpression ("family"));
			ctor.BaseConstructorArgs.Add (new CodeArgumentReferenceExpression ("context"));
      		request.Members.Add (ctor);

      		return request;
    	}

    	/// <summary>
    	/// Builds the nested "Executor" class for an execute service, the counterpart of Requester,
    	/// deriving from the Executor base with the same input and output type arguments.
    	/// </summary>
    	private static CodeTypeMember GenerateExecutor (ServiceExecuteType service)
    	{
      		var executor = new CodeTypeDeclaration ("Executor");
      		executor.TypeAttributes = TypeAttributes.Public | TypeAttributes.Sealed;
      		executor.BaseTypes.Add ("Executor<" + service.InputData.MessageType.FullName + "," + service.OutputData.MessageType.FullName + ">");

      		var ctor = new CodeConstructor ();
      		ctor.Attributes = MemberAttributes.Public;
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "scope"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "subject"));
      		// Unlike Requester, the executor also takes a ServiceBehavior and an array of endpoint
      		// addresses, giving six parameters in all.
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (ServiceBehavior), "behavior"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (Messaging.EndpointAddress[]), "endpoints"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "family"));
			ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (Core.Threading.IDispatchingContext), "context"));
      		ctor.BaseConstructorArgs.Add (new CodeArgumentReferenceExpression ("scope"));
      		ctor.BaseConstructorArgs.Add (new CodeArgumentReferenceExpression ("subject"));
      		// Here the fresh instance is of the input message type, the mirror of Requester, which
      		// creates an output instance; it is inserted third, ahead of behavior, endpoints,
      		// family and context.
      		ctor.BaseConstructorArgs.Add (new CodeObjectCreateExpression (service.InputData.MessageType.FullName));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("behavior"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("endpoints"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("family"));
			ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("context"));
      		executor.Members.Add (ctor);

      		return executor;
    	}

    	/// <summary>
    	/// Execute-service overload: an outer class named after the service holding Requester first
    	/// and Executor second, in the order they are added to Members.
    	/// </summary>
    	public CodeTypeDeclaration GenerateService (CodeNamespace ns, ServiceExecuteType service)
    	{
      		var obj = new CodeTypeDeclaration (service.Name);
      		obj.TypeAttributes = TypeAttributes.Public | TypeAttributes.Sealed;
      		obj.Members.Add (GenerateRequester (service));
      		obj.Members.Add (GenerateExecutor (service));
      		return obj;
    	}

		/// <summary>
		/// Builds the nested "QueryClient" class for a query service, typed by the input item's
		/// message type and the data item's message type.
		/// </summary>
		private static CodeTypeMember GenerateQueryClient (ServiceQueryType service)
		{
      		var requester = new CodeTypeDeclaration ("QueryClient");
      		requester.TypeAttributes = TypeAttributes.Public | TypeAttributes.Sealed;
      		requester.BaseTypes.Add ("QueryClient<" + service.Input.Item.MessageType.FullName + "," + service.Data.Item.MessageType.FullName + ">");

      		var ctor = new CodeConstructor ();
      		ctor.Attributes = MemberAttributes.Public;
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "scope"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "subject"));
      		// Query clients also take a string array of partitions after scope and subject.
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string[]), "partitions"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "family"));
			ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (Core.Threading.IDispatchingContext), "context"));
      		ctor.BaseConstructorArgs.Add (new CodeArgumentReferenceExpression ("scope"));
      		ctor.BaseConstructorArgs.Add (new CodeArgumentReferenceExpression ("subject"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("partitions"));
      		// A fresh data-item message instance is passed fourth, after partitions; with this,
      		// the five parameters become six base arguments.
      		ctor.BaseConstructorArgs.Add (new CodeObjectCreateExpression (service.Data.Item.MessageType.FullName));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("family"));
			ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("context"));
      		requester.Members.Add (ctor);

      		return requester;
    	}

    	/// <summary>
    	/// Builds the nested "QueryService" class, which takes behavior and endpoints like Executor
    	/// but, unlike QueryClient, creates no message instance.
    	/// </summary>
    	private static CodeTypeMember GenerateQueryService (ServiceQueryType service)
    	{
      		var listener = new CodeTypeDeclaration ("QueryService");
      		listener.TypeAttributes = TypeAttributes.Public | TypeAttributes.Sealed;
      		listener.BaseTypes.Add ("QueryService<" + service.Input.Item.MessageType.FullName + "," + service.Data.Item.MessageType.FullName + ">");

      		var ctor = new CodeConstructor ();
      		ctor.Attributes = MemberAttributes.Public;
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "scope"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "subject"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string[]), "partitions"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (ServiceBehavior), "behavior"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (Messaging.EndpointAddress[]), "endpoints"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "family"));
			ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (Core.Threading.IDispatchingContext), "context"));
      		// All seven parameters are forwarded in their declared order: scope, subject,
      		// partitions, behavior, endpoints, family, context.
      		ctor.BaseConstructorArgs.Add (new CodeArgumentReferenceExpression ("scope"));
      		ctor.BaseConstructorArgs.Add (new CodeArgumentReferenceExpression ("subject"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("partitions"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("behavior"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("endpoints"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("family"));
			ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("context"));
      		listener.Members.Add (ctor);

      		return listener;
    	}

		/// <summary>
		/// Query-service overload: an outer class holding QueryClient and then QueryService.
		/// </summary>
		public CodeTypeDeclaration GenerateService (CodeNamespace ns, ServiceQueryType service)
		{
      		var obj = new CodeTypeDeclaration (service.Name);
      		obj.TypeAttributes = TypeAttributes.Public | TypeAttributes.Sealed;
      		obj.Members.Add (GenerateQueryClient (service));
      		obj.Members.Add (GenerateQueryService (service));
      		return obj;
		}
    
    	/// <summary>
    	/// Builds the nested "Publisher" class for a publish service, with a single type argument
    	/// taken from the data item's message type.
    	/// </summary>
    	private static CodeTypeMember GeneratePublisher (ServicePublishType service)
    	{
      		var publisher = new CodeTypeDeclaration ("Publisher");
      		publisher.TypeAttributes = TypeAttributes.Public | TypeAttributes.Sealed;
      		// Only one message type is involved, since a publish service is described by its data
      		// item alone, with no separate input.
      		publisher.BaseTypes.Add ("Publisher<" + service.Data.Item.MessageType.FullName + ">");

      		var ctor = new CodeConstructor ();
      		ctor.Attributes = MemberAttributes.Public;
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "scope"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "subject"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string[]), "partitions"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (ServiceBehavior), "behavior"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (Messaging.EndpointAddress[]), "endpoints"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "family"));
			ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (Core.Threading.IDispatchingContext), "context"));
			// Parameters pass straight through in order, and no message instance is created,
			// unlike the Subscriber built below.
			ctor.BaseConstructorArgs.Add (new CodeArgumentReferenceExpression ("scope"));
      		ctor.BaseConstructorArgs.Add (new CodeArgumentReferenceExpression ("subject"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("partitions"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("behavior"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("endpoints"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("family"));
			ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("context"));
      		publisher.Members.Add (ctor);

      		return publisher;
    	}
    
    	/// <summary>
    	/// Builds the nested "Subscriber" class: no behavior or endpoints are taken, and a fresh
    	/// data-item instance is supplied to the base instead.
    	/// </summary>
    	private static CodeTypeMember GenerateSubscriber (ServicePublishType service)
    	{
      		var subscriber = new CodeTypeDeclaration ("Subscriber");
      		subscriber.TypeAttributes = TypeAttributes.Public | TypeAttributes.Sealed;
      		subscriber.BaseTypes.Add ("Subscriber<" + service.Data.Item.MessageType.FullName + ">");

      		var ctor = new CodeConstructor ();
      		ctor.Attributes = MemberAttributes.Public;
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "scope"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "subject"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string[]), "partitions"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "family"));
			ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (Core.Threading.IDispatchingContext), "context"));
			ctor.BaseConstructorArgs.Add (new CodeArgumentReferenceExpression ("scope"));
      		ctor.BaseConstructorArgs.Add (new CodeArgumentReferenceExpression ("subject"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("partitions"));
      		// The new data-item instance goes fourth, after partitions and before family, the same
      		// slot the QueryClient uses.
      		ctor.BaseConstructorArgs.Add (new CodeObjectCreateExpression (service.Data.Item.MessageType.FullName));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("family"));
			ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("context"));
      		subscriber.Members.Add (ctor);

      		return subscriber;
    	}
    
    	/// <summary>
    	/// Publish-service overload: an outer class holding Publisher and then Subscriber.
    	/// </summary>
    	public CodeTypeDeclaration GenerateService (CodeNamespace ns, ServicePublishType service)
    	{
      		var obj = new CodeTypeDeclaration (service.Name);
      		obj.TypeAttributes = TypeAttributes.Public | TypeAttributes.Sealed;
      		obj.Members.Add (GeneratePublisher (service));
      		obj.Members.Add (GenerateSubscriber (service));
      		return obj;
    	}
    
    	/// <summary>
    	/// Builds the nested "Local" class, deriving from RemotableSet of the data-item type, with
    	/// two constructor overloads.
    	/// </summary>
    	private static CodeTypeMember GenerateLocalSet (ServiceMessagesetType service)
    	{
      		var localClass = new CodeTypeDeclaration ("Local");
      		localClass.TypeAttributes = TypeAttributes.Public | TypeAttributes.Sealed;
      		// Every set class built for a message-set service, this one included, uses the
      		// data-item message type as its only type argument.
      		localClass.BaseTypes.Add ("RemotableSet<" + service.Data.Item.MessageType.FullName + ">");

      		var ctor = new CodeConstructor ();
      		ctor.Attributes = MemberAttributes.Public;
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "storageType"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "storageIdentifier"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (bool), "clearStorage"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "family"));
			ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (Core.Threading.IDispatchingContext), "context"));
      		// The first base argument is the outer class's static Definition, referenced by the
      		// service's simple name; C# runs the outer class's static constructor before that
      		// field is first read, so Definition is filled before it reaches the base constructor.
      		ctor.BaseConstructorArgs.Add (new CodeFieldReferenceExpression (new CodeTypeReferenceExpression (service.Name), "Definition"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("storageType"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("storageIdentifier"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("clearStorage"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("family"));
			ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("context"));
      		localClass.Members.Add (ctor);

      		// The second overload takes only a MessageSet of the same item type, named master, and
      		// passes it on as the single base argument; it needs no Definition, storage or
      		// context.
      		ctor = new CodeConstructor ();
      		ctor.Attributes = MemberAttributes.Public;
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression ("MessageSet<" + service.Data.Item.MessageType.FullName + ">", "master"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("master"));
      		localClass.Members.Add (ctor);

      		return localClass;
    	}
    
    	/// <summary>
    	/// Builds the nested "Aligned" class on AlignedSet: one overload for standalone storage and
    	/// one that wraps a master set.
    	/// </summary>
    	private static CodeTypeMember GenerateAlignedSet (ServiceMessagesetType service)
    	{
      		var alignedClass = new CodeTypeDeclaration ("Aligned");
      		alignedClass.TypeAttributes = TypeAttributes.Public | TypeAttributes.Sealed;
      		alignedClass.BaseTypes.Add ("AlignedSet<" + service.Data.Item.MessageType.FullName + ">");

      		var ctor = new CodeConstructor ();
      		ctor.Attributes = MemberAttributes.Public;
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "scope"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "subject"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string[]), "partitions"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "storageType"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "storageIdentifier"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (bool), "clearStorage"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "family"));
			ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (Core.Threading.IDispatchingContext), "context"));
      		// The storage overload passes Definition first, then scope, subject, partitions, the
      		// three storage settings, family and context, nine base arguments from eight
      		// parameters.
      		ctor.BaseConstructorArgs.Add (new CodeFieldReferenceExpression (new CodeTypeReferenceExpression (service.Name), "Definition"));
      		ctor.BaseConstructorArgs.Add (new CodeArgumentReferenceExpression ("scope"));
      		ctor.BaseConstructorArgs.Add (new CodeArgumentReferenceExpression ("subject"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("partitions"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("storageType"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("storageIdentifier"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("clearStorage"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("family"));
			ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("context"));
      		alignedClass.Members.Add (ctor);

      		// The master overload adds scope, subject and partitions after master but has no
      		// storage, family or context parameters.
      		ctor = new CodeConstructor ();
      		ctor.Attributes = MemberAttributes.Public;
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression ("MessageSet<" + service.Data.Item.MessageType.FullName + ">", "master"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "scope"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "subject"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string[]), "partitions"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("master"));
      		ctor.BaseConstructorArgs.Add (new CodeArgumentReferenceExpression ("scope"));
      		ctor.BaseConstructorArgs.Add (new CodeArgumentReferenceExpression ("subject"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("partitions"));
      		alignedClass.Members.Add (ctor);

      		return alignedClass;
    	}
    
    	/// <summary>
    	/// Builds the nested "Observed" class on ObservedSet with three constructors; the first two
    	/// differ only in the type of their endpoints parameter, which is what lets them coexist as
    	/// overloads.
    	/// </summary>
    	private static CodeTypeMember GenerateObservedSet (ServiceMessagesetType service)
    	{
      		var observedClass = new CodeTypeDeclaration ("Observed");
      		observedClass.TypeAttributes = TypeAttributes.Public | TypeAttributes.Sealed;
      		observedClass.BaseTypes.Add ("ObservedSet<" + service.Data.Item.MessageType.FullName + ">");

      		// First overload: endpoints arrive as a Dictionary mapping each ServiceInterface to
      		// its address array.
      		var ctor = new CodeConstructor ();
      		ctor.Attributes = MemberAttributes.Public;
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "scope"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "subject"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string[]), "partitions"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (ServiceBehavior), "behavior"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "storageType"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "storageIdentifier"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (bool), "clearStorage"));
      		// The dictionary type is taken from the generator's own referenced assemblies via
      		// typeof, so the emitted name is fully qualified.
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (Dictionary <ServiceInterface, Messaging.EndpointAddress[]>), "endpoints"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "family"));
			ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (Core.Threading.IDispatchingContext), "context"));
			ctor.BaseConstructorArgs.Add (new CodeFieldReferenceExpression (new CodeTypeReferenceExpression (service.Name), "Definition"));
      		ctor.BaseConstructorArgs.Add (new CodeArgumentReferenceExpression ("scope"));
      		ctor.BaseConstructorArgs.Add (new CodeArgumentReferenceExpression ("subject"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("partitions"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("behavior"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("storageType"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("storageIdentifier"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("clearStorage"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("endpoints"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("family"));
			ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("context"));
      		observedClass.Members.Add (ctor);

      		// Second overload: the same ten parameters in the same order, except that endpoints is
      		// a flat EndpointAddress array; a call site chooses between the two by the static type
      		// of the endpoints argument.
      		ctor = new CodeConstructor ();
      		ctor.Attributes = MemberAttributes.Public;
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "scope"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "subject"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string[]), "partitions"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (ServiceBehavior), "behavior"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "storageType"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "storageIdentifier"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (bool), "clearStorage"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (Messaging.EndpointAddress[]), "endpoints"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "family"));
			ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (Core.Threading.IDispatchingContext), "context"));
			ctor.BaseConstructorArgs.Add (new CodeFieldReferenceExpression (new CodeTypeReferenceExpression (service.Name), "Definition"));
      		ctor.BaseConstructorArgs.Add (new CodeArgumentReferenceExpression ("scope"));
      		ctor.BaseConstructorArgs.Add (new CodeArgumentReferenceExpression ("subject"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("partitions"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("behavior"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("storageType"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("storageIdentifier"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("clearStorage"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("endpoints"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("family"));
			ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("context"));
      		observedClass.Members.Add (ctor);

      		// Third overload wraps a master set and takes scope, subject, partitions, behavior and
      		// dictionary endpoints; it has no storage settings, family or context and does not
      		// reference Definition.
      		ctor = new CodeConstructor ();
      		ctor.Attributes = MemberAttributes.Public;
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression ("MessageSet<" + service.Data.Item.MessageType.FullName + ">", "master"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "scope"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "subject"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string[]), "partitions"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (ServiceBehavior), "behavior"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (Dictionary <ServiceInterface, Messaging.EndpointAddress[]>), "endpoints"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("master"));
      		ctor.BaseConstructorArgs.Add (new CodeArgumentReferenceExpression ("scope"));
      		ctor.BaseConstructorArgs.Add (new CodeArgumentReferenceExpression ("subject"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("partitions"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("behavior"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("endpoints"));
      		observedClass.Members.Add (ctor);

      		return observedClass;
    	}
    
    	/// <summary>
    	/// Builds the nested "SharedObserved" class on SharedObservedSet, shaped like Observed but
    	/// with no ServiceBehavior parameter in any of its three constructors.
    	/// </summary>
    	private static CodeTypeMember GenerateSharedObservedSet (ServiceMessagesetType service)
    	{
      		var sharedObservedClass = new CodeTypeDeclaration ("SharedObserved");
      		sharedObservedClass.TypeAttributes = TypeAttributes.Public | TypeAttributes.Sealed;
      		sharedObservedClass.BaseTypes.Add ("SharedObservedSet<" + service.Data.Item.MessageType.FullName + ">");

      		// First overload: storage settings plus endpoints keyed by ServiceInterface, forwarded
      		// after Definition.
      		var ctor = new CodeConstructor ();
      		ctor.Attributes = MemberAttributes.Public;
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "scope"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "subject"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string[]), "partitions"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "storageType"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "storageIdentifier"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (bool), "clearStorage"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (Dictionary <ServiceInterface, Messaging.EndpointAddress[]>), "endpoints"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "family"));
			ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (Core.Threading.IDispatchingContext), "context"));
			ctor.BaseConstructorArgs.Add (new CodeFieldReferenceExpression (new CodeTypeReferenceExpression (service.Name), "Definition"));
      		ctor.BaseConstructorArgs.Add (new CodeArgumentReferenceExpression ("scope"));
      		ctor.BaseConstructorArgs.Add (new CodeArgumentReferenceExpression ("subject"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("partitions"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("storageType"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("storageIdentifier"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("clearStorage"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("endpoints"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("family"));
			ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("context"));
      		sharedObservedClass.Members.Add (ctor);

      		// Second overload: identical except for a flat endpoint address array, again
      		// distinguished from the first only by the endpoints type.
      		ctor = new CodeConstructor ();
      		ctor.Attributes = MemberAttributes.Public;
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "scope"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "subject"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string[]), "partitions"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "storageType"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "storageIdentifier"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (bool), "clearStorage"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (Messaging.EndpointAddress[]), "endpoints"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "family"));
			ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (Core.Threading.IDispatchingContext), "context"));
			ctor.BaseConstructorArgs.Add (new CodeFieldReferenceExpression (new CodeTypeReferenceExpression (service.Name), "Definition"));
      		ctor.BaseConstructorArgs.Add (new CodeArgumentReferenceExpression ("scope"));
      		ctor.BaseConstructorArgs.Add (new CodeArgumentReferenceExpression ("subject"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("partitions"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("storageType"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("storageIdentifier"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("clearStorage"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("endpoints"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("family"));
			ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("context"));
      		sharedObservedClass.Members.Add (ctor);

      		// Master overload: master, scope, subject, partitions and dictionary endpoints,
      		// forwarded in that order.
      		ctor = new CodeConstructor ();
      		ctor.Attributes = MemberAttributes.Public;
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression ("MessageSet<" + service.Data.Item.MessageType.FullName + ">", "master"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "scope"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "subject"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string[]), "partitions"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (Dictionary <ServiceInterface, Messaging.EndpointAddress[]>), "endpoints"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("master"));
      		ctor.BaseConstructorArgs.Add (new CodeArgumentReferenceExpression ("scope"));
      		ctor.BaseConstructorArgs.Add (new CodeArgumentReferenceExpression ("subject"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("partitions"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("endpoints"));
      		sharedObservedClass.Members.Add (ctor);

      		return sharedObservedClass;
    	}

		/// <summary>
		/// Builds the nested "Remote" class on CollectionRemote, which gets both the static
		/// Definition and a fresh data-item instance but takes no storage or endpoint parameters.
		/// </summary>
		private static CodeTypeMember GenerateRemote (ServiceMessagesetType service)
		{
      		var remoteClass = new CodeTypeDeclaration ("Remote");
      		remoteClass.TypeAttributes = TypeAttributes.Public | TypeAttributes.Sealed;
			remoteClass.BaseTypes.Add ("CollectionRemote<" + service.Data.Item.MessageType.FullName + ">");

      		var ctor = new CodeConstructor ();
      		ctor.Attributes = MemberAttributes.Public;
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "scope"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "subject"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string[]), "partitions"));
      		ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (string), "family"));
			ctor.Parameters.Add (new CodeParameterDeclarationExpression (typeof (Core.Threading.IDispatchingContext), "context"));
      		// Definition comes first, as with the other set classes that reference it; the static
      		// constructor rule described for Local applies here too.
      		ctor.BaseConstructorArgs.Add (new CodeFieldReferenceExpression (new CodeTypeReferenceExpression (service.Name), "Definition"));
      		ctor.BaseConstructorArgs.Add (new CodeArgumentReferenceExpression ("scope"));
      		ctor.BaseConstructorArgs.Add (new CodeArgumentReferenceExpression ("subject"));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("partitions"));
      		// The new item instance is fifth, after partitions and before family.
      		ctor.BaseConstructorArgs.Add (new CodeObjectCreateExpression (service.Data.Item.MessageType.FullName));
      		ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("family"));
			ctor.BaseConstructorArgs.Add (new CodeVariableReferenceExpression ("context"));
			remoteClass.Members.Add (ctor);

			return remoteClass;
		}
    
    	/// <summary>
    	/// Appends to the given statement collection an assignment of the definition's Fields,
    	/// computed when the generated code runs rather than during generation.
    	/// </summary>
    	private void GenerateFieldsDefinition (MessageType mt, CodeFieldReferenceExpression storageDefinition, CodeStatementCollection code, CodeTypeDeclaration obj)
    	{
      		// The emitted expression reads ISCContext.Repository, a static member reference, in
      		// the generated code.
      		var context	= new CodeFieldReferenceExpression (new CodeTypeReferenceExpression (typeof (ISCContext)), "Repository");
      		var msgType	= new CodeMethodInvokeExpression (context, "GetMessageType", new CodePrimitiveExpression (mt.FullName));
      		// Emits Definition.Fields =
      		// ISCContext.Repository.GetMessageType("<FullName>").GetFieldsDefinition(); the
      		// message type is looked up by its full-name string when the generated static
      		// constructor runs.
      		code.Add (new CodeAssignStatement (new CodeFieldReferenceExpression (storageDefinition, "Fields"), new CodeMethodInvokeExpression (msgType, "GetFieldsDefinition")));
    	}

    	/// <summary>
    	/// Emits one KeyDefinition construction and assignment per key, in array order, into the
    	/// given statement collection.
    	/// </summary>
    	private void GenerateKeysDefinition (ServiceKeyItem[] keys, CodeFieldReferenceExpression storageDefinition, CodeStatementCollection code)
    	{
      		// With null keys nothing is emitted, so neither PrimaryKey nor any Indexes entry is
      		// assigned in the generated code.
      		if (keys == null) return;
      		for (int i1 = 0, l1 = keys.Length; i1 < l1; i1++) {
		  		// Starts with an empty argument list; the name, the unique flag and then one
		  		// Segment per field are appended as constructor arguments in that order.
		  		var key	= new CodeObjectCreateExpression (typeof (Data.Structure.KeyDefinition), new CodeExpression[] {});
		  		key.Parameters.Add (new CodePrimitiveExpression(keys[i1].Name));
		  		key.Parameters.Add (new CodePrimitiveExpression(keys[i1].Unique));

		  		// Fields and Orders are read with the same index, so each key needs at least as
		  		// many Orders entries as Fields. For example, a key with fields A and B and orders
		  		// X and Y yields new Segment(new FieldDefinition("A", typeof(TA)), FieldOrder.X)
		  		// and then the same for B and Y, where TA is the type GetFieldType returns for A.
		  		for (int i2 = 0, l2 = keys[i1].Fields.Length; i2 < l2; i2++)
			    	key.Parameters.Add (new CodeObjectCreateExpression (typeof (Lanrilin.Framework.ISC.Data.Structure.KeyDefinition.Segment),
			      								new CodeObjectCreateExpression (typeof (Data.Structure.FieldDefinition), new CodePrimitiveExpression (keys[i1].Fields[i2].Name), new CodeTypeOfExpression (GetFieldType (keys[i1].Fields[i2]))), 
			      								new CodeFieldReferenceExpression (new CodeTypeReferenceExpression (typeof (FieldOrder)), keys[i1].Orders[i2].ToString ())));

		  		// A key whose name equals KeyDefinition.PrimaryKeyName becomes
		  		// Definition.PrimaryKey, and any other becomes Definition.Indexes["name"]. Two
		  		// keys with the same name emit two assignments to the same target, and the later
		  		// one runs last.
		  		if (keys[i1].Name == Data.Structure.KeyDefinition.PrimaryKeyName) code.Add (new CodeAssignStatement (new CodeFieldReferenceExpression (storageDefinition, "PrimaryKey"), key)); else code.Add (new CodeAssignStatement (new CodeIndexerExpression (new CodeFieldReferenceExpression (storageDefinition, "Indexes"), new CodePrimitiveExpression (keys[i1].Name)), key));
      		}
    	}
    
    	/// <summary>
    	/// Emits the assignment of Definition.Partition from the partition's fields, if one is
    	/// defined.
    	/// </summary>
    	private void GeneratePartitionDefinition (ServicePartitionItem partition, CodeFieldReferenceExpression storageDefinition, CodeStatementCollection code)
    	{
      		// With no partition nothing is emitted, and Partition is left as the fresh
      		// CollectionDefinition had it.
      		if (partition == null) return;

		  		// The PartitionDefinition constructor takes one FieldDefinition argument per
		  		// partition field, each built from the field name and typeof of the type
		  		// GetFieldType yields.
		  		var def	= new CodeObjectCreateExpression (typeof (Data.Structure.PartitionDefinition), new CodeExpression[] {});
      		for (int i = 0, l = partition.Fields.Length; i < l; i++)
			    	def.Parameters.Add (new CodeObjectCreateExpression (typeof (Data.Structure.FieldDefinition), new CodePrimitiveExpression (partition.Fields[i].Name), new CodeTypeOfExpression (GetFieldType (partition.Fields[i]))));

		  		// Appended after the key statements because the callers run in that order within
		  		// the same block.
		  		code.Add (new CodeAssignStatement (new CodeFieldReferenceExpression (storageDefinition, "Partition"), def));
    	}

    	/// <summary>
    	/// Message-set overload: builds the outer class with its static Definition field, a static
    	/// constructor that fills it, and the five nested set classes.
    	/// </summary>
    	public CodeTypeDeclaration GenerateService (CodeNamespace ns, ServiceMessagesetType service)
    	{
      		var obj = new CodeTypeDeclaration(service.Name);
      		obj.TypeAttributes = TypeAttributes.Public | TypeAttributes.Sealed;

      		// Definition is emitted as a public static field of type CollectionDefinition, and all
      		// five nested classes read it.
      		var dfn = new CodeMemberField (typeof (CollectionDefinition), "Definition");
      		dfn.Attributes = MemberAttributes.Public | MemberAttributes.Static | MemberAttributes.Final;
      		obj.Members.Add (dfn);

      		// CodeTypeConstructor emits a static constructor, which C# runs once before the type's
      		// static members are first used.
      		var ctor	= new CodeTypeConstructor ();
      		var fLink	= new CodeFieldReferenceExpression (new CodeTypeReferenceExpression (service.Name), "Definition");
			// The null check keeps the block from rebuilding Definition if it has already been
			// assigned.
			var cIf		= new CodeConditionStatement (new CodeBinaryOperatorExpression (fLink, CodeBinaryOperatorType.IdentityEquality, new CodePrimitiveExpression (null)));
		  	// Inside the block, a new CollectionDefinition is created first so that the later
		  	// statements have an object to set properties on.
		  	cIf.TrueStatements.Add (new CodeAssignStatement (fLink, new CodeObjectCreateExpression (typeof (Data.Collections.Structure.CollectionDefinition))));
		  	// The Identifier is the service name as a string literal, the same text used for the
		  	// class name.
		  	cIf.TrueStatements.Add (new CodeAssignStatement (new CodeFieldReferenceExpression (fLink, "Identifier"), new CodePrimitiveExpression (service.Name)));
		  	
		  	// cIf is attached to the static constructor before its body is complete; since the
		  	// collection is held by reference, the statements appended below still end up inside
		  	// the if block.
		  	ctor.Statements.Add (cIf);
		  	// Order of the block: create, Identifier, Fields, then PrimaryKey or Indexes entries,
		  	// then Partition.
		  	GenerateFieldsDefinition (service.Data.Item.MessageType, fLink, cIf.TrueStatements, obj);
		  	GenerateKeysDefinition (service.Data.Keys, fLink, cIf.TrueStatements);
		  	GeneratePartitionDefinition (service.Data.Partition, fLink, cIf.TrueStatements);

		  	// The static constructor is added ahead of the nested classes Local, Aligned,
		  	// Observed, SharedObserved and Remote, in that member order.
		  	obj.Members.Add (ctor);
		  	obj.Members.Add (GenerateLocalSet (service));
		  	obj.Members.Add (GenerateAlignedSet (service));
      		obj.Members.Add (GenerateObservedSet (service));
      		obj.Members.Add (GenerateSharedObservedSet (service));
		  	obj.Members.Add (GenerateRemote (service));
		  	return obj;
    	}
  	}
}
