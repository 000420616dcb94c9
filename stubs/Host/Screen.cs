// The text screen of stubs/Host (stand-in for the phone's display and touch screen): after each
// command it prints the page on top, its title and then each visible label, entry, button, switch,
// picker, list row and tappable view with a number, and any dialog waiting for an answer. Commands
// act as the user's finger would; device input (photo, scan, tag, location) goes to the device
// stand-ins of stubs/. Program.Main reads the commands from standard input; tests call Run.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using DalvaNex.Client;
using DalvaNex.Client.CustomControls;
using DalvaNex.Client.Effects;
using DalvaNex.Client.Enums;
using DalvaNex.Client.ExtendedControls;
using DalvaNex.Client.Models;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Symbology;
using Esri.ArcGISRuntime.UI;
using Esri.ArcGISRuntime.Xamarin.Forms;
using Plugin.Geolocator;
using Plugin.Media;
using Plugin.NFC;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using ZXing.Net.Mobile.Forms;

namespace DalvaNex.Host
{
    /// <summary>The app on a text screen: Start, then Run one command at a time, then Stop.</summary>
    public sealed class Screen
    {
        private const string Help = "commands: tap N|text, type N|text VALUE, pick N|text [ITEM], back, menu, answer TEXT, " +
            "touch N x,y x,y ..., pull N, drag N M, pinch N SCALE, pan N DX,DY, photo FILE, scan FILE, tag TEXT, location LAT,LON, link URI, network none|internet|mobile, sleep, resume, quit";
        private readonly List<Item> _items = new List<Item>();
        private Platform _platform;
        private bool _quit;
        private bool _asleep;

        /// <summary>Whether the app runs.</summary>
        public bool IsRunning => _platform != null;

        /// <summary>Quiet time after which the screen is printed (longer while async work may still run).</summary>
        public TimeSpan Quiet { get; set; } = TimeSpan.FromMilliseconds(150);

        /// <summary>Quiet time while async void methods run.</summary>
        public TimeSpan Patience { get; set; } = TimeSpan.FromMilliseconds(1000);

        /// <summary>Longest wait for the app to settle after a command.</summary>
        public TimeSpan MaxWait { get; set; } = TimeSpan.FromSeconds(60);

        /// <summary>Starts the app with its data in dataFolder (null: the default) after writing the settings to Preferences; returns the first screen.</summary>
        public string Start(string dataFolder, IDictionary<string, string> settings) => Start(dataFolder, settings, () => new App());

        /// <summary>Starts the application createApp makes; returns the first screen.</summary>
        public string Start(string dataFolder, IDictionary<string, string> settings, Func<Application> createApp)
        {
            if (dataFolder != null)
            {
                FileSystem.AppDataDirectory = Path.GetFullPath(dataFolder);
                FileSystem.CacheDirectory = Path.Combine(FileSystem.AppDataDirectory, "cache");
            }
            foreach (KeyValuePair<string, string> setting in settings ?? new Dictionary<string, string>())
            {
                Preferences.Set(setting.Key, setting.Value);
            }
            _quit = false;
            _asleep = false;
            _platform = new Platform();
            _platform.Invoke(() =>
            {
                _platform.Start(createApp);
                return 0;
            });
            return Show(string.Empty);
        }

        /// <summary>Runs one command and returns the screen after it.</summary>
        public string Run(string command)
        {
            if (_platform == null)
            {
                return "not running\n";
            }
            string reply = _platform.Invoke(() => Execute(command.Trim()));
            if (_quit || _platform.HasQuit)
            {
                Stop();
                return reply + "\n";
            }
            return Show(reply);
        }

        /// <summary>Ends the app (it is sent to sleep first, as when the phone closes it).</summary>
        public void Stop()
        {
            if (_platform != null && !_asleep)
            {
                _platform.Invoke(() =>
                {
                    _platform.App.SendSleep();
                    return 0;
                });
            }
            _platform?.Stop();
            _platform = null;
        }

        private string Show(string reply)
        {
            _platform.Settle(Quiet, Patience, MaxWait);
            return _platform.Invoke(() => Render(reply));
        }

