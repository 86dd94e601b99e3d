/*
 * Builds a modal page where the user ticks any number of items and hands the ticked ones back. The
 * constructor wraps each item with a selection flag and shows the wrappers in a ListView whose
 * cells pair a label with a switch. Confirm and Cancel buttons sit above the title. Confirm
 * collects flagged items through GetSelection, passes them to OnSelectionCompleted and pops the
 * modal, while Cancel only pops it.
 */
using Xamarin.Forms;
using System.Collections.Generic;
using System.ComponentModel;
using System;
using System.Linq;

namespace ContactsPhone.Controls
{
    /// <summary>
    /// select multiple items from generic list and have string Title allows.
    /// </summary>
    public class SelectMultipleBasePage<T> : ContentPage
    {
        /// <summary>
        /// Raised only from Confirm; handlers get the chosen items in the order of the items list,
        /// and the list can be empty.
        /// </summary>
        public event SelectionCompleted OnSelectionCompleted;
        public delegate void SelectionCompleted(List<T> selection);

        public SelectMultipleBasePage(List<T> items, List<T> selection, string title)
        {
            //  combined selection with T
            var selectionWrapped = new List<WrappedSelection<T>>();
            foreach (T item in items)
            {
                // Membership uses the item type's Equals, so for plain reference types only the
                // same instances start selected; a null selection preselects nothing.
                var isSelected = selection != null ? selection.Contains(item) : false;
                selectionWrapped.Add(new WrappedSelection<T>() { Item = item, IsSelected = isSelected });
            }
            WrappedItems = selectionWrapped;

            var listView = new ListView
            {
                ItemsSource = WrappedItems,
                ItemTemplate = new DataTemplate(typeof(WrappedItemSelectionTemplate))
            };
            listView.ItemSelected += (sender, e) =>
            {
                // Clearing SelectedItem below raises ItemSelected again with null, and this return
                // ends that second call.
                if (e.SelectedItem == null)
                {
                    return;
                }
                var wrappedItem = (WrappedSelection<T>)e.SelectedItem;
                wrappedItem.IsSelected = !wrappedItem.IsSelected;
                ((ListView)sender).SelectedItem = null;
            };

            var headerLabel = new Label
            {
                Text = title,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };

            var buttonsLayout = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.CenterAndExpand };
            var confirmButton = new Button { Text = "Confirm", HorizontalOptions = LayoutOptions.Center, Margin = new Thickness(0, 0, 20, 0) };
            confirmButton.Clicked += ConfirmBtn_Clicked;
            buttonsLayout.Children.Add(confirmButton);

            var cancelButton = new Button { Text = "Cancel", HorizontalOptions = LayoutOptions.Center };
            cancelButton.Clicked += CancelBtn_Clicked;
            buttonsLayout.Children.Add(cancelButton);

            var content = new StackLayout();
            content.Children.Add(buttonsLayout);
            content.Children.Add(headerLabel);
            content.Children.Add(listView);

            this.Content = content;
            // Device.OnPlatform takes iOS, Android and Windows Phone values in that order, giving
            // left padding 0/5/5 and top padding 20/10/10.
            this.Padding = new Thickness(Device.OnPlatform(0, 5, 5), Device.OnPlatform(20, 10, 10), 0, 0);
        }

        private void CancelBtn_Clicked(object sender, System.EventArgs e)
        {
            Navigation.PopModalAsync();
        }

        private void ConfirmBtn_Clicked(object sender, System.EventArgs e)
        {
            // The ?. skips the call when no handler is subscribed, and the page is popped either
            // way.
            OnSelectionCompleted?.Invoke(GetSelection());
            Navigation.PopModalAsync();
        }

        private void SelectAll()
        {
            foreach (var wi in WrappedItems)
            {
                wi.IsSelected = true;
            }
        }

        private void SelectNone()
        {
            foreach (var wi in WrappedItems)
            {
                wi.IsSelected = false;
            }
        }

        /// <summary>
        /// extracts item from selected wrapped items
        /// </summary>
        public List<T> GetSelection()
        {
            // Filters the wrappers by flag and unwraps them, keeping list order; for example,
            // items A, B, C with B and C flagged give [B, C].
            return WrappedItems.Where(item => item.IsSelected).Select(wrappedItem => wrappedItem.Item).ToList();
        }

        /// <summary>
        /// Original objects with selection flag.
        /// Application must overtake this items (with extracted IsSelected flag) in completed callback method
        /// </summary>
        public List<WrappedSelection<T>> WrappedItems=new List<WrappedSelection<T>>();

        /// <summary>
        /// Pairs one item with a flag that the cells bind to, and its change notification keeps
        /// each row's switch in step with the flag.
        /// </summary>
        public class WrappedSelection<T1>: INotifyPropertyChanged
        {
            public T1 Item {  get; set; }

            private bool isSelected;
            public bool IsSelected {
                get { return isSelected; }
                set {
                    // Skipping unchanged values stops PropertyChanged from firing again when the
                    // switch's binding writes back the value it just received.
                    if (isSelected==value)
                    {
                        return;
                    }
                    isSelected = value;
                    //  fire PropertyChanged event
                    PropertyChanged(this, new PropertyChangedEventArgs("IsSelected"));
                } }

            /// <summary>
            /// Starting with an empty delegate lets the setter raise PropertyChanged without a null
            /// check.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged = delegate { };

        }

        public class WrappedItemSelectionTemplate : ViewCell
        {
            public WrappedItemSelectionTemplate()
            {
                var textLabel = new Label();
                // The label shows Item.Title, so T needs a Title property, as the User table class
                // has.
                textLabel.SetBinding(Label.TextProperty, new Binding("Item.Title"));

                var toggle = new Switch();
                toggle.SetBinding(Switch.IsToggledProperty, new Binding("IsSelected"));

                var layout = new RelativeLayout();
                // The label sits 5 units in, with a width of the parent width minus 60; at width
                // 300 it spans 5 to 245.
                layout.Children.Add(textLabel,
                    Constraint.Constant(5),
                    Constraint.Constant(5),
                    Constraint.RelativeToParent(p => p.Width - 60),
                    Constraint.RelativeToParent(p => p.Height - 10));
                // The switch starts 55 units left of the right edge and is 50 wide; at width 300
                // it spans 245 to 295.
                layout.Children.Add(toggle,
                    Constraint.RelativeToParent(p => p.Width - 55),
                    Constraint.Constant(5),
                    Constraint.Constant(50),
                    Constraint.RelativeToParent(p => p.Height - 10));
                View = layout;
            }

        }
    }
}
