// Stand-in for the phone platform (the Android activity and Xamarin.Forms' Android platform): one main
// thread with a SynchronizationContext and timers, Xamarin.Forms' platform services, the pages shown
// with their Appearing/Disappearing, dialogs waiting for the user, the platform part of the app's
// effects and the DependencyService services the pages ask of the platform. No renderers: the text
// screen (Screen.cs) shows what this class keeps.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DalvaNex.Client.CustomControls;
using DalvaNex.Client.Effects;
using DalvaNex.Client.Interfaces;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace DalvaNex.Host
{
    /// <summary>
    /// The phone's part: main thread, platform services, shown pages, dialogs and effects.
    /// </summary>
    public sealed class Platform : IPlatformServices, ISystemResourcesProvider
    {
        private static readonly HttpClient _http = new HttpClient();
        private readonly BlockingCollection<(Action Action, bool Activity)> _queue = new BlockingCollection<(Action, bool)>();
        private readonly Thread _thread;
        private readonly HashSet<Timer> _timers = new HashSet<Timer>();
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();
        private readonly ConditionalWeakTable<ItemsView, Dictionary<object, View>> _rows = new ConditionalWeakTable<ItemsView, Dictionary<object, View>>();
        private readonly List<string> _notes = new List<string>();
        private List<Page> _shown = new List<Page>();
        private HashSet<Element> _loaded = new HashSet<Element>();
        private int _pending;
        private int _operations;
        private int _requests;
        private long _lastActivity;

        public Platform()
        {
            _thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            _thread.Start();
        }

        /// <summary>The running app, null before Start.</summary>
        public Application App { get; private set; }

        /// <summary>DisplayAlert (AlertArguments) and DisplayActionSheet (ActionSheetArguments) waiting for an answer, the last on top.</summary>
        public List<object> Dialogs { get; } = new List<object>();

        /// <summary>Whether the app asked to quit.</summary>
        public bool HasQuit { get; private set; }

        /// <summary>Screen size in device-independent units.</summary>
        public static Size ScreenSize => new Size(DeviceDisplay.MainDisplayInfo.Width / DeviceDisplay.MainDisplayInfo.Density,
            DeviceDisplay.MainDisplayInfo.Height / DeviceDisplay.MainDisplayInfo.Density);

        /// <summary>On the main thread: sets Xamarin.Forms' platform, creates the app and starts it.</summary>
        public void Start(Func<Application> createApp)
        {
            Device.PlatformServices = this;
            Device.Info = new ScreenInfo();
            Ticker.SetDefault(null);
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(this);
            DependencyService.RegisterSingleton<IImageTransformationService>(new ImageTransformation());
            DependencyService.RegisterSingleton<IDocumentService>(new DocumentPreview());
            // On the phone the platform answers these messages by opening a dialog box. Here each
            // request only waits in Dialogs until the screen's answer or back command completes
            // it, so the code awaiting it stays suspended until then.
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, args) => Dialogs.Add(args));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, args) => Dialogs.Add(args));
            Launcher.Opened += OnLauncherOpened;
            _subscriptions.Add(DiagnosticListener.AllListeners.Subscribe(new Observer<DiagnosticListener>(OnListener)));
            App = createApp();
            App.DescendantAdded += (sender, e) => Hook(e.Element);
            App.ModalPushing += (sender, e) => HookAll(e.Modal);
            HookAll(App);
            App.SendStart();
        }

        /// <summary>Ends the main thread; posted work is dropped.</summary>
        public void Stop()
        {
            if (!IsInvokeRequired)
            {
                throw new InvalidOperationException("Stop from outside the main thread.");
            }
            Invoke(() =>
            {
                // The phone's process ends here: what the app left in process-wide stores goes with it,
                // so an app started later in this process starts clean.
                while (PopupNavigation.Instance.PopupStack.Count > 0)
                {
                    PopupNavigation.Instance.PopAsync(false);
                }
                MethodInfo clear = typeof(MessagingCenter).GetMethod("ClearSubscribers", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
                clear?.Invoke(clear.IsStatic ? null : MessagingCenter.Instance, null);
                Launcher.Opened -= OnLauncherOpened;
                return 0;
            });
            _queue.CompleteAdding();
            _thread.Join(TimeSpan.FromSeconds(10));
            lock (_timers)
            {
                foreach (Timer timer in _timers)
                {
                    timer.Dispose();
                }
                _timers.Clear();
            }
            _subscriptions.ForEach(s => s.Dispose());
        }

        /// <summary>Runs the function on the main thread and returns its result.</summary>
        public T Invoke<T>(Func<T> function)
        {
            if (!IsInvokeRequired)
            {
                return function();
            }
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() =>
            {
                try
                {
                    done.SetResult(function());
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
            if (!done.Task.Wait(TimeSpan.FromMinutes(2)))
            {
                throw new TimeoutException("The main thread did not answer.");
            }
            return done.Task.Result;
        }

        /// <summary>
        /// Waits until the app is quiet: no work queued for the main thread, no HTTP request open, no
        /// more busy pool threads than at the start, for `quiet`, or for `patience` while async void
        /// methods run (they may wait for the user); at most `max`.
        /// </summary>
        public void Settle(TimeSpan quiet, TimeSpan patience, TimeSpan max)
        {
            int baseline = BusyWorkers();
            var watch = Stopwatch.StartNew();
            Volatile.Write(ref _lastActivity, Environment.TickCount64);
            while (watch.Elapsed < max)
            {
                Thread.Sleep(10);
                if (Volatile.Read(ref _pending) > 0 || Volatile.Read(ref _requests) > 0 || BusyWorkers() > baseline)
                {
                    Volatile.Write(ref _lastActivity, Environment.TickCount64);
                    continue;
                }
                TimeSpan wait = Volatile.Read(ref _operations) > 0 && Dialogs.Count == 0 ? patience : quiet;
                if (Environment.TickCount64 - Volatile.Read(ref _lastActivity) >= wait.TotalMilliseconds)
                {
                    return;
                }
            }
        }

        /// <summary>Takes the notes (opened links, crashes) gathered since the last call.</summary>
        public List<string> TakeNotes()
        {
            lock (_notes)
            {
                var notes = _notes.ToList();
                _notes.Clear();
                return notes;
            }
        }

        /// <summary>The modal page on top, else the main page.</summary>
        public Page Root => App?.MainPage == null ? null : App.MainPage.Navigation.ModalStack.LastOrDefault() ?? App.MainPage;

        /// <summary>Popups shown above the pages, the last on top.</summary>
        public IReadOnlyList<Page> Popups => PopupNavigation.Instance.PopupStack;

        /// <summary>The page the user sees on top: a popup, the open side menu or the current page.</summary>
        public Page TopPage
        {
            get
            {
                Page page = Popups.LastOrDefault() ?? Root;
                while (true)
                {
                    switch (page)
                    {
                        case FlyoutPage flyout:
                            page = flyout.IsPresented ? flyout.Flyout : flyout.Detail;
                            break;
                        case IPageContainer<Page> container when container.CurrentPage != null:
                            page = container.CurrentPage;
                            break;
                        default:
                            return page;
                    }
                }
            }
        }

        /// <summary>The element's children as the screen shows them: list rows, a cell's view, else its logical children.</summary>
        public IEnumerable<Element> Children(Element element)
        {
            var rows = Rows(element);
            if (rows != null)
            {
                return rows.Select(r => r.Row);
            }
            if (element is ViewCell cell)
            {
                return cell.View == null ? Enumerable.Empty<Element>() : new Element[] { cell.View };
            }
            return ((IElementController)element).LogicalChildren;
        }

        /// <summary>The rows of a list (its item and the cell or view that shows it), null when the element is no list.</summary>
        public IList<(object Item, Element Row)> Rows(Element list)
        {
            switch (list)
            {
                case ListView listView:
                    // Every templated cell is listed, whereas Android's list view creates cells
                    // only for the rows scrolled into view.
                    return ((ITemplatedItemsView<Cell>)listView).TemplatedItems.Select(c => (c.BindingContext, (Element)c)).ToList();
                case ItemsView items:
                    var made = _rows.GetOrCreateValue(items);
                    var shown = (items.ItemsSource ?? Array.Empty<object>()).Cast<object>().ToList();
                    foreach (object gone in made.Keys.Except(shown).ToList())
                    {
                        items.RemoveLogicalChild(made[gone]);
                        made.Remove(gone);
                    }
                    // A view is made for every item and kept for that item until it leaves
                    // ItemsSource, whereas Android's CollectionView creates and recycles views
                    // only for visible rows. Items are matched by equality, so an item listed
                    // twice shares one view here.
                    return shown.Select(item => (item, (Element)(made.TryGetValue(item, out View v) ? v : made[item] = MakeRow(items, item)))).ToList();
                case LiteList lite:
                    // LiteList's rows: tappable ContentViews around each item's view, in its StackLayout.
                    var stack = Find<StackLayout>(lite);
                    return stack == null ? new List<(object, Element)>()
                        : stack.Children.OfType<ContentView>().Select(r => (r.Content?.BindingContext, (Element)r)).ToList();
                default:
                    return null;
            }
        }

        private static T Find<T>(Element element) where T : Element
        {
            foreach (Element child in ((IElementController)element).LogicalChildren)
            {
                T found = child as T ?? Find<T>(child);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>Posts work to the main thread; `activity` false for animation frames, which do not keep the app busy.</summary>
        public void Post(Action action, bool activity = true)
        {
            if (activity)
            {
                Interlocked.Increment(ref _pending);
            }
            try
            {
                _queue.Add((action, activity));
            }
            catch (InvalidOperationException)
            {
                // stopped: the app is gone
            }
        }

        private void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new MainContext(this));
            bool changed = false;
            foreach ((Action action, bool activity) in _queue.GetConsumingEnumerable())
            {
                changed |= activity;
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    // On the phone an exception escaping to the main loop ends the app; here it is shown.
                    Note("crash: " + e);
                }
                // Appearing, Disappearing, layout and Loaded/Unloaded come only once the queue has
                // drained after work that counted as activity. On the phone each page's renderer
                // sends them as the page is shown, so code that checks them in the same step as a
                // push sees them later here.
                if (changed && _queue.Count == 0 && App != null)
                {
                    changed = false;
                    try
                    {
                        Refresh();
                    }
                    catch (Exception e)
                    {
                        Note("crash: " + e);
                    }
                }
                if (activity)
                {
                    Volatile.Write(ref _lastActivity, Environment.TickCount64);
                    Interlocked.Decrement(ref _pending);
                }
            }
        }

        /// <summary>
        /// What a renderer does when the screen changes: pages that came get laid out and Appearing,
        /// pages that went get Disappearing; views with the lifecycle effect get Loaded/Unloaded.
        /// </summary>
        private void Refresh()
        {
            var shown = new List<Page>();
            if (Root != null)
            {
                Collect(Root, shown);
            }
            foreach (Page popup in Popups)
            {
                Collect(popup, shown);
            }
            foreach (Page page in _shown.Except(shown).Reverse())
            {
                page.SendDisappearing();
            }
            var came = shown.Except(_shown).ToList();
            _shown = shown;
            foreach (Page page in came)
            {
                // On the phone each page's renderer sets this as it attaches; with no renderers it
                // is set here, before the first layout of the page.
                page.IsPlatformEnabled = true;
                if (page is FlyoutPage flyout)
                {
                    var controller = (IFlyoutPageController)flyout;
                    controller.FlyoutBounds = new Rectangle(0, 0, ScreenSize.Width * 0.8, ScreenSize.Height);
                    controller.DetailBounds = new Rectangle(Point.Zero, ScreenSize);
                }
            }
            if (came.Count > 0)
            {
                Layout();
            }
            foreach (Page page in came)
            {
                page.SendAppearing();
            }
            var loaded = new HashSet<Element>();
            foreach (Page page in shown)
            {
                Realize(page, true, loaded);
            }
            foreach (Element element in _loaded.Except(loaded))
            {
                element.Effects.OfType<ViewLifecycleEffect>().ToList().ForEach(e => e.SendUnloaded(element));
            }
            foreach (Element element in loaded.Except(_loaded))
            {
                element.Effects.OfType<ViewLifecycleEffect>().ToList().ForEach(e => e.SendLoaded(element));
            }
            _loaded = loaded;
        }

        /// <summary>Lays the shown pages out on the screen.</summary>
        public void Layout()
        {
            foreach (Page page in _shown.Where(p => p.Parent is Application || p.Parent == null))
            {
                page.Layout(new Rectangle(Point.Zero, ScreenSize));
                page.ForceLayout();
            }
        }

        private static void Collect(Page page, List<Page> shown)
        {
            shown.Add(page);
            switch (page)
            {
                case FlyoutPage flyout:
                    if (flyout.Detail != null)
                    {
                        Collect(flyout.Detail, shown);
                    }
                    if (flyout.IsPresented && flyout.Flyout != null)
                    {
                        Collect(flyout.Flyout, shown);
                    }
                    break;
                case IPageContainer<Page> container when container.CurrentPage != null:
                    Collect(container.CurrentPage, shown);
                    break;
            }
        }

        /// <summary>Gives the page's views their platform part (as renderers do) and gathers the visible ones with the lifecycle effect.</summary>
        private void Realize(Element element, bool visible, HashSet<Element> loaded)
        {
            foreach (Element child in Children(element))
            {
                if (child is Page)
                {
                    continue;
                }
                Hook(child);
                bool shown = visible && !(child is VisualElement visual && !visual.IsVisible);
                if (shown && child.Effects.OfType<ViewLifecycleEffect>().Any())
                {
                    loaded.Add(child);
                }
                Realize(child, shown, loaded);
            }
        }

        private void HookAll(Element element)
        {
            Hook(element);
            foreach (Element child in ((IElementController)element).LogicalChildren)
            {
                HookAll(child);
            }
        }

        private void Hook(Element element)
        {
            if (element is VisualElement visual)
            {
                visual.IsPlatformEnabled = true;
            }
            // The scroll view's renderer scrolls and reports the end of each ScrollToAsync.
            if (element is IScrollViewController scroll)
            {
                scroll.ScrollToRequested -= OnScrollToRequested;
                scroll.ScrollToRequested += OnScrollToRequested;
            }
        }

        private void OnScrollToRequested(object sender, ScrollToRequestedEventArgs e)
        {
            var scroll = (IScrollViewController)sender;
            Point to = e.Mode == ScrollToMode.Element
                ? scroll.GetScrollPositionForElement((VisualElement)e.Element, e.Position)
                : new Point(e.ScrollX, e.ScrollY);
            Post(() =>
            {
                // The position jumps at once, e.ShouldAnimate is not read, and it is only kept
                // from going below zero. Android's scroll view animates when asked and stops at
                // the end of its content.
                scroll.SetScrolledPosition(Math.Max(0, to.X), Math.Max(0, to.Y));
                scroll.SendScrollFinished();
            });
        }

        private View MakeRow(ItemsView items, object item)
        {
            DataTemplate template = items.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, items) : items.ItemTemplate;
            View view = template?.CreateContent() as View ?? new Label { Text = item?.ToString() };
            view.BindingContext = item;
            items.AddLogicalChild(view);
            return view;
        }

        private void Note(string text)
        {
            lock (_notes)
            {
                _notes.Add(text);
            }
        }

        private void OnLauncherOpened(object sender, string uri) => Note("opened " + uri);

        private static int BusyWorkers()
        {
            ThreadPool.GetMaxThreads(out int max, out _);
            ThreadPool.GetAvailableThreads(out int available, out _);
            return max - available;
        }

        private void OnListener(DiagnosticListener listener)
        {
            // HTTP requests in flight keep the app busy.
            if (listener.Name == "HttpHandlerDiagnosticListener")
            {
                _subscriptions.Add(listener.Subscribe(new Observer<KeyValuePair<string, object>>(e =>
                {
                    if (e.Key == "System.Net.Http.HttpRequestOut.Start")
                    {
                        Interlocked.Increment(ref _requests);
                    }
                    else if (e.Key == "System.Net.Http.HttpRequestOut.Stop")
                    {
                        Interlocked.Decrement(ref _requests);
                        Volatile.Write(ref _lastActivity, Environment.TickCount64);
                    }
                }), name => name.StartsWith("System.Net.Http.HttpRequestOut", StringComparison.Ordinal)));
            }
        }

        // IPlatformServices

        public bool IsInvokeRequired => Thread.CurrentThread != _thread;

        public string RuntimePlatform => Device.Android;

        /// <summary>
        /// Always Light in this stub, whereas Android reports the device's dark or light setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => Post(action);

        public Ticker CreateTicker() => new FrameTicker(this);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 96;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                default: return 14;
            }
        }

        /// <summary>
        /// Every name gives Color.Default in this stub, whereas Android looks its named platform
        /// colours up in its resources.
        /// </summary>
        public Color GetNamedColor(string name) => Color.Default;

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => _http.GetStreamAsync(uri, cancellationToken);

        public IIsolatedStorageFile GetUserStoreForApplication() => new Store(FileSystem.AppDataDirectory);

        /// <summary>
        /// Only noted for the screen to print, whereas Android hands the URI to an activity that
        /// opens it.
        /// </summary>
        public void OpenUriAction(Uri uri) => Note("opened " + uri);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            // Ticks come from a thread-pool timer at a fixed period, each posted to the main
            // thread, and the timer is dropped the first time the callback returns false. Android
            // instead waits the interval again only after the callback has run and returned true.
            timer = new Timer(_ => Post(() =>
            {
                if (!callback())
                {
                    lock (_timers)
                    {
                        _timers.Remove(timer);
                    }
                    timer.Dispose();
                }
            }));
            lock (_timers)
            {
                _timers.Add(timer);
            }
            timer.Change(interval, interval);
        }

        public void QuitApplication()
        {
            HasQuit = true;
            Note("the app quit");
        }

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            // A rough size: 7 units a character on lines 20 units high, at least one line.
            string text = (view as Label)?.Text ?? (view as Button)?.Text ?? (view as InputView)?.Text ?? string.Empty;
            // For example, 30 characters under a width of 100 give width min(210, 100) = 100,
            // lines ceil(210 / 100) = 3 and height 60; with no text the size is 0 by 20. Android
            // measures the platform view instead.
            double width = Math.Min(7 * text.Length, double.IsInfinity(widthConstraint) ? double.MaxValue : widthConstraint);
            double lines = width > 0 ? Math.Max(1, Math.Ceiling(7 * text.Length / width)) : 1;
            return new SizeRequest(new Size(width, 20 * lines));
        }

        // ISystemResourcesProvider

        public IResourceDictionary GetSystemResources() => new ResourceDictionary();

        /// <summary>The main thread's context: posts to the queue and counts async void methods running.</summary>
        private sealed class MainContext : SynchronizationContext
        {
            private readonly Platform _platform;

            public MainContext(Platform platform)
            {
                _platform = platform;
            }

            public override void Post(SendOrPostCallback d, object state) => _platform.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state) => _platform.Invoke(() =>
            {
                d(state);
                return 0;
            });

            public override void OperationStarted() => Interlocked.Increment(ref _platform._operations);

            public override void OperationCompleted() => Interlocked.Decrement(ref _platform._operations);

            public override SynchronizationContext CreateCopy() => this;
        }

        /// <summary>Animation frames every 16 ms on the main thread.</summary>
        private sealed class FrameTicker : Ticker
        {
            private readonly Platform _platform;
            private Timer _timer;
            private int _queued;

            public FrameTicker(Platform platform)
            {
                _platform = platform;
            }

            protected override void EnableTimer()
            {
                // Frames come from a 16 ms thread-pool timer, and _queued lets at most one wait in
                // the queue, so a busy main thread skips frames rather than piling them up. Each
                // frame is posted as non-activity, so animations alone never keep Settle waiting.
                // Android's ticker follows the display's frames instead.
                _timer = new Timer(_ =>
                {
                    if (_platform._queue.IsAddingCompleted)
                    {
                        DisableTimer();
                    }
                    else if (Interlocked.Exchange(ref _queued, 1) == 0)
                    {
                        _platform.Post(() =>
                        {
                            _queued = 0;
                            SendSignals(-1);
                        }, false);
                    }
                }, null, 16, 16);
            }

            protected override void DisableTimer()
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        /// <summary>The phone's screen for Device.Info.</summary>
        private sealed class ScreenInfo : Xamarin.Forms.Internals.DeviceInfo
        {
            public override Size PixelScreenSize => new Size(DeviceDisplay.MainDisplayInfo.Width, DeviceDisplay.MainDisplayInfo.Height);

            public override Size ScaledScreenSize => ScreenSize;

            public override double ScalingFactor => DeviceDisplay.MainDisplayInfo.Density;
        }

        /// <summary>The app's isolated storage: a folder.</summary>
        private sealed class Store : IIsolatedStorageFile
        {
            private readonly string _root;

            public Store(string root)
            {
                _root = root;
            }

            public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Full(path)));

            public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));

            public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));

            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) =>
                Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));

            private string Full(string path) => Path.Combine(_root, path);
        }

        private sealed class Observer<T> : IObserver<T>
        {
            private readonly Action<T> _next;

            public Observer(Action<T> next)
            {
                _next = next;
            }

            public void OnCompleted()
            {
            }

            public void OnError(Exception error)
            {
            }

            public void OnNext(T value) => _next(value);
        }
    }
}
