/*
 * Adapts the paper size picker for drawings. The base control's default radio button is relabelled
 * to take the size from the drawing, spans the rest of its grid row, and the default text beside
 * it is hidden. While that button is checked, Title reports the same label instead of the base
 * title.
 */
using System.Windows;
using Utils.Localization;
using System.Windows.Controls;

namespace Utils.Controls
{
    public class PaperSizeForCAD_PickerControl : PaperSize_PickerControl
    {
        #region Properties
            #region Overrides
                public override string Title
                {
                    get
                    {
                        return
                            Default_rbt.IsChecked.GetValueOrDefault()
                                ? T._("From drawing")
                                : base.Title;
                    }
                }
            #endregion
        #endregion
        #region Constructors
            public PaperSizeForCAD_PickerControl()
            {
                Default_rbt.Content = T._("From drawing");
                // A span of 999 exceeds the grid's column count, so the button stretches across
                // every remaining column.
                Grid.SetColumnSpan(Default_rbt, 999);
                Default_txt.Visibility = Visibility.Hidden;
            }
        #endregion
    }
}
