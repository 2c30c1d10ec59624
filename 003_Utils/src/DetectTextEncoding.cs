using Microsoft.Win32.SafeHandles;
using System;
using System.IO;
using System.Text;

namespace Utils
{
    /// <summary>
    /// Detection of text encoding
    /// </summary>
    public static class DetectTextEncoding
    {
        private const int utf16_expected_null_percent_ = 70;
        private const int utf16_unexpected_null_percent_ = 10;

        /// <param name="isAscii">Set to true only if only the ASCII subset is present</param>
        /// <summary>
        /// Check if a byte array contains purely UTF-8 bytes, useful when UTF-8 can not be assumed
        /// </summary>
        /// <returns>True if the byte array is compatible with UTF-8</returns>
        public static bool IsUTF8(byte[] text, out bool isAscii)
        {
            isAscii = false;
            int octets = 0; // number of expected octets in character
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == 0)
                    return false; // a NUL means UTF-16 or binary, not UTF-8 text
                if (text[i] < 0x80)
                    continue;
                if ((text[i] & 0xe0) == 0xc0)  //1 octets
                    octets = 1;
                else if ((text[i] & 0xf0) == 0xe0) //2 octets
                    octets = 2;
                else if ((text[i] & 0xf8) == 0xf0) //3 octets
                    octets = 3;
                else if ((text[i] & 0xfc) == 0xf8) //4 octets
                    octets = 4;
                else if ((text[i] & 0xfe) == 0xfc) //5 octets
                    octets = 5;
                else
                    return false;
                for (int j = 0; j < octets; j++)
                    if (++i == text.Length || (text[i] & 0xc0) != 0x80)
                        return false;
            }
            isAscii = octets == 0;
            return true;
        }

        /// <summary>
        /// Length of the byte array without a trailing UTF-8 sequence that is cut off at its end
        /// </summary>
        private static int CompleteUTF8Length(byte[] text)
        {
            int k = text.Length;
            while (k > 0 && text.Length - k < 5 && (text[k - 1] & 0xc0) == 0x80)
                k--;
            if (k == 0)
                return text.Length;
            byte b = text[k - 1];
            int octets = (b & 0xe0) == 0xc0 ? 1 : (b & 0xf0) == 0xe0 ? 2 : (b & 0xf8) == 0xf0 ? 3 : (b & 0xfc) == 0xf8 ? 4 : (b & 0xfe) == 0xfc ? 5 : 0;
            return octets > text.Length - k ? k - 1 : text.Length;
        }

        /// <summary>
        /// Check for newline characters to disambiguate between utf-16 be/le
        /// </summary>
        public static Encoding? CheckUTF16NewlineChars(byte[] text)
        {
            var length = text.Length;
            if (length < 2)
                return null;
            length -= 1;
            int beOccurances = 0;   // How many times we find 0x000d/0x000a
            int leOccurances = 0;   // How many times we find 0x0d00/0x0a00
            byte c1, c2;
            for (int i = 0; i < length;)
            {
                c1 = text[i++];
                c2 = text[i++];
                if (c1 == 0) //utf-16be
                {
                    if ((c2 == utf16_unexpected_null_percent_) || (c2 == 13))
                        ++beOccurances;
                }
                else if (c2 == 0)   //utf-16le
                {
                    if ((c1 == utf16_unexpected_null_percent_) || (c1 == 13))
                        ++leOccurances;
                }
                if (beOccurances != 0 && leOccurances != 0) //Mixed encoding, we don't know
                    return null;
            }
            if (leOccurances != 0)
                return Encoding.Unicode;
            else if (beOccurances != 0)
                return Encoding.BigEndianUnicode;
            return null;
        }

        /// <summary>
        /// Check for the use of mostly ASCII characters in order to determine whether it is UTF-16LE (little-endian) or UTF-16BE
        /// (big-ending), as distinct from UTF-8.
        /// </summary>
        public static Encoding? CheckUTF16ASCII(byte[] text)
        {
            if (text.IsNullOrEmpty())
                return null;

            int LittleEndianFactor = 0;
            int BigEndianFactor = 0;


            // Whenever an ASCII character is encoded in UTF-16 format,
            // the counter for the corresponding byte's marker is incremented by one.

            int length = text.Length;
            for (int i = 0; i < length; i += 2)
            {
                if (text[i] == 0)
                {
                    BigEndianFactor++;
                }
            }
            for (int i = 1; i < length; i += 2)
            {
                if (text[i] == 0)
                {
                    LittleEndianFactor++;
                }
            }
            double pos_le = LittleEndianFactor * 2.0 / length;
            double pos_be = BigEndianFactor * 2.0 / length;

            // try to determine a winner
            // Essentially, what is looked for is text that has a "high" amount of ASCII characters for one type of
            // marker, and a "low" amount of ASCII characters for another type of marker.

            // now, with regular UTF-16, we should have a relatively high preponderance of ASCII characters. Let's say at least 70%.
            // with UTF-8 or mixed encoding though, it's unlikely that the count will exceed 10% the other way.
            // or possibly the text is just too short

            double expected_lower_bound_percent = 0.7;
            double expected_upper_bound_percent = 0.1;
            if (pos_be < expected_upper_bound_percent && pos_le > expected_lower_bound_percent)
            {
                return Encoding.Unicode;
            }
            else if (pos_le < expected_upper_bound_percent && pos_be > expected_lower_bound_percent)
            {
                return Encoding.BigEndianUnicode;
            }
            return null;
        }

        /// <summary>
        /// Determines if an entire byte array is composed of ASCII characters
        /// </summary>
        /// <param name="text">The byte array to check</param>
        /// <returns>True if all characters in the byte array are ASCII characters have codes less than 128, false if not</returns>
        public static bool IsASCII(byte[] text)
        {
            for (int i = 0; i < text.Length; i++)
                if (text[i] >= 128)
                    return false;
            return true;
        }

        /// <summary>
        /// Checks for a byte-order marker (BOM) at the start of the given byte array. If a BOM is present,
        /// this function will return the encoding. Otherwise, it returns the supplied default encoding.
        /// </summary>
        public static Encoding? GetBOM(byte[] bom, Encoding? @default)
        {
            if (bom.Length >= 4)
            {
                if (bom[0] == 0xef && bom[1] == 0xbb && bom[2] == 0xbf)
                    return Encoding.UTF8;
                if (bom[0] == 0xff && bom[1] == 0xfe && bom[2] == 0 && bom[3] == 0)
                    return Encoding.UTF32; //ucs-4le, and ucs-2le with nul extension
                if (bom[0] == 0xff && bom[1] == 0xfe)
                    return Encoding.Unicode; //utf-16le
                if (bom[0] == 0xfe && bom[1] == 0xff)
                    return Encoding.BigEndianUnicode; //utf-16be
                if (bom[0] == 0 && bom[1] == 0 && bom[2] == 0xfe && bom[3] == 0xff)
                    return Encoding.GetEncoding(12001); //ucs-4be
            }
            return @default;
        }

        /// <summary>
        /// Check the character encoding of a file on disk
        /// </summary>
        /// <param name="filepath">The full path of the file to check the character encoding of</param>
        /// <param name="default">The file's encoding shall be assumed to be this value if it can not be determined from its BOM</param>
        /// <param name="bufSize">How many bytes shall be read in for checking a non-UTF8-encoded file</param>
        public static Encoding? GetFileEncoding(string filepath, Encoding? @default, long bufSize = 1024)
        {
            try
            {
                using (SafeFileHandle handle = LongFile.GetFileHandle(LongPathHelpers.GetWin32LongPath(filepath)))
                {
                    using (FileStream stream = new FileStream(handle, FileAccess.Read))
                    {
                        byte[] bom = new byte[4];
                        if (4 != stream.Read(bom, 0, 4))
                            return @default;
                        if (GetBOM(bom, null) is Encoding enc)
                            return enc;
                        if (bufSize == -1)
                            bufSize = stream.Length;
                        else
                            bufSize = Math.Min(Math.Min(bufSize, stream.Length), int.MaxValue);

                        var text = new byte[bufSize]; //store the file buffer in an array
                        stream.Position = 0;
                        if (bufSize != stream.Read(text, 0, (int)bufSize))
                            return @default;

                        var utf8Text = text;
                        if (bufSize < stream.Length)
                            Array.Resize(ref utf8Text, CompleteUTF8Length(text));
                        if (IsUTF8(utf8Text, out var ascii))
                            return ascii ? Encoding.ASCII : Encoding.UTF8;
                        
                        if (CheckUTF16NewlineChars(text) is Encoding utf16no)
                            return utf16no;
                        
                        if (CheckUTF16ASCII(text)is Encoding utf16a)
                            return utf16a;
                    }
                }
            }
            catch { }
            return @default;
        }
    }
}
