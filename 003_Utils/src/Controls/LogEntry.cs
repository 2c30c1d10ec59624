using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Utils.Controls
{
	// One record of an XML log shown by LogViewerControl; attr is its type code (i, io, w, e, …, with ".dtl" for a settings table).
	public class LogEntry
	{
		private static long lastSeqNo;

		public LogViewerControl cntl;
		public string Message { get; set; }
		public DateTime DateTime { get; set; }
		public string attr { get; set; }
		public List<LogEntry> Contents { get; set; }
		public int rootIndex { get; set; }				// number of a root record, shown in the first column
		public long seqNo = Interlocked.Increment(ref lastSeqNo);	// load order: sorts records of the same time
		public Brush Foreground { get; set; }

		// Takes the brush of the record type from the list view resources (keyed by attr), if any.
		public void Init(ResourceDictionary resources)
		{
			if (attr != null && resources.Contains(attr))
				Foreground = resources[attr] as Brush;
		}

		// Appends this record and its children as FlowDocument paragraphs, indented by level; maxWidth grows to the widest line.
		public void GetPara(StringBuilder sb, int level, FlowDocument doc, ref double maxWidth)
		{
			// Invariant culture keeps the time format the same on every machine, e.g.
			// "14:03:07.250  Started".
			string text = DateTime.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + "  " + Message;
			// The message is escaped because the paragraph is built as markup text, so a <, & or
			// quote in it would break the markup. Each level indents by 16, so level 2 gets a left
			// margin of 32.
			sb.Append($"<Paragraph Margin=\"{level * 16},0,0,0\">{SecurityElement.Escape(text)}</Paragraph>\n");

			var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
				new Typeface(doc.FontFamily, doc.FontStyle, doc.FontWeight, doc.FontStretch), doc.FontSize, Brushes.Black);
			double w = level * 16 + ft.Width;
			// NaN means no width has been measured yet. A comparison with NaN is always false, so
			// without this check the first line would never set maxWidth.
			if (double.IsNaN(maxWidth) || w > maxWidth)
				maxWidth = w;

			if (Contents != null)
				foreach (var child in Contents)
					child.GetPara(sb, level + 1, doc, ref maxWidth);
		}
	}

	// Log times are written in the time zone of the logging machine (the offset of the header's LoggingStartTime): shows them in local time.
	public class LocalDateTimeConverter
	{
		private TimeSpan? offset;

		public void SetTimeOffset(string loggingStartTime)
		{
			// A start time that is not in round-trip ("o") form clears the offset, and times are
			// then shown as written.
			offset = DateTimeOffset.TryParseExact(loggingStartTime, "o", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dto) ? dto.Offset : (TimeSpan?)null;
		}

		public DateTime ToRequiredTimeZone(DateTime time)
		{
			// Without an offset, or for an unset time, the time is returned unchanged.
			if (offset == null || time == default)
				return time;
			// The kind is set to Unspecified because DateTimeOffset rejects a Utc or Local
			// DateTime whose kind disagrees with the given offset. For example, 10:00 at +02:00 is
			// 08:00 UTC, which is then shown in the local zone.
			return new DateTimeOffset(DateTime.SpecifyKind(time, DateTimeKind.Unspecified), offset.Value).LocalDateTime;
		}
	}
}
