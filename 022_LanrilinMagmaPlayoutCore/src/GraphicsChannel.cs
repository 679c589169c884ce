/*
 * Defines process-wide channel identifiers, a plain descriptor that bundles an identifier with
 * names, and an observable channel built from a descriptor that holds the Graphic currently
 * assigned to it. New draws each identifier from a shared counter incremented through Interlocked,
 * so concurrent calls get distinct values starting at 1, while invalid marks the absence of a
 * channel.
 */
using System.Threading;
using MvvmFoundation.Wpf;

namespace Lanrilin.Magma.Playout.Core
{
    public struct GraphicsChannelId
    {
        static int _idCounter = 0;
        const int theInvalidValue = -1;

        public static readonly GraphicsChannelId invalid = new GraphicsChannelId(theInvalidValue);
        readonly int id;

        GraphicsChannelId(int id) 
        {
            this.id = id;
        }

        public bool IsValid()
        {
            return id != theInvalidValue;
        }

        public static GraphicsChannelId New()
        {
            // The first call returns 1, the next 2, and so on across all threads.
            return new GraphicsChannelId(Interlocked.Increment(ref _idCounter));
        }
    }

    public struct GraphicsChannelDesc
    {
        public readonly GraphicsChannelId id;
        public readonly string name;
        public readonly string label;
        public readonly string description;

        public GraphicsChannelDesc(GraphicsChannelId id, string name, string label, string description) 
        {
            this.id = id;
            this.name = name;
            this.label = label;
            this.description = description;
        }
    }
}

namespace Lanrilin.Magma.Playout.Core
{
    /// <summary>
    /// The id is fixed at construction; name, label and graphic can change later, and each change
    /// is announced through ObservableObject's RaisePropertyChanged.
    /// </summary>
    public class GraphicsChannel : ObservableObject, IGraphicsChannel, IGraphicsChannelWriter, IGraphicsChannelReader
    {
        readonly GraphicsChannelId _id;

        string _name;
        string _label;
        Graphic _graphic;

        public GraphicsChannel(GraphicsChannelDesc desc)
        {
            _id = desc.id;
            _name = desc.name;
            _label = desc.label;
        }

        public GraphicsChannelId Id
        {
            get { return _id; }
        }

        public string Name 
        {
            get
            {
                return _name;
            }
            set
            {
                // Raises on every assignment, even when the value is unchanged, unlike the guarded
                // setters of GraphicOption.
                _name = value;
                RaisePropertyChanged("Name");
            }
        }

        public string Label 
        {
            get
            {
                return _label;
            }
            set
            {
                _label = value;
                RaisePropertyChanged("Label");
            }
        }

        public Graphic Graphic
        {
            get
            {
                return _graphic;
            }
            set
            {
                _graphic = value;
                RaisePropertyChanged("Graphic");
            }
        }
        
    }
}
