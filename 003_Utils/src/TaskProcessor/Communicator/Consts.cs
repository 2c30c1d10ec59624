/*
 * Plain data holders for IMAP mailbox counts: ImapDetails keeps mailbox-wide counters plus a list
 * of per-folder ImapFolder entries.
 */
using System.Collections.Generic;

namespace TaskProcessor.Communicator {
  public class ImapFolder {
    public string name;
    public int totalMessages;
    public int notSeenMessages;
    public int recentMessages;
  }
  public class ImapDetails {
    public int totalMessageCount;
    public int recentMessageCount;
    public int firstUnseenMessageNumber;
    public int notSeenMessageCount;
    /// <summary>
    /// Readonly reference, so folders are added to this one list rather than replacing it.
    /// </summary>
    public readonly List<ImapFolder> foldersList = new List<ImapFolder>();
  }
}
