using Utils.Localization;
using TaskProcessor.Communicator;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Controls.Primitives;
using System;

namespace Utils.Controls
{
	/// <summary>
	/// Interaction logic for AutoRotatePages_PickerControl.xaml
	/// </summary>
	public partial class AutoRotatePages_PickerControl : CustomDialogPickerBase
	{
		#region Public Properties

		/// <summary>
		/// Gets/sets the rotated page orientation.
		/// </summary>
		public PageOrientation Orientation
		{
			get => rotData.pageOrientation;
			// A value equal to the converter's unknown marker is ignored, so the stored
			// orientation keeps its last valid value.
			set { if ((int)value != AutoRotatePages_OrientationToBoolConverter.UnknownPageOrientation) rotData.pageOrientation = value; }
		}

		/// <summary>
		/// Gets/sets the rotation direction.
		/// </summary>
		public bool Clockwise
		{
			get => rotData.rotationClockwise;
			set { rotData.rotationClockwise = value; }
		}

		/// <summary>
		/// Gets the underlying structure object.
		/// </summary>
		public override Tp_Base TpObj => rotData;

		#endregion Public Properties

		#region Private Fields

		private readonly Tp_AutoRotatePages rotData = new Tp_AutoRotatePages();
		/// <summary>
		/// Snapshot of rotData, taken on Save and copied back on Restore, so changes made after the
		/// last Save can be discarded.
		/// </summary>
		private readonly Tp_AutoRotatePages _s_rotData = new Tp_AutoRotatePages();

		/// <summary>
		/// Reference values from userData, set in Deserialize; while this is null, IsDefault
		/// reports true.
		/// </summary>
		private Tp_AutoRotatePages defaultRotData;

		#endregion Private Fields

		#region Public Constructors

		/// <summary>
		/// Initializes the class.
		/// </summary>
		public AutoRotatePages_PickerControl()
		{
			InitializeComponent();
		}

		#endregion Public Constructors

		#region Public Methods

		/// <summary>
		/// Deserializes rotation data from an INI file.
		/// </summary>
		/// <param name="ini"></param>
		/// <param name="section"></param>
		/// <param name="name"></param>
		public override void Deserialize(IniFile ini, string section, string name)
		{
			if (ini != null)
				rotData.Get(ini, section, name);
			// Unlike the crop picker, nothing here needs normalizing after loading, and Serialize
			// writes rotData unchanged.
			if (userData is Tp_AutoRotatePages tpr)
				defaultRotData = tpr;
		}

		/// <summary>
		/// Serializes rotation data into an INI file.
		/// </summary>
		/// <param name="ini"></param>
		/// <param name="section"></param>
		/// <param name="name"></param>
		public override void Serialize(IniFile ini, string section, string name)
		{
			rotData.Set(ini, section, name);
		}

		/// <summary>
		/// Updates the controls with rotation data or vice-versa upon a user's intent.
		/// </summary>
		/// <param name="ad"></param>
		public override void UpdateData(CustomDialogPickerBase.ActualData ad)
		{
			switch (ad)
			{
				// Other ActualData values are ignored. Restore copies the snapshot back without
				// raising a change notification.
				case CustomDialogPickerBase.ActualData.Save:
					_s_rotData.Assign(rotData);
					OnPropertyChanged(null);
					break;

				case CustomDialogPickerBase.ActualData.Restore:
					rotData.Assign(_s_rotData);
					break;
			}
		}

		#endregion Public Methods

		#region Public Properties

		/// <summary>
		/// Gets triggering title text of its property editor.
		/// </summary>
		public override string Title => string.Format(T._("Orientation: {0}, {1}"), LocalizedEnums.GetNameOf_PageOrientation(Orientation), rotData.rotationClockwise ? T._("clockwise") : T._("counterclockwise"));
		public override bool IsDefault => defaultRotData?.Equals(rotData) ?? true;

		#endregion Public Properties
	}
}
