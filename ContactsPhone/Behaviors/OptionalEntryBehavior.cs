/*
 * Gives an Entry the same IsValid and Validate surface as the other entry behaviors but accepts
 * any text. Once the handler has run, IsValid is true and the text keeps its default colour.
 */
using Xamarin.Forms;

namespace ContactsPhone.Behaviors
{
	public class OptionalEntryBehavior : Behavior<Entry>
	{
		private static readonly BindablePropertyKey IsValidPropertyKey =
			BindableProperty.CreateReadOnly("IsValid", typeof(bool), typeof(OptionalEntryBehavior), false);

		public static readonly BindableProperty IsValidProperty = IsValidPropertyKey.BindableProperty;

		public bool IsValid
		{
			get => (bool)GetValue(IsValidProperty);
			private set => SetValue(IsValidPropertyKey, value);
		}

		/// <summary>
		/// Its registered default is false, so calling this sets IsValid to true before the user
		/// has typed anything.
		/// </summary>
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
			IsValid = true;
			((Entry)sender).TextColor = IsValid ? Color.Default : Color.Red;
		}
		#endregion

		protected override void OnDetachingFrom(Entry bindable)
		{
			bindable.TextChanged -= HandleTextChanged;
		}
	}
}
