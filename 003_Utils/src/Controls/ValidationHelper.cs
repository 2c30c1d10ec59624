using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Utils.Controls
{
	public static class ValidationHelper
	{
		/// <summary>
		/// Checks the specified properties in all child elements of the container, returns a list of controls with errors.
		/// </summary>
		/// <param name="container">Element objects with dependency properties (e.g., TextBox, ComboBox, etc.)</param>
		/// <param name="validated">List of problematic elements</param>
		public static bool RefreshValidationForContainer(DependencyObject container, out List<Control> validated)
		{
			validated = null;

			var propertiesToValidate = new DependencyProperty[]
			{
				TextBox.TextProperty,
				Selector.SelectedValueProperty,
				Selector.SelectedItemProperty
			};

			var list = default(List<Control>);

			try
			{
				ValidateRecursive(container);

				void ValidateRecursive(DependencyObject element)
				{
					if (element == null)
						return;

					// Check if the element contains any of the properties
					foreach (var property in propertiesToValidate)
					{
						var bindingExpression = BindingOperations.GetBindingExpression(element, property);
						if (bindingExpression != null)
						{
							// Clear the validation, update the source, and validate binding
							Validation.ClearInvalid(bindingExpression);
							// Clearing first means only errors from this fresh update remain.
							bindingExpression.UpdateSource();

							// GetHasError covers all the control's bindings, so a control with two
							// bound properties can be added twice.
							if (element is Control c && Validation.GetHasError(c))
							{
								if (list == null)
									list = new List<Control>();

								list.Add(c);
							}
						}
					}

					// Recursively check all child objects
					foreach (var child in LogicalTreeHelper.GetChildren(element))
					{
						// Only the logical tree is walked, so template-created elements are
						// skipped.
						if (child is DependencyObject dependencyChild)
						{
							ValidateRecursive(dependencyChild);
						}
					}
				}

				// validated stays null, not empty, when nothing fails or an exception is caught.
				validated = list;
				return true;
			}
			catch { }
			return false;
		}
	}
}
