/*
 * Parses an XML-like byte stream in one forward pass and reports each direct child of the root
 * element through callbacks, without building a tree. Parse checks the declaration, reads the root
 * tag and its attributes, lets OnRootTag accept or reject it, then ParseLevel walks the root's
 * children. For each child, the name, attributes, leading text value and byte range of its inner
 * content are set on the reader just before OnRootNode is called. Every child overwrites this
 * state, so a callback must read it, or call ParseChildren, before returning. ParseChildren seeks
 * back to that byte range and parses it with a fresh nested reader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;

using Microsoft.Win32;

namespace Utils {
  #region Rewindable XML reader
  public class RewindableXmlReader {

    // Attributees for the last parsed node
    public string Name { get; private set; }
    /// <summary>
    /// Text that appears before the node's first child tag, trimmed; text after a child tag is not
    /// collected.
    /// </summary>
    public string Value { get; private set; }
    public bool HasChildren { get; private set; }

    // Attributes common for the entire xml
    public bool EOF { get; set; }
    /// <summary>
    /// Stream offset of the '&lt;' of the node's first child; zero means no child has been seen
    /// yet.
    /// </summary>
    public long StartChildrenPos { get; private set; }
    /// <summary>
    /// Stream offset of the '&lt;' of the node's closing tag once parsing of the node is complete,
    /// so the range excludes that closing tag.
    /// </summary>
    public long EndChildrenPos { get; private set; }

    /// <summary>
    /// Called after the root tag's attributes are read; returning false aborts parsing with an
    /// exception.
    /// </summary>
    public Func<RewindableXmlReader, bool> OnRootTag { get; set; }
    public Action<RewindableXmlReader> OnRootNode { get; set; }

    public Func<string, bool> IsTagNameValid { get; set; }

    private readonly Stream ins;
    private readonly Dictionary<string, string> attr = new Dictionary<string, string>();

    // Cache for bytes
    private readonly byte[] ba;
    private int bpos;
    private int blen;

    // Cache for parsing strings
    private class FastByteArrayList {
      private byte[] buffer = null;
      private int pos = 0;
      internal void Add(byte b) {
        if (buffer == null)
          buffer = new byte[2048];
        if (pos >= buffer.Length)
          Array.Resize(ref buffer, buffer.Length + 1024);
        buffer[pos++] = b;
      }
      /// <summary>
      /// Any decoding exception, like an empty buffer, yields an empty string.
      /// </summary>
      internal string GetString() {
        try {
          if (!IsEmpty()) {
            return Encoding.UTF8.GetString(buffer, 0, pos);
          }
        } catch {
        }
        return "";
      }
      internal void Reset() { pos = 0; }
      internal bool IsEmpty() { return (pos == 0); }
    }
    private FastByteArrayList gbbBuf = new FastByteArrayList();
    private FastByteArrayList pslBuf = new FastByteArrayList();

    // Closed root tag node name (for ParseLevel)
    private string closedRootTagName;

    // Line/column for Exception
    private int line, column;

    /// <summary>
    /// The stream must support Length. A stream shorter than 4096 bytes gets an exactly sized
    /// cache, so an empty stream reads zero bytes and reaches EOF at once.
    /// </summary>
    public RewindableXmlReader(Stream ins) {
      this.ins = ins;
      ba = new byte[Math.Min(ins.Length, 4096)];
      bpos = blen = 0;
    }

    public string GetAttribute(string name) {
      if (!attr.ContainsKey(name))
        return null;
      return attr[name];
    }

    /// <summary>
    /// Decodes attribute "T" as a URL-safe Base64 long in DateTime.ToBinary form. A missing
    /// attribute or any decoding failure yields DateTime.MinValue.
    /// </summary>
    public DateTime GetDateTimeAttribute() {
      try {
        string ts = GetAttribute("T");
        if (!ts.IsNullOrEmpty())
          return DateTime.FromBinary(Base64.FromBase64StringUrlSafeToLong(ts));
      } catch {
      }
      return DateTime.MinValue;
    }

    // Primary xml file parser
    public void Parse() {
      ClearNodeData();
      EOF = false;
      string s = GetBetweenBrackets();
      if (s == null)
        throw NewReaderException("Bad Xml");
      // The first bracketed item must begin with "?xml " including the space, so a bare "<?xml?>"
      // is rejected.
      if (!s.StartsWith("?xml ", StringComparison.Ordinal))
        throw NewReaderException("Xml dcl missing");
      bool isEmptyTag;
      ParseRootTagAttributesOnly(out isEmptyTag);
      if (isEmptyTag)
        return;
      ParseLevel();
    }

    /// <summary>
    /// Must be called from OnRootNode while the positions still describe the current node. The
    /// nested reader inherits only OnRootNode, not OnRootTag or IsTagNameValid. The outer stream
    /// position is restored in the finally block, so the outer read cache stays consistent.
    /// </summary>
    public void ParseChildren() {
      if (!HasChildren)
        return;
      long saveTo = ins.Position;
      try {
        long len = EndChildrenPos - StartChildrenPos;
        if (len <= 0)
          throw NewReaderException("Internal error");
        ins.Position = StartChildrenPos;
        byte[] ba = new byte[len];
        // Read may return fewer bytes than requested, so the memory stream covers only the bytes
        // actually read.
        int be = ins.Read(ba, 0, ba.Length);
        using (var mins = new MemoryStream(ba, 0, be)) {
          RewindableXmlReader xmlr = new RewindableXmlReader(mins);
          xmlr.OnRootNode = OnRootNode;
          xmlr.ParseLevel();
        }
      } finally {
        ins.Position = saveTo;
      }
    }

    /// <summary>
    /// The name runs up to the first space. After that, a space ends an attribute token only when
    /// the token so far ends in a quote, so values like a="x y" keep their spaces. Only the space
    /// character separates; tabs and newlines stay inside tokens.
    /// </summary>
    private void ParseRootTagAttributesOnly(out bool endElement) {
      endElement = false;
      string rootTag = GetBetweenBrackets();
      if (rootTag == null)
        throw NewReaderException("Bad Xml: root tag not found");
      if (rootTag.EndsWith("/", StringComparison.Ordinal)) {
        endElement = true;
        rootTag = rootTag.RemoveLast();
      }
      ClearNodeData();
      // Get name & attributes
      int i;
      for (i = 0; i < rootTag.Length; ++i) {
        if (rootTag[i] == ' ') {
          ++i; // skip space
          break;
        }
        Name += rootTag[i].ToString();
      }
      if (IsTagNameValid != null && !IsTagNameValid(Name))
        throw NewReaderException("Invalid tag name: \"" + (Name.Length > 12 ? Name.Substring(0, 12) : Name) + "\"");
      string token = "";
      while (i < rootTag.Length) {
        // Skip space between attributes
        if (rootTag[i] == ' ' && token.Length == 0) {
          // skip extra space
        } else if (rootTag[i] == ' ' && token[token.Length - 1] == '"') {
          AddAttribute(token);
          token = "";
        } else
          token += rootTag[i].ToString();
        ++i;
      }
      if (token != "")
        AddAttribute(token);
      if (OnRootTag != null && !OnRootTag(this))
        throw NewReaderException("Invalid root tag \"" + Name + "\"");
      // Remembered so that ParseLevel can skip the root's closing tag instead of treating it as a
      // new node.
      closedRootTagName = "/" + Name;
    }

    private void ParseLevel() {
      string tag;
      // The loop tests EOF before each tag, and EOF has a public setter, so a callback can stop
      // parsing by setting EOF to true.
      while (!EOF && (tag = GetBetweenBrackets()) != null) {
        // closedRootTagName - node for closing the Root tag - ignore
        if (tag == closedRootTagName)
          continue;
        ClearNodeData();
        // Get name & attributes
        bool isEmptyTag = false;
        int tagcount = tag.Length;
        if (tag[tagcount - 1] == '/') {
          isEmptyTag = true;
          --tagcount;
        }
        int tokenPosition;
        for (tokenPosition = 0; tokenPosition < tagcount; ++tokenPosition) {
          if (tag[tokenPosition] == ' ') {
            ++tokenPosition; // skip space
            break;
          }
          Name += tag[tokenPosition].ToString();
        }
        if (IsTagNameValid != null && !IsTagNameValid(Name))
          throw NewReaderException("Invalid tag name: \"" + (Name.Length > 12 ? Name.Substring(0, 12) : Name) + "\"");
        string token = "";
        while (tokenPosition < tagcount) {
          // Skip space between attributes
          if (tag[tokenPosition] == ' ' && token.Length == 0) {
            // skip extra space
          } else if (tag[tokenPosition] == ' ' && token[token.Length - 1] == '"') {
            AddAttribute(token);
            token = "";
          } else
            token += tag[tokenPosition].ToString();
          ++tokenPosition;
        }
        if (token != "")
          AddAttribute(token);
        // Parse value/children until closing tag for this node.
        // Note that this level may actually parse the rest of file if closing tag is not found.
        if (isEmptyTag) {
          if (OnRootNode != null)
            OnRootNode(this);
        } else {
          // Probe children.
          int nestingLevel = 0;
          bool gotValue = false;
          pslBuf.Reset();
          byte c = 0;
          while (!EOF) {
            c = GetByte();
            if (c == '<') {
              // parse new tag
              if (!pslBuf.IsEmpty()) {
                Value = pslBuf.GetString().Trim();
                pslBuf.Reset();
                gotValue = true;
              }
              // Step back onto '<' so the offsets below point at it and GetBetweenBrackets can
              // find it again.
              UngetByte();
              if (StartChildrenPos == 0)
                StartChildrenPos = ins.Position - blen + bpos;
              EndChildrenPos = ins.Position - blen + bpos;
              string ntag = GetBetweenBrackets();
              if (ntag == null)
                throw NewReaderException("Bad Xml: unclosed parenthesis & EOF reached");
              if (ntag[0] == '/') {
                // closing tag
                if (nestingLevel == 0 && ntag == "/" + Name)
                  break;
                --nestingLevel;
              } else if (ntag[ntag.Length - 1] != '/')
                ++nestingLevel;
              HasChildren = true;
            } else if (!gotValue) {
              pslBuf.Add(c);
            }
          }
          if (!gotValue && !pslBuf.IsEmpty())
            Value = pslBuf.GetString().Trim();
          if (OnRootNode != null)
            OnRootNode(this);
        }
      }
    }

    /// <summary>
    /// For id="42", '=' is found at index 2, so the key is "id" and the value is Substring(4, 2),
    /// which is "42". A repeated key overwrites the earlier value. A token without the ="..." form
    /// throws "Bad attribute".
    /// </summary>
    private void AddAttribute(string token) {
      for (int i = 0; i <= token.Length - 3; ++i) {
        if (token[i] == '=' && token[i + 1] == '"' && token[token.Length - 1] == '"') {
          attr[token.Substring(0, i)] = token.Substring(i + 2, token.Length - 3 - i);
          return;
        }
      }
      throw NewReaderException("Bad attribute");
    }

    private void ClearNodeData() {
      attr.Clear();
      Name = "";
      Value = "";
      HasChildren = false;
      StartChildrenPos = 0;
    }

    // Buffered read
    private byte GetByte() {
      if (bpos >= blen) {
        blen = ins?.Read(ba, 0, ba.Length) ?? 0;
        if (blen == 0) {
          EOF = true;
          // The returned byte is only a placeholder; callers rely on the EOF flag.
          return (byte)'?';
        }
        bpos = 0;
      }
      byte b = ba[bpos++];
      if (b == '\n') {
        ++line;
        column = 0;
      } else {
        ++column;
      }
      return b;
    }

    /// <summary>
    /// Used only right after reading '&lt;', which is never a newline, so the line count needs no
    /// undo and bpos is at least 1.
    /// </summary>
    private void UngetByte() {
      --bpos;
      --column;
    }

    private bool SkipTo(byte c) {
      while (!EOF) {
        if (GetByte() == c)
          return true;
      }
      return false;
    }

    /// <summary>
    /// Returns the text between the next '&lt;' and '&gt;' without the brackets. It returns null
    /// when no '&lt;' remains and throws if the stream ends before '&gt;'.
    /// </summary>
    private string GetBetweenBrackets() {
      if (!SkipTo((byte)'<'))
        return null;
      gbbBuf.Reset();
      byte c = 0;
      while (!EOF) {
        c = GetByte();
        if (c == '>')
          break;
        gbbBuf.Add(c);
      }
      if (c != '>')
        throw NewReaderException("'>' not found");
      return gbbBuf.GetString();
    }

    private XmlReaderException NewReaderException(string message) {
      // The offset is built from the stream position plus the cache index, without subtracting
      // blen.
      message += string.Format("\nLine: {0}, column: {1}\nOffset: {2}", line, column, ins.Position + bpos);
      return new XmlReaderException(message);
    }
  }

  public class XmlReaderException : Exception {
    public XmlReaderException() {
    }
    public XmlReaderException(string message)
        : base(message) {
    }
    public XmlReaderException(string message, Exception inner)
        : base(message, inner) {
    }
  }
  #endregion
}
