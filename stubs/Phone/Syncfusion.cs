// Replacement for Syncfusion's SfAutoComplete and licensing (no registry here serves them): an
// auto-complete entry with the members the pages set and read. RegisterLicense validates nothing:
// no key is made valid.
using System.Collections;
using Xamarin.Forms;

namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        /// <summary>Registration is accepted as called; no key is ever treated as valid.</summary>
        public static void RegisterLicense(string licenseKey)
        {
        }
    }
}

namespace Syncfusion.SfAutoComplete.XForms
{
    public class SfAutoComplete : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(SfAutoComplete), "", BindingMode.TwoWay);
        public static readonly BindableProperty AutoCompleteSourceProperty = BindableProperty.Create(nameof(AutoCompleteSource), typeof(IEnumerable), typeof(SfAutoComplete));

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public IEnumerable AutoCompleteSource { get => (IEnumerable)GetValue(AutoCompleteSourceProperty); set => SetValue(AutoCompleteSourceProperty, value); }
        public double TextSize { get; set; }
        public double DropDownTextSize { get; set; }
        public double DropDownItemHeight { get; set; }
    }
}
