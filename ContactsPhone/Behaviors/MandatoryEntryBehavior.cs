/*
 * Marks an attached Entry valid only when its text is non-empty, publishing the result as a
 * read-only bindable IsValid and turning the text red otherwise. Validate forces the check without
 * a text change and returns the result.
 */
using Xamarin.Forms;

namespace ContactsPhone.Behaviors
{
	public class MandatoryEntryBehavior : Behavior<Entry>
	{
		private static readonly BindablePropertyKey IsValidPropertyKey =
			BindableProperty.CreateReadOnly("IsValid", typeof(bool), typeof(MandatoryEntryBehavior), false);

		public static readonly BindableProperty IsValidProperty = IsValidPropertyKey.BindableProperty;

		public bool IsValid
		{
			get => (bool)GetValue(IsValidProperty);
			private set => SetValue(IsValidPropertyKey, value);
		}
		
		public bool Validate(Entry ctrl)
		{
			HandleTextChanged(ctrl, null);
			return IsValid;
		}


		protected override void OnAttachedTo(Entry bindable)
		{
			bindable.TextChanged += HandleTextChanged;
		}

		#region event handler
		private void HandleTextChanged(object sender, TextChangedEventArgs e)
		{
			// Whitespace-only text counts as filled, because only null or empty text fails.
			IsValid = !string.IsNullOrEmpty(((Entry)sender).Text);
			((Entry)sender).TextColor = IsValid ? Color.Default : Color.Red;
		}
		#endregion
		
		protected override void OnDetachingFrom(Entry bindable)
		{
			bindable.TextChanged -= HandleTextChanged;
		}
	}
}
