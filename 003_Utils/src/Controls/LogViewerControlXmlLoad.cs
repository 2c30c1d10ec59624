/*
 * Loads an XML log file into LogEntries. LoadXml resets the counters and the list, then streams
 * the file through RewindableXmlReader: the root tag supplies the format version, each R element
 * becomes a record tree built by LoadNode, a Header element becomes a details entry, and any other
 * element becomes a "Bad XML record" entry. IsOk applies the level filters and counts root
 * records, Filter applies FilterText to a whole tree, and counters changed by a record the text
 * filter drops are rolled back. At the end the list is rebound, all bindings are refreshed and the
 * columns resized.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;


using Utils;

namespace Utils.Controls
{
	public partial class LogViewerControl : UserControl
	{
		/// <summary>
		/// Returns true when at least one entry is left in LogEntries, and false for a missing
		/// file, a cancelled load or an exception outside parsing. It runs on the UI thread and
		/// pumps messages during long loads.
		/// </summary>
		private bool LoadXml(string logFilepath)
		{
			Stream st = null;
			IsLoading = true;
			try
			{
				totalRecords = rootRecords = infoRecords = successRecords = detailsRecords = traceRecords = warnRecords = errorRecords = fatalRecords = dbgRecords = jobOkRecords = jobErrorRecords = jobSomeFailedRecords = 0;
				// Detached while loading so additions do not reach the view; it is reattached at
				// the end unless the load was cancelled.
				LW.ItemsSource = null;
				LogEntries.Clear();
				Details_txt.Document.Blocks.Clear();

				if (logFilepath.IsNullOrEmpty() || !FSExtensions.FileExists(logFilepath))
				{
					this.OnPropertyChanged();
					return false;
				}

				try
				{
					// Defaults used when the root tag has no usable version.
					Major = 1; Minor = 0;
					st = new FileStream(logFilepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
					new RewindableXmlReader(st) { IsTagNameValid = IsTagNameValid, OnRootTag = rxr =>
					{
						string version;
						if ((version = rxr.GetAttribute("version")) != null)
						{
							// "2.3" scans into [2, 3]; anything that does not yield exactly two
							// ints leaves 1.0.
							var list = StringExtensions.Scan(version, "%d.%d");
							if (list.Count == 2 && list[0] is int && list[1] is int)
							{
								this.Major = (int)list[0];
								this.Minor = (int)list[1];
							}
						}
						return true;
					}, OnRootNode = rxr =>
					{
						// EOF stops the reader after this node; the current node is still
						// processed.
						if (cancelLoading)
							rxr.EOF = true;

						if (rxr.Name == "R")
						{
							// Snapshot of every counter, because LoadNode counts the whole tree
							// before the text filter can reject it.
							var t = totalRecords;
							var r = rootRecords;
							var i = infoRecords;
							var sc = successRecords;
							var d = detailsRecords;
							var tr = traceRecords;
							var w = warnRecords;
							var e = errorRecords;
							var f = fatalRecords;
							var g = dbgRecords;
							var ok = jobOkRecords;
							var je = jobErrorRecords;
							var jp = jobSomeFailedRecords;
							var le = LoadNode(rxr, null);
							if (le != null)
							{
								if (!FilterText.IsNullOrEmpty() && !Filter(le))
								{
									// Restoring the snapshot leaves statistics and the next
									// rootIndex as if the rejected record had never been read.
									totalRecords = t; rootRecords = r; infoRecords = i; successRecords = sc; detailsRecords = d; traceRecords = tr; warnRecords = w; errorRecords = e; fatalRecords = f; dbgRecords = g; jobOkRecords = ok; jobErrorRecords = je; jobSomeFailedRecords = jp;
								}
								else
								{
									LogEntries.Add(le);
									if (maxMessageLen < le.Message.Length) maxMessageLen = le.Message.Length;
								}
							}
							bool compulsory = false;
							// Once more than 256 entries are kept, the progress panel is shown and
							// messages are pumped after every record so the cancel button stays
							// usable.
							if (LogEntries.Count > 256)
							{
								Loading_pnl.Visibility = Visibility.Visible;
								compulsory = true;
							}
							if (Loading_pnl.Visibility == Visibility.Visible)
							{
								// 100L keeps the product in long arithmetic; position 300 of 1200
								// bytes gives 25.
								Loading_prg.Value = 100L * st.Position / st.Length;
								if (compulsory || LogEntries.Count % 512 == 0)
									Func.DoEvents();
							}
						}
						else if (rxr.Name == "Header")
						{
							string appName = rxr.GetAttribute("AppName");
							string loggingStartTime = rxr.GetAttribute("LoggingStartTime");

							// Sets the offset dtc uses for every later timestamp; records read
							// before the Header keep the earlier offset.
							dtc.SetTimeOffset(loggingStartTime);

							DateTime DateTime;
							// A missing or unparsable start time becomes the default DateTime
							// before conversion.
							if (!DateTime.TryParseExact(loggingStartTime, "o", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime))
								DateTime = new DateTime();
							DateTime = dtc.ToRequiredTimeZone(DateTime);

							// The header becomes an "hdr.dtl" entry whose single child holds the
							// header text, so ShowDetails shows it as a name and value grid.
							var le = new LogEntry()
							{
								cntl = this,
								Message = $"Log of \"{appName}\"",
								DateTime = DateTime,
								attr = "hdr.dtl",
								Contents = new List<LogEntry>(1)
									{
										new LogEntry()
										{
											Message = rxr.Value,
											DateTime = DateTime,
											attr = "i",
										}
									},
							};
							le.Init(LW.Resources);
							if (ShowHeader)
								LogEntries.Add(le);
						}
						else
						{
							// Names longer than 12 characters are cut to 12 and followed by "...".
							string name = rxr.Name.Length > 12 ? rxr.Name.Substring(0, 12) + "..." : rxr.Name;
							// Estimated file offsets of the whole element: "<name>" is 2 + name
							// length before the children and "</name>" 3 + name length after them,
							// so "Foo" with children at 100 to 150 gives 95 to 156.
							long start = rxr.StartChildrenPos - (2 + rxr.Name.Length);
							long end = rxr.EndChildrenPos + (3 + rxr.Name.Length);
							LogEntries.Add(new LogEntry
							{
								cntl = this,
								Message = string.Format("Bad XML record. Name: \"{0}\" Start: {1}, end: {2}", name, start, end),
								attr = "errXml",
								Contents = new List<LogEntry>(1)
									{
										new LogEntry()
										{
											cntl = this,
											Message = rxr.Value,
											attr = "i",
										}
									},
							});
						}
					} }.Parse();

					// With exactly one entry its details appear at once, without waiting for a
					// selection.
					if (LogEntries.Count == 1)
					{
						ShowDetails(LogEntries[0]);
					}
				}
				catch (XmlReaderException xex)
				{
					// After a parse error, entries read before the failure are kept, and the code
					// below still binds them and returns true if any exist.
					Loading_pnl.Visibility = Visibility.Hidden;
					ErrorReadingLogfile_pnl.Visibility = Visibility.Visible;
					ErrorMsg_edt.Text = xex.Message;
				}
				catch (Exception ex)
				{
					Loading_pnl.Visibility = Visibility.Hidden;
					ErrorReadingLogfile_pnl.Visibility = Visibility.Visible;
					ErrorMsg_edt.Text = ex.ToString();
				}
				finally
				{
					Loading_pnl.Visibility = Visibility.Hidden;
				}

				if (cancelLoading)
					LogEntries.Clear();
				else
					LW.ItemsSource = LogEntries;
				// An empty name refreshes every binding, including StatisticText and the
				// visibility properties.
				this.OnPropertyChanged("");
				ResizeGridColumns();
				return !EnumerableExtensions.IsEmpty(LogEntries);
			}
			catch (XmlReaderException xex)
			{
				Loading_pnl.Visibility = Visibility.Hidden;
				ErrorReadingLogfile_pnl.Visibility = Visibility.Visible;
				ErrorMsg_edt.Text = xex.Message;
			}
			catch (Exception ex)
			{
				Loading_pnl.Visibility = Visibility.Hidden;
				ErrorReadingLogfile_pnl.Visibility = Visibility.Visible;
				ErrorMsg_edt.Text = ex.ToString();
			}
			finally
			{
				st?.Dispose();

				IsLoading = false;
				// Cleared here so the next load does not start already cancelled.
				cancelLoading = false;
			}
			return false;
		}

		/// <summary>
		/// Level check for root records: returns false if the record's level is disabled, otherwise
		/// raises that level's counter and returns true. Unknown first letters are accepted without
		/// counting.
		/// </summary>
		private bool IsOk(string atr)
		{
			// Decided by character position: "i" info, "io" success, "iod" job ok, "t" details,
			// "r" trace, "w" warning, "f" fatal, "d" debug; "e" is error except "ed" job error,
			// three-letter "ex?" other than "exe" success, and "epd..." job incomplete.
			switch (atr[0])
			{
				case 'i':
					if (atr.Length > 1 && atr[1] == 'o')
					{
						if (atr.Length == 3 && atr[2] == 'd')
						{
							if (!Enable_jobok) return false;
							jobOkRecords++;
						}
						else
						{
							if (!Enable_succ) return false;
							successRecords++;
						}
					}
					else
					{
						if (!Enable_info) return false;
						infoRecords++;
					}
					break;

				case 't':
					if (!Enable_details) return false;
					detailsRecords++;
					break;

				case 'r':
					if (!Enable_trace) return false;
					traceRecords++;
					break;

				case 'w':
					if (!Enable_warn) return false;
					warnRecords++;
					break;

				case 'e':
					if (atr.Length == 3 && atr[1] == 'x')
					{
						if (atr[2] == 'e')
						{
							if (!Enable_err) return false;
							errorRecords++;
						}
						else
						{
							if (!Enable_succ) return false;
							successRecords++;
						}
					}
					else if (atr.Length == 2 && atr[1] == 'd')
					{
						if (!Enable_joberr) return false;
						jobErrorRecords++;
					}
					else if (atr.Length >= 3 && atr[1] == 'p' && atr[2] == 'd')
					{
						if (!Enable_jobSomeFailed) return false;
						jobSomeFailedRecords++;
					}
					else
					{
						if (!Enable_err) return false;
						errorRecords++;
					}
					break;

				case 'f':
					if (!Enable_fatal) return false;
					fatalRecords++;
					break;

				case 'd':
					if (!Enable_dbg) return false;
					dbgRecords++;
					break;
			}
			return true;
		}

		private bool Filter(LogEntry node)
		{
			// Depth-first search: true as soon as the node's message or any descendant's contains
			// FilterText, ignoring case.
			if (node.Message.Contains(FilterText, StringComparison.InvariantCultureIgnoreCase))
				return true;
			if (!EnumerableExtensions.IsNullOrEmpty(node.Contents))
			{
				foreach (var child in node.Contents)
					if (Filter(child))
						return true;
			}
			return false;
		}

		/// <summary>
		/// Builds one entry from the current element and, recursively, its children. Only root
		/// calls (le null) pass through IsOk, so nested records are neither level-filtered nor
		/// counted by level, though each one adds to totalRecords.
		/// </summary>
		private LogEntry LoadNode(RewindableXmlReader rxr, LogEntry le)
		{
			LogEntry newNode;
			string atr = rxr.GetAttribute("A");
			if (le == null && !IsOk(atr))
				return null;
			// The message is trimmed of surrounding newlines, carriage returns and spaces.
			newNode = new LogEntry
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
			totalRecords++;
			if (rxr.HasChildren)
			{
				// The reader's node callback is redirected so child elements attach to newNode,
				// then the caller's callback is restored; each nesting level saves and restores
				// its own.
				var save = rxr.OnRootNode;
				rxr.OnRootNode = rxr2 => LoadNode(rxr2, newNode);
				rxr.ParseChildren();
				rxr.OnRootNode = save;

				// Children are ordered by time, with seqNo breaking ties.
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
