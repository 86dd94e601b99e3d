/*
 * Attaches to an Entry and recomputes a read-only bindable IsValid on every text change, turning
 * the text red when it fails and back to the default colour when it passes. Validate runs the same
 * check on demand and returns the result. IsMandatory decides whether empty text fails; otherwise
 * empty text is accepted and any other text must be a valid email.
 */
using ContactsPhone.Classes;
using Xamarin.Forms;

namespace ContactsPhone.Behaviors
{
	public class EmailEntryBehavior : Behavior<Entry>
	{
		private static readonly BindablePropertyKey IsValidPropertyKey =
			BindableProperty.CreateReadOnly("IsValid", typeof(bool), typeof(EmailEntryBehavior), false);

		public static readonly BindableProperty IsValidProperty = IsValidPropertyKey.BindableProperty;

		public bool IsMandatory { get; set; }
		public bool IsValid
		{
			get => (bool)GetValue(IsValidProperty);
			private set => SetValue(IsValidPropertyKey, value);
		}

		public bool Validate(Entry ctrl)
		{
			// The handler reads only the sender's text, so null event args are fine.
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
			var txt = ((Entry)sender).Text;
			// Empty text counts as well-formed here, so only the mandatory branch can reject
			// emptiness.
			var isEmailOk = string.IsNullOrEmpty(txt)? true : Utilities.IsValidEmail(txt);
			if (IsMandatory)
			{
				IsValid = !string.IsNullOrEmpty(txt) & isEmailOk;
			} else
			{
				if(string.IsNullOrEmpty(txt))
				{
					IsValid = true;
				} else
				{
					IsValid = isEmailOk;
				}
			}
			((Entry)sender).TextColor = IsValid ? Color.Default : Color.Red;
		}
		#endregion
		
		protected override void OnDetachingFrom(Entry bindable)
		{
			bindable.TextChanged -= HandleTextChanged;
		}
	}
}
