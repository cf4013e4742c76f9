// Stands in for the native engine's view models. Each wraps its element of the document that
// ApplicationViewModel keeps as XML, so what the window edits lands in the document itself.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Linq;

namespace SynthEditCli
{
    // A plug or a parameter: name, data type and the value the property pane edits.
    public class ValueViewModel
    {
        // Told of each value the user edits, so that the engine takes an undo step.
        public static Action<string> Edited;

        protected readonly XElement x;

        public ValueViewModel(XElement x)
        {
            this.x = x;
        }

        public string Name => (string)x.Attribute("n");

        public string Datatype => (string)x.Attribute("d");

        public string Value
        {
            get { return (string)x.Attribute("v"); }
            set
            {
                x.SetAttributeValue("v", value);
                Edited?.Invoke("Change " + Name);
            }
        }
    }

    public class PlugViewModel : ValueViewModel
    {
        public PlugViewModel(XElement x) : base(x)
        {
        }

        public bool Input => (string)x.Attribute("in") == "1";

        // "module:plug", as a wire names its ends.
        public string Key => (string)x.Parent.Attribute("id") + ":" + x.ElementsBeforeSelf("plug").Count();

        public bool Wired => x.Parent.Parent?.Elements("wire").Any(w => w.Attributes().Any(end => end.Value == Key)) == true;
    }

    public class ParameterViewModel : ValueViewModel
    {
        public ParameterViewModel(XElement x) : base(x)
        {
        }

        public bool Hidden => (string)x.Attribute("hidden") == "1";
    }

    // A module of the document, or a module type of the engine's list.
    public class CugViewModel
    {
        public readonly XElement Element;
        public readonly ObservableCollection<PlugViewModel> Plugs_;
        public readonly ObservableCollection<ParameterViewModel> Parameters;

        public CugViewModel(XElement element)
        {
            Element = element;
            Plugs_ = new ObservableCollection<PlugViewModel>(element.Elements("plug").Select(p => new PlugViewModel(p)));
            Parameters = new ObservableCollection<ParameterViewModel>(element.Elements("param").Select(p => new ParameterViewModel(p)));
        }

        public int Handle => (int?)Element.Attribute("id") ?? 0;

        public string TypeId => (string)Element.Attribute("t");

        public string Name => (string)Element.Attribute("n");

        public string Category => (string)Element.Attribute("c");

        public double X { get { return Get("x"); } set { Element.SetAttributeValue("x", value); } }

        public double Y { get { return Get("y"); } set { Element.SetAttributeValue("y", value); } }

        public double Width { get { return Get("w"); } set { Element.SetAttributeValue("w", value); } }

        public double Height { get { return Get("h"); } set { Element.SetAttributeValue("h", value); } }

        public bool Selected
        {
            get { return Element.Attribute("s") != null; }
            set { Element.SetAttributeValue("s", value ? "1" : null); }
        }

        private double Get(string attribute) => (double?)Element.Attribute(attribute) ?? 0;
    }
}
