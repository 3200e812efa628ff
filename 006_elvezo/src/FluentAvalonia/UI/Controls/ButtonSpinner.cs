/*
 * Extends NumericUpDown with a ButtonSpinnerLocation choice. Left and Right defer to the base
 * control's own spinning and button enabling. Top, Bottom and Hidden are handled here: pseudo
 * classes, ShowButtonSpinner, and each button's IsEnabled, worked out from Value, Minimum, Maximum
 * and IsWrapEnabled. SetButtonConfiguration copies the location into _spinnerLocation, which
 * UpdateButtonState reads, so it must run before the button state means anything.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Reactive;
using FluentAvalonia.Core;
using FluentAvalonia.Core.Resources;
using FluentAvalonia.Styling;
using FluentAvalonia.UI.Controls.Primitives;
using FluentAvalonia.UI.Controls.Resources;
using FluentAvalonia.UI.Media;

#nullable enable

namespace FluentAvalonia.UI.Controls
{
	/// <summary>
	/// Represents an input control that includes a text box where a user can enter an exact value, and incremental buttons positioned above each other.
	/// </summary>
	[PseudoClasses(pcStart, pcEnd, pcTop, pcBottom, pcHorizontal, pcVertical)]
	public partial class ButtonSpinner : NumericUpDown
	{
		/// <summary>
		/// Spins the value up or down one step
		/// </summary>
		/// <param name="value">True to spin the value up, False to spin the value down</param>
		public new void Spin(bool value)
		{
			// Spin is declared with new, so a call made through a NumericUpDown reference still
			// reaches the base method, not this one.
			if (ButtonSpinnerLocation == SpinnerLocation.Right ||
				ButtonSpinnerLocation == SpinnerLocation.Left)
			{
				base.Spin(value);
				return;
			}
			else
			{
				if (value)
				{
					SpinUp();
				}
				else
				{
					SpinDown();
				}
			}
		}

		private void SetButtonConfiguration()
		{
			_spinnerLocation = ButtonSpinnerLocation;
			switch (ButtonSpinnerLocation)
			{
				case SpinnerLocation.Left:
				case SpinnerLocation.Right:
					{
						// Clearing the local values lets NumericUpDown's own defaults and styles
						// decide spinner visibility for Left and Right.
						ClearValue(IsShowSpinnerProperty);
						ClearValue(ShowButtonSpinnerProperty);
						UpdatePseudoClasses();
						break;
					}
				case SpinnerLocation.Top:
				case SpinnerLocation.Bottom:
					{
						UpdatePseudoClasses();
						SetCurrentValue(ShowButtonSpinnerProperty, true);
						break;
					}
				case SpinnerLocation.Hidden:
					{
						UpdatePseudoClasses();
						SetCurrentValue(ShowButtonSpinnerProperty, false);
						break;
					}
			}
			// Runs after every location change, so the buttons match the new location.
			UpdateButtonState();
		}

		private void UpdatePseudoClasses()
		{
			// Exactly one pseudo class per axis and side is true for each location, and Hidden
			// turns all six off.
			switch (ButtonSpinnerLocation)
			{
				case SpinnerLocation.Left:
				case SpinnerLocation.Right:
					{
						PseudoClasses.Set(":vertical", false);
						PseudoClasses.Set(":horizontal", true);
						PseudoClasses.Set(":start", ButtonSpinnerLocation == SpinnerLocation.Left);
						PseudoClasses.Set(":end", ButtonSpinnerLocation == SpinnerLocation.Right);
						PseudoClasses.Set(":top", false);
						PseudoClasses.Set(":bottom", false);
						break;
					}
				case SpinnerLocation.Top:
				case SpinnerLocation.Bottom:
					{
						PseudoClasses.Set(":vertical", true);
						PseudoClasses.Set(":horizontal", false);
						PseudoClasses.Set(":start", false);
						PseudoClasses.Set(":end", false);
						PseudoClasses.Set(":top", ButtonSpinnerLocation == SpinnerLocation.Top);
						PseudoClasses.Set(":bottom", ButtonSpinnerLocation == SpinnerLocation.Bottom);
						break;
					}
				case SpinnerLocation.Hidden:
					{
						PseudoClasses.Set(":vertical", false);
						PseudoClasses.Set(":horizontal", false);
						PseudoClasses.Set(":start", false);
						PseudoClasses.Set(":end", false);
						PseudoClasses.Set(":top", false);
						PseudoClasses.Set(":bottom", false);
						break;
					}
			}
		}

		private void UpdateButtonState()
		{
			if (_spinnerLocation == SpinnerLocation.Left || _spinnerLocation == SpinnerLocation.Right)
			{
				// Don't manipulate Button's IsEnabled property as we leave it up to NumericUpDown
				// to disable things
				return;
			}
			// The buttons are null-checked because they may not be assigned yet.
			if (_upButton != null)
			{
				// With Minimum 0, Maximum 10 and Value 10, up is disabled unless wrapping is on,
				// while down stays enabled. If Value is null, the lifted comparisons are all
				// false, so both buttons are disabled.
				bool isIncreaseEnabled = IsEnabled &&
										 (Value < Maximum || (Value == Maximum && IsWrapEnabled));

				// IsEnabled is written only when the effective state differs, which avoids
				// redundant property changes.
				if (_upButton.IsEffectivelyEnabled != isIncreaseEnabled)
				{
					_upButton.IsEnabled = isIncreaseEnabled;
				}
			}

			if (_downButton != null)
			{
				bool isDecreaseEnabled = IsEnabled && (Value > Minimum || (Value == Minimum && IsWrapEnabled));

				if (_downButton.IsEffectivelyEnabled != isDecreaseEnabled)
				{
					_downButton.IsEnabled = isDecreaseEnabled;
				}
			}
		}

		/// <summary>
		/// These constants feed the PseudoClasses attribute. UpdatePseudoClasses uses the same
		/// strings as literals, so any rename must change both.
		/// </summary>
		private const string pcStart = ":start";
		private const string pcEnd = ":end";
		private const string pcTop = ":top";
		private const string pcBottom = ":bottom";
		private const string pcHorizontal = ":horizontal";
		private const string pcVertical = ":vertical";
	}
}
