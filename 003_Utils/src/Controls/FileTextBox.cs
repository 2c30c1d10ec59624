using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Utils.Controls
{
	// A text box with a "..." button that browses for a file; Hook1 runs before the file dialog, Hook2 after it (true when a file was chosen).
	public class FileTextBox : TextBox
	{
		public static readonly DependencyProperty OnFileButtonClick_Hook1Property = DependencyProperty.Register("OnFileButtonClick_Hook1", typeof(Action), typeof(FileTextBox));
		public static readonly DependencyProperty OnFileButtonClick_Hook2Property = DependencyProperty.Register("OnFileButtonClick_Hook2", typeof(Action<bool>), typeof(FileTextBox));

		public Action OnFileButtonClick_Hook1
		{
			get { return (Action)GetValue(OnFileButtonClick_Hook1Property); }
			set { SetValue(OnFileButtonClick_Hook1Property, value); }
		}

		public Action<bool> OnFileButtonClick_Hook2
		{
			get { return (Action<bool>)GetValue(OnFileButtonClick_Hook2Property); }
			set { SetValue(OnFileButtonClick_Hook2Property, value); }
		}

		public FileTextBox()
		{
			// Replaces the standard TextBox template with the shared one that has the browse
			// button.
			Template = BrowseTextBox.Template;
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			// The name must match the x:Name in BrowseTextBox.Template, or the button does
			// nothing.
			if (GetTemplateChild("Browse_btn") is Button btn)
				btn.Click += (s, e) => OnFileButtonClick();
		}

		protected virtual void OnFileButtonClick()
		{
			OnFileButtonClick_Hook1?.Invoke();
			// With CheckFileExists off, a file that does not exist yet can be chosen. The current
			// text seeds the dialog.
			var dlg = new Microsoft.Win32.OpenFileDialog { FileName = Text, CheckFileExists = false };
			// ShowDialog returns bool?, and only true counts as a chosen file. Cancelling leaves
			// Text unchanged.
			bool has = dlg.ShowDialog(Window.GetWindow(this)) == true;
			if (has)
				Text = dlg.FileName;
			// Hook2 runs whether or not a file was chosen, and receives which case happened.
			OnFileButtonClick_Hook2?.Invoke(has);
		}
	}

	// A FileTextBox whose text may hold macros ({SrcFileFolder}\logo.png): the text is kept as typed.
	public class FileTextBoxWithMacros : FileTextBox
	{
	}

	// A text box with a "..." button that browses for a folder; Hook1 runs before the folder dialog, Hook2 after it.
	public class FolderTextBox : TextBox
	{
		/// <summary>
		/// Plain properties, not dependency properties, so unlike FileTextBox's hooks they cannot
		/// be bound.
		/// </summary>
		public Action OnFolderButtonClick_Hook1 { get; set; }
		public Action OnFolderButtonClick_Hook2 { get; set; }

		public FolderTextBox()
		{
			Template = BrowseTextBox.Template;
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			if (GetTemplateChild("Browse_btn") is Button btn)
				btn.Click += (s, e) => OnFolderButtonClick();
		}

		protected virtual void OnFolderButtonClick()
		{
			OnFolderButtonClick_Hook1?.Invoke();
			// This is the Windows Forms dialog, disposed after use. Cancelling keeps the current
			// text.
			using (var dlg = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = Text })
			{
				if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
					Text = dlg.SelectedPath;
			}
			// Hook2 runs after the dialog whether or not a folder was chosen.
			OnFolderButtonClick_Hook2?.Invoke();
		}
	}

	internal static class BrowseTextBox
	{
		/// <summary>
		/// Parsed on first use and then shared by every FileTextBox and FolderTextBox.
		/// </summary>
		private static ControlTemplate template;

		// The text box template with a "..." button (Browse_btn) on the right.
		public static ControlTemplate Template => template ??= (ControlTemplate)XamlReader.Parse(
			"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='TextBox'>" +
			"<Border BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' Background='{TemplateBinding Background}'>" +
			"<DockPanel><Button x:Name='Browse_btn' DockPanel.Dock='Right' Content='...' Width='22'/>" +
			"<ScrollViewer x:Name='PART_ContentHost' VerticalAlignment='Center'/></DockPanel></Border></ControlTemplate>");
	}
}
