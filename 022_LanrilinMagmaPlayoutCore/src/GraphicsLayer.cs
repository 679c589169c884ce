/*
 * Describes a graphics layer as an observable object that pairs a preview channel with a program
 * channel, taking its fixed id and initial texts from a descriptor. Every setter stores the value
 * and raises PropertyChanged under the property name, whether or not the value changed.
 */
using MvvmFoundation.Wpf;

namespace Lanrilin.Magma.Playout.Core
{
    public class GraphicsLayer : ObservableObject, IGraphicsLayer
    {
        readonly GraphicsLayerId _id;
        string _name;
        string _label;
        string _description;
        GraphicsChannel _preview;
        GraphicsChannel _program;


        /// <summary>
        /// The channels are stored as given, with no null check, so either can be null until set.
        /// </summary>
        public GraphicsLayer(GraphicsLayerDesc desc, GraphicsChannel preview, GraphicsChannel program)
        {
            _id = desc.id;
            _name = desc.name;
            _label = desc.label;
            _description = desc.description;
            _preview = preview;
            _program = program;
        }


        public GraphicsLayerId Id
        {
            get { return _id; }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                RaisePropertyChanged("Name");
            }
        }

        public string Label
        {
            get { return _label; }
            set
            {
                _label = value;
                RaisePropertyChanged("Label");
            }
        }

        public string Description
        {
            get { return _description; }
            set
            {
                _description = value;
                RaisePropertyChanged("Description");
            }
        }

        public GraphicsChannel Preview
        {
            get { return _preview; }
            set
            {
                // Swapping a channel replaces the reference only; the old channel itself is left
                // untouched.
                _preview = value;
                RaisePropertyChanged("Preview");
            }
        }

        public GraphicsChannel Program
        {
            get { return _program; }
            set
            {
                _program = value;
                RaisePropertyChanged("Program");
            }
        }
    }
}