        private string Render(string reply)
        {
            var text = new StringBuilder();
            foreach (string note in _platform.TakeNotes())
            {
                text.AppendLine("! " + note);
            }
            if (!string.IsNullOrEmpty(reply))
            {
                text.AppendLine("> " + reply);
            }
            _items.Clear();
            Page page = _platform.TopPage;
            text.AppendLine("== " + Title(page) + " ==");
            if (page != null)
            {
                foreach (Element child in _platform.Children(page))
                {
                    Walk(child, null);
                }
                // the title bar the page puts in its navigation bar
                if (NavigationPage.GetTitleView(page) is View bar)
                {
                    Walk(bar, null);
                }
            }
            int number = 0;
            foreach (Item item in _items)
            {
                text.AppendLine(item.View == null ? "   " + item.Line : $"{++number}. {item.Line}");
            }
            switch (_platform.Dialogs.LastOrDefault())
            {
                case AlertArguments alert:
                    text.AppendLine("-- " + alert.Title).AppendLine(alert.Message);
                    text.AppendLine(string.Join(" ", new[] { alert.Accept, alert.Cancel }.Where(b => b != null).Select(b => $"[{b}]")) + "  (answer TEXT)");
                    break;
                case ActionSheetArguments sheet:
                    text.AppendLine("-- " + sheet.Title);
                    text.AppendLine(string.Join(" ", Choices(sheet).Select(b => $"[{b}]")) + "  (answer TEXT)");
                    break;
            }
            return text.ToString();
        }

        private static string Title(Page page)
        {
            for (Element e = page; e != null; e = e.Parent)
            {
                if (e is Page p && !string.IsNullOrEmpty(p.Title))
                {
                    return p.Title;
                }
            }
            return string.Empty;
        }

