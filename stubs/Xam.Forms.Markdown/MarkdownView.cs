// Stand-in for Xam.Forms.Markdown (not served here): shows Markdown as Labels, parsed with the
// served Markdig package.
using System;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Xamarin.Forms;

namespace Xam.Forms.Markdown
{
    /// <summary>
    /// A view that shows its Markdown text as a stack of Labels coloured by Theme.
    /// </summary>
    public class MarkdownView : ContentView
    {
        public static readonly BindableProperty MarkdownProperty =
            BindableProperty.Create(nameof(Markdown), typeof(string), typeof(MarkdownView), null, propertyChanged: OnChanged);

        public static readonly BindableProperty ThemeProperty =
            BindableProperty.Create(nameof(Theme), typeof(MarkdownTheme), typeof(MarkdownView), null, propertyChanged: OnChanged);

        public string Markdown
        {
            get => (string)GetValue(MarkdownProperty);
            set => SetValue(MarkdownProperty, value);
        }

        public MarkdownTheme Theme
        {
            get => (MarkdownTheme)GetValue(ThemeProperty);
            set => SetValue(ThemeProperty, value);
        }

        private static void OnChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((MarkdownView)bindable).Render();
        }

        private void Render()
        {
            MarkdownTheme theme = Theme ?? new MarkdownTheme();
            var stack = new StackLayout { Spacing = 8, Padding = 10, BackgroundColor = theme.BackgroundColor };
            if (!string.IsNullOrEmpty(Markdown))
            {
                AddBlocks(stack, Markdig.Markdown.Parse(Markdown), theme, null, string.Empty);
            }
            Content = stack;
        }

        private void AddBlocks(StackLayout stack, ContainerBlock container, MarkdownTheme theme, MarkdownStyle quote, string prefix)
        {
            foreach (Block block in container)
            {
                switch (block)
                {
                    case HeadingBlock heading:
                        stack.Children.Add(MakeLabel(heading.Inline, Heading(theme, heading.Level), theme, prefix));
                        break;
                    case CodeBlock code:
                        stack.Children.Add(MakeLabel(null, theme.Code, theme, prefix + code.Lines.ToString()));
                        break;
                    case ThematicBreakBlock _:
                        stack.Children.Add(new BoxView { HeightRequest = 1, Color = (quote ?? theme.Paragraph).ForegroundColor });
                        break;
                    case LeafBlock leaf when leaf.Inline != null || leaf.Lines.Count > 0:
                        string raw = leaf.Inline == null ? leaf.Lines.ToString() : string.Empty;
                        stack.Children.Add(MakeLabel(leaf.Inline, quote ?? theme.Paragraph, theme, prefix + raw));
                        break;
                    case QuoteBlock quoteBlock:
                        var quoted = new StackLayout { Spacing = 4, Padding = new Thickness(12, 0, 0, 0) };
                        AddBlocks(quoted, quoteBlock, theme, theme.Quote, prefix);
                        stack.Children.Add(quoted);
                        break;
                    case ListBlock list:
                        int number = int.TryParse(list.OrderedStart, out int start) ? start : 1;
                        foreach (Block item in list)
                        {
                            var itemStack = new StackLayout { Spacing = 4 };
                            AddBlocks(itemStack, (ContainerBlock)item, theme, quote, list.IsOrdered ? $"{number++}. " : "\u2022 ");
                            stack.Children.Add(itemStack);
                        }
                        break;
                    case ContainerBlock other:
                        AddBlocks(stack, other, theme, quote, prefix);
                        break;
                }
                // A list bullet goes before the item's first block only.
                prefix = string.Empty;
            }
        }

        private static MarkdownStyle Heading(MarkdownTheme theme, int level)
        {
            MarkdownStyle[] styles = { theme.Heading1, theme.Heading2, theme.Heading3, theme.Heading4, theme.Heading5, theme.Heading6 };
            return styles[Math.Clamp(level, 1, 6) - 1];
        }

        private static Label MakeLabel(ContainerInline inlines, MarkdownStyle style, MarkdownTheme theme, string lead)
        {
            var text = new FormattedString();
            if (lead.Length > 0)
            {
                text.Spans.Add(MakeSpan(lead.TrimEnd('\n', '\r'), style, style.Attributes));
            }
            if (inlines != null)
            {
                AddInlines(text, inlines, style, theme, style.Attributes);
            }
            return new Label { FormattedText = text, TextColor = style.ForegroundColor, FontSize = style.FontSize };
        }

        private static void AddInlines(FormattedString text, ContainerInline container, MarkdownStyle style, MarkdownTheme theme, FontAttributes attributes)
        {
            foreach (Inline inline in container)
            {
                switch (inline)
                {
                    case LiteralInline literal:
                        text.Spans.Add(MakeSpan(literal.Content.ToString(), style, attributes));
                        break;
                    case CodeInline code:
                        text.Spans.Add(MakeSpan(code.Content, theme.Code, attributes));
                        break;
                    case LineBreakInline lineBreak:
                        text.Spans.Add(MakeSpan(lineBreak.IsHard ? "\n" : " ", style, attributes));
                        break;
                    case AutolinkInline auto:
                        AddLink(text, auto.Url, () => text.Spans.Add(MakeSpan(auto.Url, theme.Link, attributes)));
                        break;
                    case LinkInline link:
                        AddLink(text, link.Url, () => AddInlines(text, link, theme.Link, theme, attributes));
                        break;
                    case EmphasisInline emphasis:
                        FontAttributes added = emphasis.DelimiterCount >= 2 ? FontAttributes.Bold : FontAttributes.Italic;
                        AddInlines(text, emphasis, style, theme, attributes | added);
                        break;
                    case ContainerInline other:
                        AddInlines(text, other, style, theme, attributes);
                        break;
                }
            }
        }

        private static void AddLink(FormattedString text, string url, Action addSpans)
        {
            int first = text.Spans.Count;
            addSpans();
            var tap = new TapGestureRecognizer();
            tap.Tapped += (s, e) =>
            {
                if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
                {
                    Device.OpenUri(uri);
                }
            };
            for (int i = first; i < text.Spans.Count; i++)
            {
                text.Spans[i].TextDecorations = TextDecorations.Underline;
                text.Spans[i].GestureRecognizers.Add(tap);
            }
        }

        private static Span MakeSpan(string value, MarkdownStyle style, FontAttributes attributes)
        {
            return new Span
            {
                Text = value,
                TextColor = style.ForegroundColor,
                FontSize = style.FontSize,
                FontAttributes = attributes | style.Attributes,
                FontFamily = style.FontFamily,
            };
        }
    }
}
