/*
 * Interprets a tokenized Viz engine command stream: Parse groups tokens between BOL and EOL
 * markers into sentences, and Execute replays them in order against a VizEngineContext. Each
 * sentence reads its first token as an object path, its second as a verb and the rest as one
 * space-joined argument. The object path is tokenized again by a nested lexer into a chain of
 * VizObject instances linked through Parent, and the verb comes from a static name-to-factory
 * table. A verb acts on the context only when the innermost object has the type it expects and a
 * required argument is present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Lanrilin.Magma.Playout.Core.GraphicServers.Interpreter.Implementations
{
    /// <summary>
    /// Parse and Execute share _sentences, so Execute runs only what the latest Parse produced.
    /// </summary>
    class VizEngineParser
    {
        // ================================================================================================
        // Public members
        // ================================================================================================

        public void Parse(List<Token<VizEngineCommandTokenType>> tokens)
        {
            // Clearing first means a null or empty token list leaves nothing to execute.
            _sentences.Clear();

            if (tokens == null || tokens.Count == 0)
                return;

            Sentence currentSentence = null;
            foreach (var token in tokens)
            {
                // A BOL starts a fresh sentence and drops any open one that never saw EOL; tokens
                // before the first BOL or after an EOL find currentSentence null and are lost, and
                // types not listed here are ignored.
                switch (token.Type)
                {
                    case VizEngineCommandTokenType.BOL:
                        currentSentence = new Sentence();
                        break;

                    case VizEngineCommandTokenType.EOL:
                        if (currentSentence != null)
                        {
                            _sentences.Add(currentSentence);
                            currentSentence = null;
                        }
                        break;

                    // Only these types are kept, in arrival order; later the first must be an
                    // Identifier and the second a Verb, while everything from the third on becomes
                    // argument text whatever its type.
                    case VizEngineCommandTokenType.Identifier:
                    case VizEngineCommandTokenType.Verb:
                    case VizEngineCommandTokenType.Unknown:
                        currentSentence?.Tokens.Add(token);
                        break;
                }
            }


            // Sentences are parsed only once all have been collected; one still open when the
            // tokens end was never added.
            foreach (var sentence in _sentences)
            {
                sentence?.Parse();
            }
        }

        public void Execute(VizEngineContext context)
        {
            if (context == null)
                return;

            foreach (var s in _sentences)
            {
                // Sentences run in source order; those without a recognised verb are skipped
                // inside Sentence.Execute.
                s?.Execute(context);
            }
        }


        // ================================================================================================
        // Helpers
        // ================================================================================================

        class Sentence
        {
            // ------------------------------------------------------------------------------------------------
            // Private members
            private const int theRhsBufferLenght = 1024;

            /// <summary>
            /// Each sentence owns a lexer with a VizObjectDetector, used to turn the identifier's
            /// text into VizObjectType tokens.
            /// </summary>
            private readonly Lexer<VizObjectType> _lexer = new Lexer<VizObjectType>("*", null, new IDetector<VizObjectType>[]
            {
                new VizObjectDetector(),
            });

            /// <summary>
            /// After Parse, _lhs is the last object of the chain or null, _verb is null when the
            /// second token is not a Verb, and _rhs is null with fewer than three tokens.
            /// </summary>
            private VizObject _lhs;
            private string _rhs;
            private Verb _verb;

            // ------------------------------------------------------------------------------------------------
            // Public members

            public readonly List<Token<VizEngineCommandTokenType>> Tokens = new List<Token<VizEngineCommandTokenType>>();

            // ------------------------------------------------------------------------------------------------
            // Constructors

            public Sentence()
            {
            }

            public void Parse()
            {
                // Reset lets Parse run again on the same sentence without keeping results of an
                // earlier call.
                Reset();

                if (Tokens.Count == 0)
                    return;

                // The three parts are parsed independently: a bad identifier still lets verb and
                // argument parse, and Execute then rejects the null lhs.
                ParseLhs();
                ParseVerb();
                ParseRhs();
            }

            private void ParseLhs()
            {
                if (Tokens.Count == 0)
                    return;

                // If the first token is not an Identifier, _lhs stays null.
                var lhsToken = Tokens[0];
                if (lhsToken.Type != VizEngineCommandTokenType.Identifier)
                    return;

                // Each detected word builds an object whose Parent is the chain so far, so _lhs
                // ends as the innermost one; RENDERER, a layer word, then STAGE give a stage whose
                // parent is a layer whose parent is a renderer.
                foreach (var token in _lexer.Tokenize(lhsToken.Value))
                {
                    var built = BuildObject(token, _lhs);
                    // INVALID tokens build nothing and leave the chain unchanged.
                    if (built != null)
                        _lhs = built;
                }
            }

            private void ParseVerb()
            {
                if (Tokens.Count < 2)
                    return;

                var verbToken = Tokens[1];
                if (verbToken.Type != VizEngineCommandTokenType.Verb)
                    return;

                Func<Verb> verbFactory;
                // The lookup is case-sensitive, so "load" does not match LOAD; any unmatched Verb
                // token becomes an UnknownVerb, which validates and logs but takes no action.
                if (!_verbsFactories.TryGetValue(verbToken.Value, out verbFactory) || verbFactory == null)
                    _verb = new UnknownVerb();
                else
                    _verb = verbFactory();
            }

            private void ParseRhs()
            {
                int numOfTokens = Tokens.Count;
                // Without a third token _rhs stays null, which fails every verb that requires an
                // argument.
                if (numOfTokens < 3)
                    return;

                // 1024 is only the starting capacity; longer arguments still fit.
                var buffer = new StringBuilder(theRhsBufferLenght);

                // Tokens from the third on are joined with single spaces, so [id, verb, "a", "b"]
                // gives "a b", with no trailing space.
                for (var i = 2; i < numOfTokens; ++i)
                {
                    var argToken = Tokens[i];
                    buffer.Append(argToken.Value);
                    if ((i + 1) < numOfTokens)
                        buffer.Append(" ");
                }

                _rhs = buffer.ToString();
            }


            /// <summary>
            /// Maps one lexer token to a VizObject under parent, or to null for INVALID, which the
            /// caller ignores.
            /// </summary>
            VizObject BuildObject(Token<VizObjectType> token, VizObject parent)
            {
                switch (token.Type)
                {
                    case VizObjectType.RENDERER: return new VizRendererObject(parent);
                    case VizObjectType.SCENE: return new VizSceneObject(parent);
                    // Only layers keep the token value, later read as the layer name by FindLayer
                    // and SET_OBJECT.
                    case VizObjectType.LAYER: return new VizLayerObject(token.Value, parent);
                    case VizObjectType.TREE: return new VizTreeObject(parent);
                    case VizObjectType.STAGE: return new VizStageObject(parent);
                    case VizObjectType.UNKNOWN: return HandleUnknownObject();
                    case VizObjectType.UPDATE: return new VizUpdateObject(parent);
                }

                return null;

                // An unknown word right after SCENE becomes that scene's name and the same object
                // is returned, so SCENE plus a name gives one named scene, and a further unknown
                // word overwrites the name; elsewhere a VizUnknownObject is added to the chain.
                VizObject HandleUnknownObject()
                {
                    if (parent is VizSceneObject sceneObj)
                    {
                        sceneObj.SceneName = token.Value;
                        return sceneObj;
                    }

                    return new VizUnknownObject(parent);
                }
            }

            void Reset()
            {
                _lhs = null;
                _rhs = null;
                _verb = null;
            }


            public void Execute(VizEngineContext context)
            {
                // A sentence without a verb does nothing; the lhs and rhs checks happen inside
                // Verb.Execute.
                if (_verb == null)
                    return;

                // Parameters are rebuilt from the parse results on each call, so one sentence can
                // run against several contexts.
                var execParams = new Verb.ExecutionParams(_lhs, _rhs);
                _verb.Execute(context, ref execParams);
            }


            #region VizObjects

            /// <summary>
            /// INVALID is the detector's failure value and has no object class.
            /// </summary>
            public enum VizObjectType
            {
                INVALID,
                RENDERER,
                SCENE,
                LAYER,
                TREE,
                STAGE,
                UNKNOWN,
                UPDATE,
            }

            /// <summary>
            /// Classifies one word of the object path; every non-blank word other than "*" is
            /// accepted, with UNKNOWN as the catch-all.
            /// </summary>
            class VizObjectDetector : IDetector<VizObjectType>
            {
                public bool TryDetect(string tokenWord, out VizObjectType value)
                {
                    // Exact names are matched ignoring case under the current culture.
                    bool Is(string match) => String.Equals(tokenWord, match, StringComparison.CurrentCultureIgnoreCase);

                    value = VizObjectType.INVALID;

                    // Blank words and a lone "*" are the only rejections and report INVALID.
                    if (String.IsNullOrWhiteSpace(tokenWord) || String.Equals(tokenWord, "*", StringComparison.InvariantCultureIgnoreCase))
                        return false;
                    if (Is("RENDERER"))
                    {
                        value = VizObjectType.RENDERER;
                        return true;
                    }
                    if (Is("SCENE"))
                    {
                        value = VizObjectType.SCENE;
                        return true;
                    }
                    // Any word ending in _LAYER is a layer whatever its prefix; this suffix test
                    // is case-sensitive, unlike the exact names.
                    if (tokenWord.EndsWith("_LAYER"))       // le layer possono avere vari nomi
                    {
                        value = VizObjectType.LAYER;
                        return true;
                    }
                    if (Is("TREE"))
                    {
                        value = VizObjectType.TREE;
                        return true;
                    }
                    if (Is("STAGE"))
                    {
                        value = VizObjectType.STAGE;
                        return true;
                    }
                    if (Is("UPDATE"))
                    {
                        value = VizObjectType.UPDATE;
                        return true;
                    }

                    // Every other word is reported as UNKNOWN but still counts as detected.
                    value = VizObjectType.UNKNOWN;
                    return true;
                }
            }

            /// <summary>
            /// Base of the object chain; Parent is the object named before this one in the
            /// identifier, null for the first.
            /// </summary>
            public abstract class VizObject
            {
                public readonly VizObject Parent = null;
                public readonly VizObjectType Type;

                // ------------------------------------------------------------------------------------------------
                // Constructors

                public VizObject(VizObjectType type, VizObject parent)
                {
                    this.Type = type;
                    this.Parent = parent;
                }

                // ------------------------------------------------------------------------------------------------
                // Debug

                public virtual string Print()
                {
                    return Type.ToString();
                }
            }

            public class VizSceneObject : VizObject
            {
                public string SceneName { get; set; }

                // ------------------------------------------------------------------------------------------------
                // Constructors

                public VizSceneObject(VizObject parent) : base(VizObjectType.SCENE, parent) { }

                // ------------------------------------------------------------------------------------------------
                // Debug

                public override string Print()
                {
                    // A scene that got no name prints as Scene [empty].
                    return String.Format("Scene [{0}]", (SceneName ?? "empty"));
                }
            }

            public class VizRendererObject : VizObject
            {
                public VizRendererObject(VizObject parent) : base(VizObjectType.RENDERER, parent) { }
            }

            public class VizLayerObject : VizObject
            {
                public string Layer { get; set; }

                public VizLayerObject(string layerName, VizObject parent) : base(VizObjectType.LAYER, parent)
                {
                    this.Layer = layerName;
                }
            }

            public class VizStageObject : VizObject
            {
                public VizStageObject(VizObject parent) : base(VizObjectType.STAGE, parent) { }
            }

            public class VizTreeObject : VizObject
            {
                public VizTreeObject(VizObject parent) : base(VizObjectType.TREE, parent) { }
            }

            public class VizUnknownObject : VizObject
            {
                public VizUnknownObject(VizObject parent) : base(VizObjectType.UNKNOWN, parent) { }
            }

            public class VizUpdateObject : VizObject
            {
                public VizUpdateObject(VizObject parent) : base(VizObjectType.UPDATE, parent) { }
            }

            #endregion // VizObjects

            #region Verbs

            /// <summary>
            /// Mirrors the verb classes; Unknown is the only one with no factory-table entry.
            /// </summary>
            public enum VerbType
            {
                Unknown,

                LOAD,
                SET,
                INVOKE,
                SET_OBJECT,
                STOP,
                SHOW,
                PREVIEW,
                START,
            }

            /// <summary>
            /// Base for commands: each subclass fixes its identifier, the type its innermost object
            /// must have and whether an argument is required, and may override Execute_Internal to
            /// act on the context.
            /// </summary>
            public abstract class Verb
            {
                public readonly VerbType Type;
                public readonly string Identifier = String.Empty;
                /// <summary>
                /// The innermost object must be this type or derived from it; typeof(VizObject)
                /// accepts any object.
                /// </summary>
                public readonly Type LhsType;
                public readonly bool RequireRhs = false;

                // ------------------------------------------------------------------------------------------------
                // Constructors

                public Verb(VerbType type, string identifier, Type lhsType, bool requireRhs)
                {
                    this.Type = type;
                    this.Identifier = identifier;
                    this.LhsType = lhsType;
                    this.RequireRhs = requireRhs;
                }

                // ------------------------------------------------------------------------------------------------
                // Execution

                public struct ExecutionParams
                {
                    /// <summary>
                    /// Readonly fields, so verbs receiving the parameters by ref can read the parse
                    /// results but not change them.
                    /// </summary>
                    public readonly VizObject Lhs;
                    public readonly string Rhs;

                    public ExecutionParams(VizObject lhs, string rhs)
                    {
                        Lhs = lhs;
                        Rhs = rhs;
                    }
                }


                /// <summary>
                /// Validation runs before the log line and the action, so a rejected sentence
                /// writes nothing and leaves the context alone.
                /// </summary>
                public void Execute(VizEngineContext context, ref ExecutionParams someParams)
                {
                    if (context == null)
                        return;

                    if (!Validate(ref someParams))
                        return;

                    Console.WriteLine("Execute {0}", Identifier);

                    Execute_Internal(context, ref someParams);
                }

                private bool Validate(ref ExecutionParams someParams)
                {
                    // A missing lhs fails every verb, including those whose LhsType is VizObject.
                    if (someParams.Lhs == null)
                        return false;

                    // A required argument must be non-empty; whitespace alone still passes.
                    if (RequireRhs && String.IsNullOrEmpty(someParams.Rhs))
                        return false;

                    // The check uses the actual type of the innermost object, so STOP is rejected
                    // unless the chain ends in a stage.
                    if (!LhsType.IsAssignableFrom(someParams.Lhs.GetType()))
                        return false;

                    return true;
                }

                /// <summary>
                /// With no override a verb only validates and logs; UnknownVerb, InvokeVerb and
                /// PreviewVerb rely on this.
                /// </summary>
                protected virtual void Execute_Internal(VizEngineContext context, ref ExecutionParams someParams) { }

                /// <summary>
                /// Walks from target up through Parent and returns the nearest VizLayerObject,
                /// target included, or null when the chain has none.
                /// </summary>
                protected static VizLayerObject FindLayer(VizObject target)
                {
                    VizObject current = target;

                    VizLayerObject some = null;
                    // The loop stops at the first layer found or after the root, whose Parent is
                    // null.
                    while (some == null && current != null)
                    {
                        some = current as VizLayerObject;
                        current = current?.Parent;
                    }

                    return some;
                }

                /// <summary>
                /// Shared by SET, STOP, SHOW and START: picks the layer named in the object path
                /// and passes it to the context with a null scene.
                /// </summary>
                protected static void SetLayerFromCommand(VizEngineContext context, ref ExecutionParams someParams)
                {
                    // While context.Layer is non-null nothing changes, so a layer already set is
                    // kept.
                    if (context.Layer != null)
                        return;

                    // Only an innermost UPDATE object blocks the change; an UPDATE higher in the
                    // chain does not.
                    if (someParams.Lhs is VizUpdateObject)
                        return;

                    var theLayer = FindLayer(someParams.Lhs);
                    if (theLayer == null)
                        return;

                    context.SetSceneIntoLayer(theLayer.Layer, null);
                }

                // ------------------------------------------------------------------------------------------------
                // Debug

                public void Print(VizObject lhs, string rhs)
                {
                    // Debug output; a null lhs prints an invalid-verb marker instead.
                    if (lhs == null)
                    {
                        Console.WriteLine("++++++++++++ INVALID VERB ++++++++++++");
                        return;
                    }

                    if (RequireRhs)
                    {
                        Console.WriteLine("{0} {1} into {2}", Identifier, (rhs ?? "++EMPTY++"), lhs.Print());
                    }
                    else
                    {
                        Console.WriteLine("{0} {1}", Identifier, lhs.Print());
                    }
                }
            }

            public class UnknownVerb : Verb
            {
                public const string theIdentifier = "Unknown";

                /// <summary>
                /// Accepts any object without an argument, so an unrecognised verb validates
                /// whenever an lhs exists.
                /// </summary>
                public UnknownVerb() : base(VerbType.Unknown, theIdentifier, typeof(VizObject), false) { }
            }

            public class LoadVerb : Verb
            {
                public const string theIdentifier = "LOAD";

                /// <summary>
                /// Needs a scene as innermost object and no argument; the scene name comes from the
                /// identifier, not from the rhs.
                /// </summary>
                public LoadVerb() : base(VerbType.LOAD, theIdentifier, typeof(VizSceneObject), false) { }

                protected override void Execute_Internal(VizEngineContext context, ref ExecutionParams someParams)
                {

                    // Validate already required a VizSceneObject, so the cast succeeds; SceneName
                    // is null if no name word followed SCENE.
                    var theSceneObj = someParams.Lhs as VizSceneObject;
                    context.LoadScene(theSceneObj.SceneName);
                }
            }

            public class SetVerb : Verb
            {
                public const string theIdentifier = "SET";

                /// <summary>
                /// Any object type works but an argument is mandatory; the argument text itself is
                /// not read, only the layer in the path.
                /// </summary>
                public SetVerb() : base(VerbType.SET, theIdentifier, typeof(VizObject), true) { }

                protected override void Execute_Internal(VizEngineContext context, ref ExecutionParams someParams)
                {
                    SetLayerFromCommand(context, ref someParams);
                }
            }

            public class InvokeVerb : Verb
            {
                public const string theIdentifier = "INVOKE";

                /// <summary>
                /// Accepts any object without argument and, lacking an override, only logs.
                /// </summary>
                public InvokeVerb() : base(VerbType.INVOKE, theIdentifier, typeof(VizObject), false) { }
            }

            public class SetObjectVerb : Verb
            {
                public const string theIdentifier = "SET_OBJECT";

                /// <summary>
                /// Needs a layer as innermost object and an argument, read as the scene name.
                /// </summary>
                public SetObjectVerb() : base(VerbType.SET_OBJECT, theIdentifier, typeof(VizLayerObject), true) { }

                protected override void Execute_Internal(VizEngineContext context, ref ExecutionParams someParams)
                {
                    var theLayer = someParams.Lhs as VizLayerObject;
                    // Puts the rhs scene into the named layer; unlike SetLayerFromCommand this
                    // runs even when context.Layer is already set.
                    context.SetSceneIntoLayer(theLayer.Layer, someParams.Rhs);
                }
            }

            public class StopVerb : Verb
            {
                public const string theIdentifier = "STOP";

                /// <summary>
                /// Takes no argument but needs a stage as innermost object, from which FindLayer
                /// climbs to a layer parent.
                /// </summary>
                public StopVerb() : base(VerbType.STOP, theIdentifier, typeof(VizStageObject), false) { }

                protected override void Execute_Internal(VizEngineContext context, ref ExecutionParams someParams)
                {
                    SetLayerFromCommand(context, ref someParams);
                }
            }

            public class ShowVerb : Verb
            {
                public const string theIdentifier = "SHOW";

                /// <summary>
                /// Same as STOP except that a non-empty argument is required, though not otherwise
                /// used.
                /// </summary>
                public ShowVerb() : base(VerbType.SHOW, theIdentifier, typeof(VizStageObject), true) { }

                protected override void Execute_Internal(VizEngineContext context, ref ExecutionParams someParams)
                {
                    SetLayerFromCommand(context, ref someParams);
                }
            }

            public class PreviewVerb : Verb
            {
                public const string theIdentifier = "PREVIEW";

                /// <summary>
                /// Requires a renderer and an argument but has no action of its own.
                /// </summary>
                public PreviewVerb() : base(VerbType.PREVIEW, theIdentifier, typeof(VizRendererObject), true) { }
            }

            public class StartVerb : Verb
            {
                public const string theIdentifier = "START";

                /// <summary>
                /// Accepts any object with a non-empty argument and acts only through
                /// SetLayerFromCommand.
                /// </summary>
                public StartVerb() : base(VerbType.START, theIdentifier, typeof(VizObject), true) { }

                protected override void Execute_Internal(VizEngineContext context, ref ExecutionParams someParams)
                {
                    SetLayerFromCommand(context, ref someParams);
                }
            }

            /// <summary>
            /// Static table shared by all sentences; each factory call yields a new verb instance,
            /// and a new verb needs an entry here under its identifier.
            /// </summary>
            static readonly Dictionary<string, Func<Verb>> _verbsFactories = new Dictionary<string, Func<Verb>>
            {
                [LoadVerb.theIdentifier] = () => new LoadVerb(),
                [SetVerb.theIdentifier] = () => new SetVerb(),
                [InvokeVerb.theIdentifier] = () => new InvokeVerb(),
                [SetObjectVerb.theIdentifier] = () => new SetObjectVerb(),
                [StopVerb.theIdentifier] = () => new StopVerb(),
                [ShowVerb.theIdentifier] = () => new ShowVerb(),
                [PreviewVerb.theIdentifier] = () => new PreviewVerb(),
                [StartVerb.theIdentifier] = () => new StartVerb(),
            };
            #endregion // Verbs
        }


        // ================================================================================================
        // Private members
        // ================================================================================================

        private readonly List<Sentence> _sentences = new List<Sentence>();
    }
}
