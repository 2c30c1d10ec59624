using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Utils.Controls
{
	/// <summary>
	/// Attached behaviour for TextBoxes. No error is shown until the field is dirty from typing or
	/// from TryGetValidText.
	/// </summary>
	public static class InputFieldValidator
	{
		#region Attached Properties

		// Attached property: type of validation
		public static readonly DependencyProperty ValidateAsProperty =
			DependencyProperty.RegisterAttached(
				"ValidateAs",
				typeof(ValidationType),
				typeof(InputFieldValidator),
				new PropertyMetadata(ValidationType.None, OnValidateAsChanged));

		public static ValidationType GetValidateAs(DependencyObject element) => (ValidationType)element.GetValue(ValidateAsProperty);
		public static void SetValidateAs(DependencyObject element, ValidationType value) => element.SetValue(ValidateAsProperty, value);

		// Attached property: reference to submit button
		public static readonly DependencyProperty SubmitButtonProperty =
			DependencyProperty.RegisterAttached("SubmitButton", typeof(Button), typeof(InputFieldValidator), new PropertyMetadata(null));

		public static Button GetSubmitButton(DependencyObject element) => (Button)element.GetValue(SubmitButtonProperty);
		public static void SetSubmitButton(DependencyObject element, Button value) => element.SetValue(SubmitButtonProperty, value);

		// Attached property: placeholder text
		public static readonly DependencyProperty PlaceholderProperty =
			DependencyProperty.RegisterAttached("Placeholder", typeof(string), typeof(InputFieldValidator), new PropertyMetadata(string.Empty));

		public static string GetPlaceholder(DependencyObject element) => (string)element.GetValue(PlaceholderProperty);
		public static void SetPlaceholder(DependencyObject element, string value) => element.SetValue(PlaceholderProperty, value);

		private static readonly DependencyProperty IsDirtyProperty =
			DependencyProperty.RegisterAttached("IsDirty", typeof(bool), typeof(InputFieldValidator), new PropertyMetadata(false));

		private static readonly DependencyProperty DummyProperty =
			DependencyProperty.RegisterAttached("Dummy", typeof(string), typeof(InputFieldValidator), new PropertyMetadata(string.Empty));

		#endregion

		private static void OnValidateAsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var textBox = d as TextBox;
			if (textBox == null) return;

			var oldType = (ValidationType)e.OldValue;
			var newType = (ValidationType)e.NewValue;

			// Unhooking the old handlers before hooking new ones keeps a change of type from
			// subscribing twice.
			if (oldType != ValidationType.None)
			{
				textBox.TextChanged -= TextBox_TextChanged;
				textBox.Loaded -= TextBox_Loaded;
				ClearError(textBox);
			}

			if (newType != ValidationType.None)
			{
				InitializeFakeBinding(textBox);
				textBox.TextChanged += TextBox_TextChanged;
				textBox.Loaded += TextBox_Loaded;

				// Loaded has already fired for a box that is loaded, so it is validated now.
				if (textBox.IsLoaded)
					Validate(textBox);
			}
		}

		// Creates a dummy binding so Validation errors are attached to the TextBox
		private static void InitializeFakeBinding(TextBox textBox)
		{
			// A box whose Text is already bound keeps its own binding, and errors attach to that
			// one.
			if (BindingOperations.GetBindingExpression(textBox, TextBox.TextProperty) != null)
				return;

			// The binding copies Dummy into Text, so Dummy is seeded first or the typed text would
			// be replaced with "".
			textBox.SetValue(DummyProperty, textBox.Text);

			var fakeBinding = new Binding
			{
				Source = textBox,
				Path = new PropertyPath(DummyProperty),
				UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
			};

			BindingOperations.SetBinding(textBox, TextBox.TextProperty, fakeBinding);
		}

		private static void TextBox_Loaded(object sender, RoutedEventArgs e)
		{
			Validate(sender as TextBox);
		}

		private static void TextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			var textBox = sender as TextBox;
			if (textBox == null) return;

			// The user has started typing, mark the field as dirty
			textBox.SetValue(IsDirtyProperty, true);
			Validate(textBox);
		}

		private static void Validate(TextBox textBox)
		{
			if (textBox == null) return;

			// If the field hasn't been touched yet, we skip showing rings even if empty
			if (!((bool)textBox.GetValue(IsDirtyProperty)))
				return;

			var bindingExpression = BindingOperations.GetBindingExpression(textBox, TextBox.TextProperty);
			// Errors are attached only through a binding, so a box without one cannot show them.
			if (bindingExpression == null) return;

			var validationType = GetValidateAs(textBox);
			string value = textBox.Text;

			// 1. Check for emptiness
			if (string.IsNullOrWhiteSpace(value))
			{
				SetError(bindingExpression, textBox, "The field cannot be empty");
				return;
			}

			// 2. Check content against regex based on type
			switch (validationType)
			{
				case ValidationType.Email:
					if (!Regex.IsMatch(value, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
					{
						SetError(bindingExpression, textBox, "Invalid E-mail format (example: user@mail.com)");
						return;
					}
					break;

				// Only single spaces and parentheses are allowed as separators. "8 (999) 123 45
				// 67" passes, while "+7 999-123-45-67" fails on the hyphens.
				case ValidationType.Phone:
					// Optional +7 or 8 prefix followed by 10 digits with optional separators
					if (!Regex.IsMatch(value, @"^(\+7|8)?\s?\(?\d{3}\)?\s?\d{3}\s?\d{2}\s?\d{2}$"))
					{
						SetError(bindingExpression, textBox, "Invalid phone format (example: +79991234567)");
						return;
					}
					break;

				case ValidationType.DigitsOnly:
					if (!Regex.IsMatch(value, @"^\d+$"))
					{
						SetError(bindingExpression, textBox, "Only digits are allowed");
						return;
					}
					break;
			}

			// If we reached this point, everything is fine
			ClearError(textBox);
		}

		/// <summary>
		/// The ExceptionValidationRule only satisfies the constructor. MarkInvalid makes
		/// Validation.GetHasError(textBox) true until ClearInvalid.
		/// </summary>
		private static void SetError(BindingExpression bindingExpression, TextBox textBox, string errorMessage)
		{
			// Clear any existing validation error
			Validation.ClearInvalid(bindingExpression);

			// Create a new ValidationError with our custom message
			var error = new ValidationError(new ExceptionValidationRule(), bindingExpression)
			{
				ErrorContent = errorMessage
			};

			// Attach the error to the binding - this will add it to Validation.Errors
			Validation.MarkInvalid(bindingExpression, error);
		}

		private static void ClearError(TextBox textBox)
		{
			var bindingExpression = BindingOperations.GetBindingExpression(textBox, TextBox.TextProperty);
			if (bindingExpression != null)
			{
				// Remove the validation error from the binding
				Validation.ClearInvalid(bindingExpression);
			}
		}

		private static void UpdateButtonState(TextBox textBox, bool isValid)
		{
			var submitButton = GetSubmitButton(textBox);
			if (submitButton == null) return;

			if (!isValid)
			{
				submitButton.IsEnabled = false;
				return;
			}

			// If the current field is valid, check the entire parent window for other invalid fields
			var window = Window.GetWindow(textBox);
			if (window != null)
			{
				submitButton.IsEnabled = !Validation.GetHasError(window);
			}
			else
			{
				submitButton.IsEnabled = true;
			}
		}

		// The method returns false if there is a visible error
		public static bool TryGetValidText(TextBox textBox, out string cleanText)
		{
			// Forcing dirty makes an untouched empty field fail on submit instead of passing
			// silently.
			textBox.SetValue(IsDirtyProperty, true);
			Validate(textBox);

			// If the TextBox has an attached error, it will not pass
			if (Validation.GetHasError(textBox))
			{
				cleanText = null;
				textBox.Focus();
				return false;
			}

			// Validation ran on the untrimmed text. Whitespace-only text has already failed, so
			// the result is never blank.
			cleanText = textBox.Text.Trim();
			return true;
		}

		public enum ValidationType
		{
			/// <summary>
			/// With None, no handlers are attached and the box is not validated as it changes.
			/// </summary>
			None,
			Required,
			Email,
			Phone,
			DigitsOnly
		}
	}
}
