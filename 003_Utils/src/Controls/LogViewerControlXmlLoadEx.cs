/*
 * Builds a record tree for TryLoadExternXml as LoadNode does, but without the level check or
 * totalRecords counting; root calls still take the next rootRecords index, and children are
 * attached recursively and sorted by time, then seqNo.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;


using Utils;

namespace Utils.Controls
{
	public partial class LogViewerControl : UserControl
	{
		private LogEntry ExtXmlLoadEntry(RewindableXmlReader rxr, LogEntry le)
		{
			string atr = rxr.GetAttribute("A");
			var newNode = new LogEntry
			{
				cntl = this,
				Message = rxr.Value.Trim('\n', '\r', ' '),
				attr = atr,
				DateTime = dtc.ToRequiredTimeZone(rxr.GetDateTimeAttribute())
			};
			newNode.Init(LW.Resources);
			if (le == null)
				newNode.rootIndex = ++rootRecords;
			else
			{
				if (le.Contents == null)
					le.Contents = new List<LogEntry>();
				le.Contents.Add(newNode);
			}
			if (rxr.HasChildren)
			{
				var save = rxr.OnRootNode;
				// Child elements come back into this method with newNode as parent; the saved
				// callback is restored afterwards so the caller's handler resumes.
				rxr.OnRootNode = rxr2 => ExtXmlLoadEntry(rxr2, newNode);
				rxr.ParseChildren();
				rxr.OnRootNode = save;

				newNode.Contents.Sort((a, b) =>
				{
					int res = a.DateTime.CompareTo(b.DateTime);
					return res != 0 ? res : a.seqNo.CompareTo(b.seqNo);
				});
			}
			return newNode;
		}
	}
}
