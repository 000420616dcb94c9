// Stand-in for Xam.Forms.Markdown (not served here): the styles MarkdownView draws with.
using Xamarin.Forms;

namespace Xam.Forms.Markdown
{
    /// <summary>
    /// How one kind of Markdown block or inline is drawn.
    /// </summary>
    public class MarkdownStyle
    {
        public Color ForegroundColor { get; set; } = Color.Black;

        public double FontSize { get; set; } = 14;

        public FontAttributes Attributes { get; set; }

        public string FontFamily { get; set; }
    }

    /// <summary>
    /// The style of links (underlined).
    /// </summary>
    public class LinkStyle : MarkdownStyle
    {
    }

    /// <summary>
    /// The styles of a MarkdownView, with sizes that fall from Heading1 to Heading6.
    /// </summary>
    public class MarkdownTheme
    {
        public Color BackgroundColor { get; set; } = Color.White;

        public MarkdownStyle Heading1 { get; set; } = Heading(26);

        public MarkdownStyle Heading2 { get; set; } = Heading(22);

        public MarkdownStyle Heading3 { get; set; } = Heading(20);

        public MarkdownStyle Heading4 { get; set; } = Heading(18);

        public MarkdownStyle Heading5 { get; set; } = Heading(16);

        public MarkdownStyle Heading6 { get; set; } = Heading(14);

        public MarkdownStyle Paragraph { get; set; } = new MarkdownStyle();

        public MarkdownStyle Quote { get; set; } = new MarkdownStyle { Attributes = FontAttributes.Italic };

        public MarkdownStyle Code { get; set; } = new MarkdownStyle { FontSize = 13, FontFamily = "monospace" };

        public LinkStyle Link { get; set; } = new LinkStyle { ForegroundColor = Color.Blue };

        private static MarkdownStyle Heading(double size)
        {
            return new MarkdownStyle { FontSize = size, Attributes = FontAttributes.Bold };
        }
    }
}
