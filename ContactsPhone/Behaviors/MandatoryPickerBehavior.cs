/*
 * Shares the attach and detach wiring and the read-only IsValid property for Picker validation,
 * leaving the rule itself to subclasses through HandleSelectedIndexChanged. Subclasses set IsValid
 * through its protected setter. Validate calls the rule with null event args and returns the
 * result, so it works even when the selection has never changed.
 */
using System;
using Xamarin.Forms;

namespace ContactsPhone.Behaviors
{
	public abstract class MandatoryPickerBehavior : Behavior<Picker>
	{
		private static readonly BindablePropertyKey IsValidPropertyKey =
			BindableProperty.CreateReadOnly("IsValid", typeof(bool), typeof(MandatoryEntryBehavior), false);

		public static readonly BindableProperty IsValidProperty = IsValidPropertyKey.BindableProperty;

		public bool IsValid
		{
			get => (bool)GetValue(IsValidProperty);
			protected set => SetValue(IsValidPropertyKey, value);
		}

		protected abstract void HandleSelectedIndexChanged(object sender, EventArgs e);

		public bool Validate(Picker ctrl)
		{
			HandleSelectedIndexChanged(ctrl, null);
			return IsValid;
		}


		protected override void OnAttachedTo(Picker bindable)
		{
			bindable.SelectedIndexChanged += HandleSelectedIndexChanged;
		}

		protected override void OnDetachingFrom(Picker bindable)
		{
			bindable.SelectedIndexChanged -= HandleSelectedIndexChanged;
		}

	}

	public class MandatoryPickerWithoutSelectOptionBehavior : MandatoryPickerBehavior
	{
		#region event handler
		protected override void HandleSelectedIndexChanged(object sender, EventArgs e)
		{
			// Any chosen item passes; SelectedIndex is -1 when nothing is selected, which fails.
			IsValid = ((Picker)sender).SelectedIndex > -1;
		}
		#endregion

	}

	public class MandatoryPickerWithSelectOptionBehavior : MandatoryPickerBehavior
	{
		#region event handler
		protected override void HandleSelectedIndexChanged(object sender, EventArgs e)
		{
			// The first item fails just as no selection does, so only index 1 and above pass:
			// index 0 gives false, index 2 gives true.
			IsValid = ((Picker)sender).SelectedIndex > 0;
		}
		#endregion

	}
}
