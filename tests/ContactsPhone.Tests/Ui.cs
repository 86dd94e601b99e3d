using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ContactsPhone.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Headless;

namespace ContactsPhone.Tests
{
    /// <summary>What a user does on a page: find a control by its text or name, type, click, wait.</summary>
    static class Ui
    {
        public static T Named<T>(this Element page, string name) where T : Element => page.FindByName<T>(name);

        public static System.Collections.Generic.IEnumerable<Element> All(this Element root) =>
            new[] { root }.Concat(((IElementController)root).LogicalChildren.SelectMany(All));

        public static Button Button(this Element root, string text) =>
            root.All().OfType<Button>().First(b => b.Text == text);

        public static void Click(this Element root, string buttonText) => HeadlessForms.Input(root.Button(buttonText).SendClicked);

        public static void Choose(this Picker picker, string item) => picker.SelectedIndex = picker.Items.IndexOf(item);

        public static void Type(this Element page, string entryName, string text) => page.Named<InputView>(entryName).Text = text;

        /// <summary>The context action that a long press on the list's row for item offers, or null.</summary>
        public static MenuItem RowAction(this Page page, object item, string action)
        {
            var rows = new Func<ListView, System.Collections.Generic.IEnumerable<object>>(list =>
                list.IsGroupingEnabled ? list.ItemsSource.Cast<System.Collections.IEnumerable>().SelectMany(g => g.Cast<object>()) : list.ItemsSource.Cast<object>());
            var cell = (Cell)page.All().OfType<ListView>().Single(l => l.ItemsSource != null && rows(l).Contains(item)).ItemTemplate.CreateContent();
            cell.Parent = page;
            cell.BindingContext = item;
            return cell.ContextActions.SingleOrDefault(m => m.Text == action);
        }

        /// <summary>Taps a day of the calendar's month grid.</summary>
        public static void TapDay(this CalendarPage calendar, int day)
        {
            var label = calendar.Named<Grid>("theGrid").Children.OfType<Label>().First(l => l.Text == day.ToString() && l.GestureRecognizers.Count > 0);
            ((TapGestureRecognizer)label.GestureRecognizers[0]).SendTapped(label);
        }

        /// <summary>Taps the calendar's image button whose image name contains image (a month arrow or a mode).</summary>
        public static void TapImage(this CalendarPage calendar, string image) =>
            calendar.All().OfType<ImageButton>().Single(b => b.Source.ToString().Contains(image)).SendClicked();

        /// <summary>The days of the calendar's month grid that show an event dot.</summary>
        public static int[] DaysWithDots(this CalendarPage calendar) =>
            ((CalendarViewModel)calendar.BindingContext).DayPointers.Where(p => p.Value.DotImageVisible).Select(p => p.Key).OrderBy(d => d).ToArray();

        public static void Activate(this MenuItem item) => HeadlessForms.Input(((IMenuItemController)item).Activate);

        public static void Activate(this Page page, string toolbarItem) => page.ToolbarItems.Single(t => t.Text == toolbarItem).Activate();

        public static void WaitUntil(Func<bool> condition, int seconds = 15)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!OnMainThread(condition))
            {
                if (DateTime.Now > until)
                    throw new TimeoutException("Condition not reached in time.");
                Thread.Sleep(50);
            }
        }

        /// <summary>The back key: the navigation page returns from its top page.</summary>
        public static void Back(this NavigationPage navigation) => HeadlessForms.Input(() => navigation.PopAsync());

        static bool OnMainThread(Func<bool> condition)
        {
            lock (HeadlessForms.MainThread)
                return condition();
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
