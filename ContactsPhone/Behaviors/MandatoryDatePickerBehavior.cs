/*
 * Tracks whether an attached DatePicker holds a date other than DateTime.MinValue, publishing the
 * result as a read-only bindable IsValid. Validate reruns the check on demand and returns it.
 */
using System;
using Xamarin.Forms;

namespace ContactsPhone.Behaviors
{
	public class MandatoryDatePickerBehavior : Behavior<DatePicker>
	{
		private static readonly BindablePropertyKey IsValidPropertyKey =
			BindableProperty.CreateReadOnly("IsValid", typeof(bool), typeof(MandatoryEntryBehavior), false);

		public static readonly BindableProperty IsValidProperty = IsValidPropertyKey.BindableProperty;

		public bool IsValid
		{
			get => (bool)GetValue(IsValidProperty);
			private set => SetValue(IsValidPropertyKey, value);
		}
		
		public bool Validate(DatePicker dtp)
		{
			// The handler reads only the picker's Date, so null event args are fine.
			HandleDateSelected(dtp, null);
			return IsValid;
		}

		protected override void OnAttachedTo(DatePicker bindable)
		{
			bindable.DateSelected += HandleDateSelected;
		}

		private void HandleDateSelected(object sender, DateChangedEventArgs e)
		{
			// Unlike the entry behaviors, this check leaves the control's colours unchanged.
			IsValid = ((DatePicker)sender).Date != DateTime.MinValue;
		}

		protected override void OnDetachingFrom(DatePicker bindable)
		{
			bindable.DateSelected -= HandleDateSelected;
		}

	}
}
