/*
 * Save settings for SVG output: fixes the file type and sets the OCR, multipage, split, insert and
 * combine options to null.
 */
using Utils;
using Utils.Controls;
using Utils.Localization;

using T = Utils.Localization.T;

namespace TaskProcessor.Communicator
{
	public class Svg_SaveSettings : FormatSaveSettings
	{
		public override FileType FileType { get; protected set; } = FileType.Svg;

		public Svg_SaveSettings()
		{
			Ocr = null;
			MultipageType = null;
			SplitMode = null;
			SplitStep = null;
			InsertTo = null;
			CombineFile = null;
		}
	}
}