        /// <summary>Adds the visible element to the screen; inside a row or tappable view (texts not null) its label texts go to that line.</summary>
        private void Walk(Element element, List<string> texts)
        {
            if (element is Page || (element is VisualElement visual && !visual.IsVisible) || Narrowed(element))
            {
                return;
            }
            var rows = _platform.Rows(element);
            if (rows != null)
            {
                object selected = (element as LiteList)?.SelectedItem ?? (element as ListView)?.SelectedItem ?? (element as SelectableItemsView)?.SelectedItem;
                foreach ((object item, Element row) in rows)
                {
                    Item line = Group(row, "row");
                    line.Row = item;
                    line.List = element;
                    line.Line += item != null && Equals(item, selected) ? " (selected)" : string.Empty;
                }
                return;
            }
            bool tappable = element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any();
            if (tappable || element.Effects.OfType<TouchEffect>().Any())
            {
                Group(element, tappable ? "tap" : "touch");
                return;
            }
            switch (element)
            {
                case Label label:
                    if (texts != null)
                    {
                        texts.Add(Text(label));
                    }
                    else if (Clean(Text(label)).Length > 0)
                    {
                        Add(element, Clean(Text(label)), Clean(Text(label))).Plain = true;
                    }
                    else if (Glyphs(Text(label)).Length > 0)
                    {
                        Add(element, "[icon] " + Glyphs(Text(label)), Glyphs(Text(label))).Plain = true;
                    }
                    return;
                case TextCell cell:
                    texts?.Add(cell.Text);
                    texts?.Add(cell.Detail);
                    return;
                case InputView input:
                    string value = input is Entry entry && entry.IsPassword ? new string('*', input.Text?.Length ?? 0) : input.Text;
                    Add(element, $"[entry {input.Placeholder}] {value}{State(input)}", input.Placeholder);
                    return;
                case IconLabelButton icon when texts == null && Clean(icon.LabelText).Length == 0:
                    // an icon that only shows a state, e.g. the job list's connectivity icon
                    Add(element, "[icon] " + Glyphs(icon.IconText), Glyphs(icon.IconText));
                    return;
                case Button button:
                    string caption = Clean(button.Text).Length > 0 ? Clean(button.Text) : Glyphs(button.Text);
                    Add(element, $"[button] {caption}{State(button)}", caption);
                    return;
                case Switch toggle:
                    Add(element, (toggle.IsToggled ? "[on]" : "[off]") + State(toggle), "switch");
                    return;
                case CheckBox check:
                    Add(element, (check.IsChecked ? "[x]" : "[ ]") + State(check), "checkbox");
                    return;
                case Picker picker:
                    Add(element, $"[picker {picker.Title}] {(picker.SelectedIndex >= 0 ? picker.Items[picker.SelectedIndex] : "")}  ({string.Join(" | ", picker.Items)}){State(picker)}", picker.Title);
                    return;
                case ActivityIndicator busy:
                    if (busy.IsRunning)
                    {
                        Add(null, "(busy)", null);
                    }
                    return;
                case ZXingScannerView scanner:
                    Add(element, scanner.IsScanning ? "[scanner] scanning (scan FILE)" : "[scanner]", "scanner");
                    return;
                case MapView map:
                    var centre = map.GetCurrentViewpoint(ViewpointType.CenterAndScale)?.TargetGeometry is MapPoint at
                        ? (MapPoint)GeometryEngine.Project(at, SpatialReferences.Wgs84) : null;
                    string shown = centre == null ? "no viewpoint" : FormattableString.Invariant($"{centre.Y:0.#####},{centre.X:0.#####} 1:{map.MapScale:0}");
                    Add(element, $"[map] {shown}, {map.GraphicsOverlays.Where(o => o.IsVisible).Sum(o => o.Graphics.Count)} graphics (tap N LAT,LON)", "map");
                    var colours = map.GraphicsOverlays.Where(o => o.IsVisible).SelectMany(o => o.Graphics.Select(g => Colour(o.Renderer, g))).Where(c => c != null).Distinct().ToList();
                    if (colours.Count > 0)
                    {
                        Add(null, "[drawn in] " + string.Join(", ", colours), null);
                    }
                    if (map.IsCalloutVisible)
                    {
                        // the callout's button is there only when it has an image
                        Add(map.Callout.ButtonImage == null ? null : element, $"[callout] {map.Callout.Text} {map.Callout.DetailText}", map.Callout.Text ?? string.Empty).Callout = true;
                    }
                    return;
                case Image image when image.Source is StreamImageSource picture && Drawn(picture):
                    // a photo or signature the app holds
                    if (texts != null)
                    {
                        texts.Add("[image]");
                    }
                    else
                    {
                        string zoom = image.Scale == 1 && image.TranslationX == 0 && image.TranslationY == 0 ? string.Empty
                            : FormattableString.Invariant($" zoomed {image.Scale:0.##}x, moved {image.TranslationX:0},{image.TranslationY:0}");
                        Add(element, "[image]" + zoom, "image");
                    }
                    return;
                case DocumentView document:
                    DocumentData data = document.Data;
                    string body = data?.Type == DocumentType.TXT ? Clean(Encoding.UTF8.GetString(data.Data ?? Array.Empty<byte>())) : string.Empty;
                    Add(element, data == null ? "[document]" : $"[document {data.Type}, {data.Data?.Length ?? 0} bytes] {body}", "document");
                    return;
                case WebView web:
                    string source = web.Source is HtmlWebViewSource html ? html.Html : (web.Source as UrlWebViewSource)?.Url;
                    Add(element, "[web] " + Clean(Regex.Replace(source ?? "", "<[^>]*>", " ")), "web");
                    return;
            }
            foreach (Element child in _platform.Children(element))
            {
                Walk(child, texts);
            }
        }

        /// <summary>Whether the view stands only in grid columns of no width, where a phone shows nothing of it.</summary>
        private static bool Narrowed(Element element) =>
            element.Parent is Grid grid && grid.ColumnDefinitions.Skip(Grid.GetColumn(element)).Take(Grid.GetColumnSpan(element)).ToList() is var columns
            && columns.Count > 0 && columns.All(c => c.Width.IsAbsolute && c.Width.Value == 0);

        /// <summary>Whether the image's stream has bytes to draw.</summary>
        private static bool Drawn(StreamImageSource source)
        {
            using (Stream stream = source.Stream(CancellationToken.None).Result)
            {
                return stream != null && stream.ReadByte() >= 0;
            }
        }

