// Stand-in for the Xamarin.Forms platform (a renderer is not rebuilt here): Device.PlatformServices
// with RuntimePlatform "Android", Device.Info and the system resources; the page lifecycle (a page
// that becomes current is platform-enabled and gets Appearing, the page it replaces Disappearing);
// a navigation page's pop that ends, as a renderer's does, after the handler that asked for it has
// returned; alerts and action sheets answered by AnswerAlert/AnswerActionSheet and recorded; OpenUri
// recorded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Headless
{
    public static class HeadlessForms
    {
        static readonly HashSet<Page> attached = new HashSet<Page>();
        static readonly object subscriber = new object();
        static Application application;

        /// <summary>Answers each alert with SetResult, now or later; by default the cancel button (false).</summary>
        public static Action<AlertArguments> AnswerAlert = alert => alert.SetResult(false);
        /// <summary>Answers each action sheet; by default its cancel button.</summary>
        public static Func<ActionSheetArguments, string> AnswerActionSheet = sheet => sheet.Cancel;
        /// <summary>Called for every page that appears and every alert, for printing.</summary>
        public static Action<string> Log = text => { };

        /// <summary>Held while main-thread work runs; hold it to read the UI between two such runs.</summary>
        public static readonly object MainThread = new object();

        static readonly List<Task> posted = new List<Task>();

        public static List<AlertArguments> Alerts { get; } = new List<AlertArguments>();
        public static List<Uri> OpenedUris { get; } = new List<Uri>();

        public static void Init()
        {
            Device.PlatformServices = new PlatformServices();
            Device.Info = new HeadlessDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            MessagingCenter.Subscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName, (page, alert) =>
            {
                lock (Alerts)
                    Alerts.Add(alert);
                Log($"Alert: {alert.Title}: {alert.Message} [{alert.Accept}/{alert.Cancel}]");
                AnswerAlert(alert);
            });
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(subscriber, Page.ActionSheetSignalName, (page, sheet) =>
            {
                Log($"Action sheet: {sheet.Title}: {string.Join(", ", sheet.Buttons)}");
                sheet.SetResult(AnswerActionSheet(sheet));
            });
        }

        /// <summary>Starts the app the way a phone host does and shows its MainPage.</summary>
        public static void Start(Application app)
        {
            application = app;
            app.PropertyChanging += (s, e) => { if (e.PropertyName == nameof(Application.MainPage) && app.MainPage != null) Disappear(app.MainPage); };
            app.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(Application.MainPage) && app.MainPage != null) Appear(app.MainPage); };
            app.ModalPushed += (s, e) => { Disappear(TopBelow(e.Modal)); Appear(e.Modal); };
            app.ModalPopped += (s, e) => { Disappear(e.Modal); Appear(TopBelow(null)); };
            app.SendStart();
            Appear(app.MainPage);
        }

        /// <summary>Runs a user's input (a tap, a click, the back key) as main-thread work, then waits for
        /// the main-thread work it left to run after it, such as the end of a navigation page's pop.</summary>
        public static void Input(Action input)
        {
            OnMainThread(input);
            while (true)
            {
                Task[] after;
                lock (posted)
                {
                    after = posted.ToArray();
                    posted.Clear();
                }
                if (after.Length == 0)
                    return;
                Task.WaitAll(after);
            }
        }

        /// <summary>Runs action holding MainThread, where an await resumes as main-thread work too.</summary>
        static void OnMainThread(Action action)
        {
            var context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(MainThreadContext.Instance);
            try
            {
                lock (MainThread)
                    action();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(context);
            }
        }

        /// <summary>Runs action as main-thread work once the main-thread work running now has finished.</summary>
        static void Post(Action action)
        {
            lock (posted)
                posted.Add(Task.Run(() => OnMainThread(action)));
        }

        class MainThreadContext : SynchronizationContext
        {
            public static readonly MainThreadContext Instance = new MainThreadContext();

            public override void Post(SendOrPostCallback callback, object state) => HeadlessForms.Post(() => callback(state));
        }

        /// <summary>The page the user sees now: the top modal page, else MainPage down through its current pages.</summary>
        public static Page VisiblePage
        {
            get
            {
                var page = application.MainPage.Navigation.ModalStack.LastOrDefault() ?? application.MainPage;
                while (true)
                {
                    if (page is MasterDetailPage masterDetail)
                        page = masterDetail.Detail;
                    else if (page is IPageContainer<Page> container && container.CurrentPage != null)
                        page = container.CurrentPage;
                    else
                        return page;
                }
            }
        }

        static Page TopBelow(Page modal)
        {
            var stack = application.MainPage.Navigation.ModalStack.Where(p => p != modal).ToList();
            return stack.LastOrDefault() ?? application.MainPage;
        }

        static void Appear(Page page)
        {
            if (page == null)
                return;
            Attach(page);
            page.SendAppearing();
            if (page is MasterDetailPage masterDetail)
            {
                Appear(masterDetail.Master);
                Appear(masterDetail.Detail);
            }
            else if (page is IPageContainer<Page> container)
                Appear(container.CurrentPage);
            else
                Log("Page: " + (string.IsNullOrEmpty(page.Title) ? page.GetType().Name : page.Title));
        }

        static void Disappear(Page page)
        {
            if (page == null)
                return;
            page.SendDisappearing();
            if (page is MasterDetailPage masterDetail)
            {
                Disappear(masterDetail.Master);
                Disappear(masterDetail.Detail);
            }
        }

        static void Attach(Page page)
        {
            if (page == null || !attached.Add(page))
                return;
            page.IsPlatformEnabled = true;
            string property = page is MasterDetailPage ? nameof(MasterDetailPage.Detail) : "CurrentPage";
            Page replaced = null;
            page.PropertyChanging += (s, e) =>
            {
                if (e.PropertyName == property)
                    replaced = CurrentOf(page);
            };
            page.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName != property)
                    return;
                var current = CurrentOf(page);
                if (current == replaced)
                    return;
                Disappear(replaced);
                Appear(current);
            };
            if (page is MasterDetailPage masterDetail)
            {
                Attach(masterDetail.Master);
                Attach(masterDetail.Detail);
            }
            else if (page is NavigationPage navigation)
            {
                // As a renderer's animation does, the pop ends after the handler that asked for it.
                ((INavigationPageController)navigation).PopRequested += (s, e) =>
                {
                    var ended = new TaskCompletionSource<bool>();
                    e.Task = ended.Task;
                    Post(() => ended.SetResult(true));
                };
                foreach (var child in navigation.Navigation.NavigationStack)
                    Attach(child);
            }
            else if (page is MultiPage<Page> multiPage)
                foreach (var child in multiPage.Children)
                    Attach(child);
        }

        static Page CurrentOf(Page page) =>
            page is MasterDetailPage masterDetail ? masterDetail.Detail : (page as IPageContainer<Page>)?.CurrentPage;

        class HeadlessDeviceInfo : DeviceInfo
        {
            public override Size PixelScreenSize => new Size(1080, 1920);
            public override Size ScaledScreenSize => new Size(360, 640);
            public override double ScalingFactor => 3;
        }

        class SystemResourcesProvider : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        class HeadlessTicker : Ticker
        {
            Timer timer;
            protected override void EnableTimer() => timer = new Timer(_ => SendSignals(), null, 16, 16);
            protected override void DisableTimer() => timer?.Dispose();
        }

        class PlatformServices : IPlatformServices
        {
            public bool IsInvokeRequired => false;
            public OSAppTheme RequestedTheme => OSAppTheme.Light;
            public string RuntimePlatform => Device.Android;

            /// <summary>There is no UI thread here: the action runs at once on the calling thread, but
            /// holding MainThread, so main-thread work never overlaps, as on a device.</summary>
            public void BeginInvokeOnMainThread(Action action)
            {
                lock (MainThread)
                    action();
            }

            public Ticker CreateTicker() => new HeadlessTicker();

            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

            public string GetHash(string input) => GetMD5Hash(input);

            public string GetMD5Hash(string input)
            {
                using (var md5 = MD5.Create())
                    return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
            }

            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
            {
                switch (size)
                {
                    case NamedSize.Micro: return 10;
                    case NamedSize.Small: return 14;
                    case NamedSize.Medium: return 17;
                    case NamedSize.Large: return 22;
                    default: return 14;
                }
            }

            public Color GetNamedColor(string name) => Color.Default;

            public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
            {
                var response = await new HttpClient().GetAsync(uri, cancellationToken);
                return await response.Content.ReadAsStreamAsync();
            }

            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("No isolated storage on the headless platform.");

            public void OpenUriAction(Uri uri)
            {
                lock (OpenedUris)
                    OpenedUris.Add(uri);
                Log("Open URI: " + uri);
            }

            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                Timer timer = null;
                timer = new Timer(_ =>
                {
                    if (!callback())
                        timer.Dispose();
                }, null, interval, interval);
            }

            public void QuitApplication() { }

            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 20));
        }
    }
}
