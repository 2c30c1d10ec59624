using System;
using System.Collections.Generic;
using Utils;
using FCTaskProc;
using global::TaskProcessor.Communicator;

namespace TaskLauncher.TaskProcessor.Communicator
{
	/// <summary>Utils' Tp_* job settings turned into the engine's C* types</summary>
	internal static class Tp_Data_Extensions
	{
		/// <summary>The settings all watermarks share</summary>
		static void CopyTo(this Tp_WatermarkBase wm, ITaskProc.CPerPageWatermark dst) {
			// A null or empty page range becomes "all", so the engine always gets a range.
			dst.sPageRange = wm.pageRange.IsNullOrEmpty() ? "all" : wm.pageRange;
			dst.nPageRangeSelection = (ITaskProc.EPageRangeSelection)wm.pageRangeSelection;
			dst.nHorAlign = (ITaskProc.EHAlign)wm.horPos;
			dst.nVerAlign = (ITaskProc.EVAlign)wm.verPos;
			dst.horOffset = wm.horOffset;
			dst.verOffset = wm.verOffset;
			dst.boxWidth = wm.boxWidth;
			dst.units = wm.units;
			dst.nRotationAngle = wm.rotationAngle;
			dst.bRotationClockwise = wm.rotationClockwise;
			dst.sUrl = wm.url;
			dst.backgroundColor = wm.backgroundColor;
			// With setOpacity off, the stored opacity is ignored and the watermark is drawn fully
			// opaque (100).
			dst.nOpacity = wm.setOpacity ? wm.opacity : 100;
			dst.imageSizePercent = wm.imageSizePercent;
			dst.bIgnoreHardMargins = wm.ignoreHardMarginsOnPage;
			dst.bForeground = wm.zOrderForeground;
		}

		public static void To_CTextOnPageWatermark(this Tp_TextWatermark wm, ITaskProc.CTextOnPageWatermark dst) {
			wm.CopyTo(dst);
			dst.sTemplate = wm.template;
			dst.font = wm.font.Clone();
			dst.margins = new ITaskProc.CPageMargins(wm.margins.left, wm.margins.top, wm.margins.right, wm.margins.bottom);
			dst.bEmbedFont = wm.embedFont;
			dst.bTextWrap = wm.textWrap;
		}

		/// <summary>prepare: makes the image usable by the engine (expands macros in its path with pathResolver, converts it)</summary>
		public static void To_CImageFileOnPageWatermark(this Tp_ImageWatermark wm, ITaskProc.CImageFileOnPageWatermark dst,
			Func<ITaskProc.CImageFileOnPageWatermarkBase, MacrosWrapper, bool> prepare, MacrosWrapper pathResolver = null) {
			wm.CopyTo(dst);
			dst.sImageFilePath = wm.imagePath;
			dst.embedImage = wm.embedImage;
			dst.embeddedImageData = wm.embeddedImageData;
			// prepare is optional: null skips preparation. Its bool result is ignored, so a failed
			// preparation still leaves dst filled.
			prepare?.Invoke(dst, pathResolver);
		}

		public static void To_CBarcodeOnPageWatermark(this Tp_BarcodeWatermark wm, ITaskProc.CBarcodeOnPageWatermark dst) {
			wm.CopyTo(dst);
			dst.sContents = wm.contents;
			dst.nFormat = (int)wm.format;
			dst.width = wm.width;
			dst.height = wm.height;
			dst.margin = wm.margin;
			dst.font = wm.font.Clone();
			dst.bPureBarcode = wm.pureBarcode;
			dst.bGS1Format = wm.GS1Format;
		}

		/// <summary>The engine's watermark of the kind of wm (text, image or barcode); null for another kind</summary>
		public static ITaskProc.CPerPageWatermark To_CPerPageWatermark(this Tp_WatermarkBase wm,
			Func<ITaskProc.CImageFileOnPageWatermarkBase, MacrosWrapper, bool> prepareImage, MacrosWrapper pathResolver = null) {
			switch(wm) {
				case Tp_TextWatermark twm:
					var t = new ITaskProc.CTextOnPageWatermark();
					twm.To_CTextOnPageWatermark(t);
					return t;
				case Tp_ImageWatermark iwm:
					var i = new ITaskProc.CImageFileOnPageWatermark();
					iwm.To_CImageFileOnPageWatermark(i, prepareImage, pathResolver);
					return i;
				case Tp_BarcodeWatermark bwm:
					var b = new ITaskProc.CBarcodeOnPageWatermark();
					bwm.To_CBarcodeOnPageWatermark(b);
					return b;
			}
			// Any other watermark kind gives null, which the caller has to handle.
			return null;
		}

		public static void To_CPagesCollage(this Tp_PagesCollage pc, ITaskProc.CPrintSettings ps) {
			// An existing collage is reused and updated; one is created only when ps has none.
			var c = ps.PagesCollage ??= new ITaskProc.CPagesCollage();
			// In booklet mode the booklet grid (BookletX/BookletY) replaces the plain page counts.
			c.nHorPagesOnTheSheet = pc.bookletMode ? pc.BookletX : pc.horPagesOnTheSheet;
			c.nVerPagesOnTheSheet = pc.bookletMode ? pc.BookletY : pc.verPagesOnTheSheet;
			c.bStartNextDocOnNewSheet = pc.startNextDocOnNewSheet;
			c.horSpace = pc.horSpace;
			c.verSpace = pc.verSpace;
			c.bDrawFrameRect = pc.drawFrameRect;
			c.frameRectColor = pc.frameRectColor;
			// Reset first so a reused collage keeps no text watermark when the new one is missing
			// or disabled.
			c.textWatermark = null;
			if(pc.printTextWatermark != null && pc.printTextWatermark.enabled) {
				c.textWatermark = new ITaskProc.CTextOnPageWatermark();
				pc.printTextWatermark.To_CTextOnPageWatermark(c.textWatermark);
			}
			c.bBookletMode = pc.bookletMode;
			c.nPageOrder = pc.pageOrder;
			c.nBookletBinding = pc.bookletBinding;
		}

		/// <summary>Alignment of the pages of each range (none when the list is empty)</summary>
		public static void To_AlignForPages(this Tp_PageAlignment pa, ITaskProc.CPrintSettings ps) {
			// Null or empty input leaves ps.AlignForPages as it was; it is not cleared.
			if(pa == null || pa.IsEmpty())
				return;
			ps.AlignForPages = new Dictionary<string, Tuple<ITaskProc.EHAlign, ITaskProc.EVAlign>>();
			// An empty range is keyed as "all"; for duplicate ranges the later alignment wins.
			foreach(var a in pa.alignments)
				ps.AlignForPages[a.pageRange.IsNullOrEmpty() ? "all" : a.pageRange] = Tuple.Create((ITaskProc.EHAlign)a.horPos, (ITaskProc.EVAlign)a.verPos);
		}
	}
}