        /// <summary>One line for a row or tappable view with the texts of its labels; its buttons and the like get lines of their own.</summary>
        private Item Group(Element element, string kind)
        {
            Item item = Add(element, null, null);
            var texts = new List<string>();
            switch (element)
            {
                case Label label:
                    texts.Add(Text(label));
                    break;
                case TextCell cell:
                    texts.Add(cell.Text);
                    texts.Add(cell.Detail);
                    break;
                default:
                    foreach (Element child in _platform.Children(element))
                    {
                        Walk(child, texts);
                    }
                    break;
            }
            // An icon button names itself by its hidden caption (what a screen reader says), else by its glyphs.
            string cleaned = string.Join(" | ", texts.Select(Clean).Where(t => t.Length > 0));
            item.Name = cleaned.Length > 0 ? cleaned : Captions(element).FirstOrDefault(t => t.Length > 0)
                ?? string.Join(" ", texts.Select(Glyphs).Where(t => t.Length > 0));
            // Beside texts, labels that are only an icon (e.g. the Layers page's ticks) show by their glyphs at the end.
            string icons = cleaned.Length > 0 ? string.Concat(texts.Where(t => Clean(t).Length == 0 && Glyphs(t).Length > 0).Select(t => " " + Glyphs(t))) : string.Empty;
            item.Line = $"[{kind}] {item.Name}{(element is VisualElement visual ? State(visual) : "")}{(Selected(element) ? " (selected)" : "")}{icons}";
            return item;
        }

        /// <summary>Whether the option button (or its framed label) shows as selected.</summary>
        private static bool Selected(Element element) =>
            (element as IconLabelButton)?.IsSelected == true || (element as FramedLabel)?.IsSelected == true;

        private IEnumerable<string> Captions(Element element) =>
            _platform.Children(element).SelectMany(c => c is Label label ? new[] { Clean(Text(label)) } : Captions(c));

        private static string Text(Label label) =>
            label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text;

        private Item Add(Element view, string line, string name)
        {
            var item = new Item { View = view, Line = line, Name = name ?? string.Empty };
            _items.Add(item);
            return item;
        }

        /// <summary>The colour a graphic is drawn in: its renderer's symbol for the graphic's value, else the default one.</summary>
        private static string Colour(Renderer renderer, Graphic graphic)
        {
            if (!(renderer is UniqueValueRenderer unique))
            {
                return null;
            }
            string value = unique.FieldNames.Select(f => graphic.Attributes.TryGetValue(f, out object v) ? v?.ToString() : null).FirstOrDefault();
            Symbol symbol = unique.UniqueValues.FirstOrDefault(u => u.Values[0]?.ToString() == value)?.Symbol ?? unique.DefaultSymbol;
            System.Drawing.Color? colour = (symbol as SimpleMarkerSymbol)?.Color ?? (symbol as SimpleLineSymbol)?.Color ?? (symbol as SimpleFillSymbol)?.Color;
            return colour == null ? null : $"#{colour.Value.R:X2}{colour.Value.G:X2}{colour.Value.B:X2}";
        }

        private static string State(VisualElement element) =>
            !element.IsEnabled || (element is InputView input && input.IsReadOnly) ? " (disabled)" : string.Empty;

