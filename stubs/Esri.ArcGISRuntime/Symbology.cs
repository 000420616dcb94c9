// Stand-in for the Esri ArcGIS Runtime map engine (not served here): symbols and renderers kept
// as plain data (nothing is drawn).
using System.Collections.Generic;
using System.Drawing;
using Esri.ArcGISRuntime.UI;

namespace Esri.ArcGISRuntime.Symbology
{
    /// <summary>Base of symbols.</summary>
    public abstract class Symbol
    {
    }

    /// <summary>Base of renderers.</summary>
    public abstract class Renderer
    {
    }

    /// <summary>Marker shapes.</summary>
    public enum SimpleMarkerSymbolStyle
    {
        Circle
    }

    /// <summary>Line styles.</summary>
    public enum SimpleLineSymbolStyle
    {
        Solid
    }

    /// <summary>Fill styles.</summary>
    public enum SimpleFillSymbolStyle
    {
        Solid
    }

    /// <summary>How a marker's angle is measured.</summary>
    public enum SymbolAngleAlignment
    {
        Screen,
        Map
    }

    /// <summary>A simple marker.</summary>
    public class SimpleMarkerSymbol : Symbol
    {
        /// <summary>Style, colour and size.</summary>
        public SimpleMarkerSymbol(SimpleMarkerSymbolStyle style, Color color, double size)
        {
            Style = style;
            Color = color;
            Size = size;
        }

        /// <summary>Style.</summary>
        public SimpleMarkerSymbolStyle Style { get; set; }
        /// <summary>Colour.</summary>
        public Color Color { get; set; }
        /// <summary>Size.</summary>
        public double Size { get; set; }
    }

    /// <summary>A simple line.</summary>
    public class SimpleLineSymbol : Symbol
    {
        /// <summary>Style, colour and width.</summary>
        public SimpleLineSymbol(SimpleLineSymbolStyle style, Color color, double width)
        {
            Style = style;
            Color = color;
            Width = width;
        }

        /// <summary>Style.</summary>
        public SimpleLineSymbolStyle Style { get; set; }
        /// <summary>Colour.</summary>
        public Color Color { get; set; }
        /// <summary>Width.</summary>
        public double Width { get; set; }
    }

    /// <summary>A simple fill.</summary>
    public class SimpleFillSymbol : Symbol
    {
        /// <summary>Style, colour and outline.</summary>
        public SimpleFillSymbol(SimpleFillSymbolStyle style, Color color, SimpleLineSymbol outline)
        {
            Style = style;
            Color = color;
            Outline = outline;
        }

        /// <summary>Style.</summary>
        public SimpleFillSymbolStyle Style { get; set; }
        /// <summary>Colour.</summary>
        public Color Color { get; set; }
        /// <summary>Outline.</summary>
        public SimpleLineSymbol Outline { get; set; }
    }

    /// <summary>A marker made of an image.</summary>
    public class PictureMarkerSymbol : Symbol
    {
        /// <summary>Marker of an image.</summary>
        public PictureMarkerSymbol(RuntimeImage image)
        {
            Image = image;
        }

        /// <summary>The image.</summary>
        public RuntimeImage Image { get; }
        /// <summary>Width.</summary>
        public double Width { get; set; }
        /// <summary>Height.</summary>
        public double Height { get; set; }
        /// <summary>Rotation in degrees.</summary>
        public double Angle { get; set; }
        /// <summary>Angle alignment.</summary>
        public SymbolAngleAlignment AngleAlignment { get; set; }
        /// <summary>Vertical offset.</summary>
        public double OffsetY { get; set; }
    }

    /// <summary>A text symbol.</summary>
    public class TextSymbol : Symbol
    {
        /// <summary>Font size.</summary>
        public double Size { get; set; }
        /// <summary>Colour.</summary>
        public Color Color { get; set; }
    }

    /// <summary>A renderer value: symbol for graphics whose fields equal Values.</summary>
    public class UniqueValue
    {
        /// <summary>Description, label, symbol and one value.</summary>
        public UniqueValue(string description, string label, Symbol symbol, object value)
        {
            Description = description;
            Label = label;
            Symbol = symbol;
            Values.Add(value);
        }

        /// <summary>Description.</summary>
        public string Description { get; set; }
        /// <summary>Label.</summary>
        public string Label { get; set; }
        /// <summary>Symbol.</summary>
        public Symbol Symbol { get; set; }
        /// <summary>Field values matched.</summary>
        public IList<object> Values { get; } = new List<object>();
    }

    /// <summary>Picks a symbol by attribute values.</summary>
    public class UniqueValueRenderer : Renderer
    {
        /// <summary>Attribute names compared.</summary>
        public IList<string> FieldNames { get; } = new List<string>();
        /// <summary>Symbol when no value matches.</summary>
        public Symbol DefaultSymbol { get; set; }
        /// <summary>The values.</summary>
        public IList<UniqueValue> UniqueValues { get; } = new List<UniqueValue>();
    }
}
