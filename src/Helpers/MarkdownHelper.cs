/*
 * Supplies a Markdown view theme that follows the app's light or dark setting. Both themes are
 * built once by the static constructor and then shared. GetTheme asks the IThemeService in the
 * FreshTinyIoC container on every call, so a theme switch is picked up the next time it runs.
 */
using DalvaNex.Client.Interfaces;
using FreshTinyIoC;
using Xam.Forms.Markdown;
using Xamarin.Forms;

namespace DalvaNex.Client.Helpers
{
    public class MarkdownHelper
    {
        private static MarkdownTheme _lightTheme;
        private static MarkdownTheme _darkTheme;

        static MarkdownHelper()
        {
            _lightTheme = CreateLightTheme();
            _darkTheme = CreateDarkTheme();
        }

        private static MarkdownTheme CreateLightTheme()
        {
            // Every text element is set to black on a light grey background, with blue links. The
            // dark theme below mirrors this with white text and cyan links.
            MarkdownTheme theme = new MarkdownTheme
            {
                BackgroundColor = Color.FromHex("#F0F0F0"),
            };

            theme.Heading1.ForegroundColor = Color.Black;
            theme.Heading2.ForegroundColor = Color.Black;
            theme.Heading3.ForegroundColor = Color.Black;
            theme.Heading4.ForegroundColor = Color.Black;
            theme.Heading5.ForegroundColor = Color.Black;
            theme.Heading6.ForegroundColor = Color.Black;
            theme.Code.ForegroundColor = Color.Black;
            theme.Paragraph.ForegroundColor = Color.Black;
            theme.Quote.ForegroundColor = Color.Black;

            theme.Link.ForegroundColor = Color.Blue;

            return theme;
        }

        private static MarkdownTheme CreateDarkTheme()
        {
            MarkdownTheme theme = new MarkdownTheme
            {
                BackgroundColor = Color.FromHex("#383838"),
            };

            theme.Heading1.ForegroundColor = Color.White;
            theme.Heading2.ForegroundColor = Color.White;
            theme.Heading3.ForegroundColor = Color.White;
            theme.Heading4.ForegroundColor = Color.White;
            theme.Heading5.ForegroundColor = Color.White;
            theme.Heading6.ForegroundColor = Color.White;
            theme.Code.ForegroundColor = Color.White;
            theme.Paragraph.ForegroundColor = Color.White;
            theme.Quote.ForegroundColor = Color.White;

            theme.Link.ForegroundColor = Color.Cyan;

            return theme;
        }

        public static MarkdownTheme GetTheme()
        {
            var themeService = FreshTinyIoCContainer.Current.Resolve<IThemeService>();

            // The returned theme is the shared instance, so changing its colours alters it for all
            // later callers.
            if (themeService.IsDarkTheme)
                return _darkTheme;

            return _lightTheme;
        }
    }
}