        /// <summary>The text without icon glyphs (private-use characters) and line breaks.</summary>
        private static string Clean(string text) =>
            new string((text ?? "").Where(c => !char.IsSurrogate(c) && (c < '\uE000' || c > '\uF8FF')).Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();

        /// <summary>Names of the icon glyphs in the text, e.g. icon-F0772.</summary>
        private static string Glyphs(string text)
        {
            var names = new List<string>();
            for (int i = 0; i < (text ?? "").Length; i += char.IsSurrogatePair(text, i) ? 2 : 1)
            {
                int code = char.ConvertToUtf32(text, i);
                if (code >= 0xE000 && (code <= 0xF8FF || code >= 0xF0000))
                {
                    names.Add("icon-" + code.ToString("X"));
                }
            }
            return string.Join(" ", names);
        }

        private string Execute(string command)
        {
            int space = command.IndexOf(' ');
            string verb = (space < 0 ? command : command.Substring(0, space)).ToLowerInvariant();
            string rest = space < 0 ? string.Empty : command.Substring(space + 1).Trim();
            Application app = _platform.App;
            try
            {
                switch (verb)
                {
                    case "":
                        return string.Empty;
                    case "tap":
                        (string spot, string where) = Split(rest);
                        if (Find(spot)?.View is MapView map && where.Contains(','))
                        {
                            double[] point = where.Split(',').Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
                            map.SimulateTap(new MapPoint(point[1], point[0], SpatialReferences.Wgs84));
                            return string.Empty;
                        }
                        return Tap(Find(rest));
                    case "type":
                        (string target, string value) = Split(rest);
                        return Type(Find(target), value);
                    case "pick":
                        return Pick(rest);
                    case "back":
                        return Back();
                    case "menu":
                        return Menu();
                    case "answer":
                        return Answer(rest);
                    case "touch":
                        return Touch(rest);
                    case "pull":
                        return Pull(Find(rest));
                    case "drag":
                        return Drag(rest);
                    case "pinch":
                    case "pan":
                        return Gesture(verb, rest);
                    case "photo":
                        if (!File.Exists(rest))
                        {
                            return "no file " + rest;
                        }
                        CrossMedia.NextPhotoPath = Path.GetFullPath(rest);
                        return "the camera will take " + CrossMedia.NextPhotoPath;
                    case "scan":
                        return Scan(rest);
                    case "tag":
                        return CrossNFC.Current.Deliver(rest) ? "tag read" : "no one is reading tags";
                    case "location":
                        double[] at = rest.Split(',').Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
                        Geolocation.Feed(at[0], at[1]);
                        CrossGeolocator.Current.Feed(at[0], at[1]);
                        return $"at {at[0].ToString(CultureInfo.InvariantCulture)},{at[1].ToString(CultureInfo.InvariantCulture)}";
                    case "link":
                        app.SendOnAppLinkRequestReceived(new Uri(rest));
                        return string.Empty;
                    case "network":
                        // none | internet (over WiFi) | mobile (internet over cellular data)
                        Xamarin.Essentials.Implementation.ConnectivityImplementation.Set(rest == "none" ? NetworkAccess.None : NetworkAccess.Internet,
                            rest == "none" ? new ConnectionProfile[0] : new[] { rest == "mobile" ? ConnectionProfile.Cellular : ConnectionProfile.WiFi });
                        return string.Empty;
                    case "sleep":
                        app.SendSleep();
                        _asleep = true;
                        return "asleep";
                    case "resume":
                        app.SendResume();
                        _asleep = false;
                        return string.Empty;
                    case "quit":
                        _quit = true;
                        return "bye";
                    default:
                        return Help;
                }
            }
            catch (FormatException e)
            {
                return e.Message + " " + Help;
            }
            catch (Exception e)
            {
                // On the phone an exception out of a touch handler ends the app; here it is shown.
                return "crash: " + e;
            }
        }

        /// <summary>The item by its number, else by its text (whole, then part); buttons and the like before plain labels.</summary>
        private Item Find(string target)
        {
            var numbered = _items.Where(i => i.View != null).ToList();
            if (int.TryParse(target, out int number))
            {
                return number >= 1 && number <= numbered.Count ? numbered[number - 1] : null;
            }
            return numbered.OrderBy(i => i.Plain).FirstOrDefault(i => string.Equals(i.Name, target, StringComparison.OrdinalIgnoreCase))
                ?? numbered.OrderBy(i => i.Plain).FirstOrDefault(i => target.Length > 0 && i.Name.IndexOf(target, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>Splits `target value`; a target with spaces is written in quotes.</summary>
        private static (string Target, string Value) Split(string text)
        {
            if (text.StartsWith("\"", StringComparison.Ordinal) && text.IndexOf('"', 1) > 0)
            {
                int end = text.IndexOf('"', 1);
                return (text.Substring(1, end - 1), text.Substring(end + 1).Trim());
            }
            int space = text.IndexOf(' ');
            return space < 0 ? (text, string.Empty) : (text.Substring(0, space), text.Substring(space + 1));
        }

        private string Tap(Item item)
        {
            switch (item?.View)
            {
                case null:
                    return "nothing like that on the screen";
                case VisualElement disabled when !disabled.IsEnabled:
                    return "disabled";
                case Button button:
                    // Only Clicked is sent, whereas a finger on the phone also raises Pressed and
                    // Released first.
                    button.SendClicked();
                    return string.Empty;
                case Switch toggle:
                    toggle.IsToggled = !toggle.IsToggled;
                    return string.Empty;
                case CheckBox check:
                    check.IsChecked = !check.IsChecked;
                    return string.Empty;
                case Picker picker:
                    return "choose with: pick N ITEM";
            }
            if (item.Row != null)
            {
                return Select(item);
            }
            if (item.Callout && item.View is MapView map)
            {
                map.Callout.OnButtonClick?.Invoke(map.Callout.Tag);
                return string.Empty;
            }
            for (Element e = item.View; e != null; e = e.Parent)
            {
                if (e is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList() is var taps && taps.Count > 0)
                {
                    // Tapped is sent once to each tap recognizer of the nearest view that has any,
                    // whatever its NumberOfTapsRequired, so a double-tap recognizer fires from one
                    // tap here. On the phone it needs that many taps.
                    taps.ForEach(t => t.SendTapped(view));
                    return string.Empty;
                }
            }
            return "nothing happens";
        }

        private static string Type(Item item, string value)
        {
            switch (item?.View)
            {
                case null:
                    return "nothing like that on the screen";
                case InputView input when !input.IsEnabled || input.IsReadOnly:
                    return "disabled";
                case InputView input:
                    // The whole value arrives in one assignment, so TextChanged fires once rather
                    // than once per keystroke. No Focused or Unfocused is raised, and no Completed
                    // for an Entry.
                    input.Text = value;
                    // leaving an editor ends the edit
                    (input as Editor)?.SendCompleted();
                    return string.Empty;
                case Picker picker:
                    return Choose(picker, value);
                default:
                    return "cannot type there";
            }
        }

        private string Pick(string text)
        {
            Item item = Find(text);
            if (item?.Row != null)
            {
                return Select(item);
            }
            (string target, string value) = Split(text);
            return Find(target)?.View is Picker picker ? Choose(picker, value) : "no such list row or picker";
        }

        private static string Choose(Picker picker, string value)
        {
            int index = int.TryParse(value, out int number) ? number - 1
                : picker.Items.ToList().FindIndex(i => string.Equals(i, value, StringComparison.OrdinalIgnoreCase));
            if (index < 0 || index >= picker.Items.Count)
            {
                return "choose one of: " + string.Join(" | ", picker.Items);
            }
            picker.SelectedIndex = index;
            return string.Empty;
        }

        /// <summary>Selects a list row the way the list's platform view does.</summary>
        private string Select(Item item)
        {
            switch (item.View is VisualElement row && !row.IsEnabled ? null : item.List)
            {
                case ListView list:
                    list.NotifyRowTapped(_platform.Rows(list).Select(r => r.Row).ToList().IndexOf(item.View), (Cell)item.View);
                    return string.Empty;
                case SelectableItemsView list when list.SelectionMode == SelectionMode.Multiple:
                    if (!list.SelectedItems.Remove(item.Row))
                    {
                        list.SelectedItems.Add(item.Row);
                    }
                    return string.Empty;
                case LiteList _:
                    var view = (View)item.View;
                    view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList().ForEach(t => t.SendTapped(view));
                    return string.Empty;
                case SelectableItemsView list when list.SelectionMode == SelectionMode.Single:
                    list.SelectedItem = item.Row;
                    return string.Empty;
                case ItemsView _ when item.View is View tapped && tapped.GestureRecognizers.OfType<TapGestureRecognizer>().Any():
                    // a row that takes the tap itself
                    tapped.GestureRecognizers.OfType<TapGestureRecognizer>().ToList().ForEach(t => t.SendTapped(tapped));
                    return string.Empty;
                default:
                    return "this row cannot be selected";
            }
        }

        private string Back()
        {
            object dialog = _platform.Dialogs.LastOrDefault();
            if (dialog != null)
            {
                _platform.Dialogs.Remove(dialog);
                (dialog as AlertArguments)?.SetResult(false);
                (dialog as ActionSheetArguments)?.SetResult((dialog as ActionSheetArguments).Cancel);
                return "dialog closed";
            }
            if (_platform.Popups.LastOrDefault() is Page popup)
            {
                if (!popup.SendBackButtonPressed())
                {
                    PopupNavigation.Instance.PopAsync();
                }
                return string.Empty;
            }
            Page root = _platform.Root;
            if (root == null || root.SendBackButtonPressed())
            {
                return string.Empty;
            }
            if (root != _platform.App.MainPage)
            {
                _platform.App.MainPage.Navigation.PopModalAsync();
                return string.Empty;
            }
            return "nothing to go back to: the phone would leave the app";
        }

        private string Menu()
        {
            for (Page page = _platform.Root; page != null; page = (page as IPageContainer<Page>)?.CurrentPage)
            {
                if (page is FlyoutPage flyout)
                {
                    flyout.IsPresented = !flyout.IsPresented;
                    return string.Empty;
                }
            }
            return "no side menu here";
        }

        private string Answer(string text)
        {
            object dialog = _platform.Dialogs.LastOrDefault();
            switch (dialog)
            {
                case AlertArguments alert:
                    bool accept = alert.Accept != null && string.Equals(text, alert.Accept, StringComparison.OrdinalIgnoreCase);
                    if (!accept && alert.Accept != null && !string.Equals(text, alert.Cancel, StringComparison.OrdinalIgnoreCase))
                    {
                        return $"answer {alert.Accept} or {alert.Cancel}";
                    }
                    _platform.Dialogs.Remove(dialog);
                    alert.SetResult(accept);
                    return string.Empty;
                case ActionSheetArguments sheet:
                    var choices = Choices(sheet).ToList();
                    string choice = int.TryParse(text, out int n) && n >= 1 && n <= choices.Count ? choices[n - 1]
                        : choices.FirstOrDefault(c => string.Equals(c, text, StringComparison.OrdinalIgnoreCase));
                    if (choice == null)
                    {
                        return "answer one of: " + string.Join(" | ", choices);
                    }
                    _platform.Dialogs.Remove(dialog);
                    sheet.SetResult(choice);
                    return string.Empty;
                default:
                    return "no question to answer";
            }
        }

        private static IEnumerable<string> Choices(ActionSheetArguments sheet) =>
            (sheet.Buttons ?? Enumerable.Empty<string>()).Concat(new[] { sheet.Destruction, sheet.Cancel }).Where(b => b != null);

        /// <summary>touch N x,y x,y ...: a finger pressed at the first point, moved to each of the others, lifted where it last moved.</summary>
        private string Touch(string text)
        {
            string[] parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Element element = parts.Length > 1 ? Find(parts[0])?.View : null;
            while (element != null && !element.Effects.OfType<TouchEffect>().Any())
            {
                element = element.Parent;
            }
            if (element == null)
            {
                return "touch N x,y x,y ...: N must take touches";
            }
            var points = parts.Skip(1).Select(p => p.Split(','))
                .Select(p => new Point(double.Parse(p[0], CultureInfo.InvariantCulture), double.Parse(p[1], CultureInfo.InvariantCulture))).ToList();
            _platform.Layout();
            var steps = new List<(TouchActionType Type, Point At)> { (TouchActionType.Pressed, points[0]) };
            steps.AddRange(points.Skip(1).Select(p => (TouchActionType.Moved, p)));
            steps.Add((TouchActionType.Released, points[points.Count - 1]));
            foreach ((TouchActionType type, Point at) in steps)
            {
                foreach (TouchEffect effect in element.Effects.OfType<TouchEffect>())
                {
                    // Each step follows the last with touch id 1 and no time between them, whereas
                    // a real finger spreads its moves over time and reports many in-between
                    // points.
                    effect.OnTouchAction(element, new TouchActionEventArgs(1, type, at, type != TouchActionType.Released));
                }
            }
            return string.Empty;
        }

        /// <summary>pull N: the finger pulls the list of N down, as its RefreshView's renderer reports it.</summary>
        private static string Pull(Item item)
        {
            Element element = item?.View;
            while (element != null && !(element is RefreshView))
            {
                element = element.Parent;
            }
            if (!(element is RefreshView refresh) || !refresh.IsEnabled)
            {
                return "pull N: N must be in a list that pulls";
            }
            ((IElementController)refresh).SetValueFromRenderer(RefreshView.IsRefreshingProperty, true);
            return string.Empty;
        }

        /// <summary>drag N M: the finger holds row N and drops it on row M of the same list.</summary>
        private string Drag(string text)
        {
            (string target, string place) = Split(text);
            Item item = Find(target);
            var rows = item?.List == null ? null : _platform.Rows(item.List);
            if (rows == null || !int.TryParse(place, out int to) || to < 1 || to > rows.Count)
            {
                return "drag N M: N a list row, M its place";
            }
            var from = item.View as View;
            DragGestureRecognizer drag = from?.GestureRecognizers.OfType<DragGestureRecognizer>().FirstOrDefault(d => d.CanDrag);
            if (drag == null)
            {
                return "this row does not move";
            }
            DragStartingEventArgs start = drag.SendDragStarting(from);
            var onto = start.Cancel ? null : rows[to - 1].Row as View;
            foreach (DropGestureRecognizer drop in onto?.GestureRecognizers.OfType<DropGestureRecognizer>().ToList() ?? new List<DropGestureRecognizer>())
            {
                // The drop goes straight onto row M: the rows passed on the way get no DragOver,
                // and no DragLeave is sent, unlike a real drag.
                drop.SendDragOver(new DragEventArgs(start.Data));
                drop.SendDrop(new DropEventArgs(start.Data.View));
            }
            drag.SendDropCompleted(new DropCompletedEventArgs());
            return string.Empty;
        }

        /// <summary>pinch N SCALE (two fingers spread or close) and pan N DX,DY (one finger moves): started, changed, ended on N's own recognizers.</summary>
        private string Gesture(string verb, string text)
        {
            (string target, string value) = Split(text);
            var view = Find(target)?.View as View;
            double[] amount = value.Split(',').Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
            var recognizers = view?.GestureRecognizers.ToList() ?? new List<IGestureRecognizer>();
            _platform.Layout();
            if (verb == "pinch" && recognizers.OfType<PinchGestureRecognizer>().Any())
            {
                var centre = new Point(0.5, 0.5);
                foreach (PinchGestureRecognizer pinch in recognizers.OfType<PinchGestureRecognizer>())
                {
                    // The whole scale arrives in one SendPinch at the view's centre, whereas
                    // pinching on the phone reports many small scale steps around the fingers'
                    // midpoint.
                    pinch.SendPinchStarted(view, centre);
                    pinch.SendPinch(view, amount[0], centre);
                    pinch.SendPinchEnded(view);
                }
                return string.Empty;
            }
            if (verb == "pan" && amount.Length == 2 && recognizers.OfType<PanGestureRecognizer>().Any())
            {
                foreach (PanGestureRecognizer pan in recognizers.OfType<PanGestureRecognizer>())
                {
                    pan.SendPanStarted(view, 1);
                    // The whole distance is one update with one touch point, whereas a real pan
                    // reports many running totals on the way.
                    pan.SendPan(view, amount[0], amount[1], 1);
                    pan.SendPanCompleted(view, 1);
                }
                return string.Empty;
            }
            return verb == "pinch" ? "pinch N SCALE: N must zoom" : "pan N DX,DY: N must move";
        }

        private string Scan(string file)
        {
            if (!File.Exists(file))
            {
                return "no file " + file;
            }
            ZXingScannerView scanner = Scanner(_platform.TopPage);
            if (scanner == null)
            {
                return "no scanner on the screen";
            }
            var result = scanner.Feed(file);
            return result == null ? "no code found in " + file : "scanned " + result.Text;
        }

        private ZXingScannerView Scanner(Element element)
        {
            foreach (Element child in element == null ? Enumerable.Empty<Element>() : _platform.Children(element))
            {
                if (child is VisualElement visual && !visual.IsVisible)
                {
                    continue;
                }
                ZXingScannerView found = child as ZXingScannerView ?? Scanner(child);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        private sealed class Item
        {
            public Element View;
            public string Line;
            public string Name;
            public object Row;
            public Element List;
            public bool Plain;
            public bool Callout;
        }
    }
}
