/*
 * Forces the application's default text size back to the 12-point design size when the system
 * message font is larger, by installing type-keyed font-size styles in the application resources.
 * Returns true only when the styles were installed; any exception is logged and gives false.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Utils
{
	public static class AppExtensions
	{
		public static class DesignDefaults
		{
			public const double BaseFontSize = 12.0;
		}

		public static bool CorrectFontSizeHigherThan100Percent(XmlLogger log)
		{
			try
			{
				double sz = SystemFonts.MessageFontSize;
				double orgFontSize = DesignDefaults.BaseFontSize;

				// The 0.05 margin tolerates tiny differences; e.g. a message font of 15 exceeds
				// 12.05 and triggers the override.
				if(sz > orgFontSize + 0.05)
				{
					var tbStyle = new Style(typeof(TextBlock));
					tbStyle.Setters.Add(new Setter(TextBlock.FontSizeProperty, orgFontSize));

					var tbbStyle = new Style(typeof(TextBox));
					tbbStyle.Setters.Add(new Setter(Control.FontSizeProperty, orgFontSize));

					var rtbStyle = new Style(typeof(RichTextBox));
					rtbStyle.Setters.Add(new Setter(Control.FontSizeProperty, orgFontSize));

					var controlStyle = new Style(typeof(Control));
					controlStyle.Setters.Add(new Setter(Control.FontSizeProperty, orgFontSize));

					// Type-keyed styles apply only to that exact type, so TextBox and RichTextBox
					// need their own entries beside Control, and TextBlock is no Control.
					Application.Current.Resources[typeof(TextBlock)] = tbStyle;
					Application.Current.Resources[typeof(TextBox)] = tbbStyle;
					Application.Current.Resources[typeof(RichTextBox)] = rtbStyle;
					Application.Current.Resources[typeof(Control)] = controlStyle;

					return true; // fixed.
				}
			}
			catch(Exception x)
			{
				log.Error("Fixing font size failed: " + x.Message);
			}

			return false; // not fixed.
		}
	}
}
