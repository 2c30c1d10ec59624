/*
 * Encodes a 1-bit-per-pixel bitmap, row by row, into CCITT Group 3 (1D, or mixed 1D and 2D) or
 * Group 4 bit data written to the stream given to the constructor. Setup picks the row encoder and
 * sizes the buffers. Each WriteScanline expands the packed row to one byte per pixel and codes it
 * either as Huffman run lengths or relative to the previous row, appending bits to outBuf through
 * PutBits. outBuf goes to the stream whenever it fills and again in FinishEncode, which also
 * writes the end-of-data codes and runs automatically after the height-th row. The current and
 * reference rows are swapped between rows, so each 2D row is coded against the row before it.
 */
using System;
using System.IO;
using Utils.Gfx;
using System.Windows;

namespace Utils.Compression.Fax
{
    /// <summary>
    /// TIFF CCITT compression encoder.
    /// </summary>
    public unsafe class FaxEncoder
    {
        /// <summary>
        /// Alignment and end-of-line flags chosen by Setup; EncodeT4Row, Encode1DRow and
        /// FinishEncode test them.
        /// </summary>
        private FaxMode mode;
        /// <summary>
        /// Setup uses it to choose the row encoder, and FinishEncode uses it to choose between the
        /// G4 ending and the T4 ending.
        /// </summary>
        private FaxCompressionType ctype;

        /// <summary>
        /// Receives every flushed buffer; FlushBuffer is the only writer.
        /// </summary>
        private readonly Stream ostream;

        /// <summary>
        /// One Huffman code: code holds the value right-aligned, length is how many of its low bits
        /// PutBits writes, and runlen is the pixel run it stands for, which PutSpan subtracts after
        /// a makeup code. For example, white entry (4, 7, 2) writes the four bits 0111 for a run of
        /// two white pixels.
        /// </summary>
        private struct TableEntry
        {
            internal ushort length;     /* bit length of g3 code */
            internal ushort code;       /* g3 code */
            internal short runlen;      /* run length in bits */

            internal TableEntry(ushort a, ushort b, short c)
            {
                this.length = a; this.code = b; this.runlen = c;
            }
            /// <summary>
            /// Mode codes stand for no run, so runlen is zero.
            /// </summary>
            internal TableEntry(ushort a, ushort b)
            {
                this.runlen = 0; this.length = a; this.code = b;
            }
        };
        /// <summary>
        /// Setup accepts these five values and returns false for any other; T6_G4 selects
        /// EncodeT6Row, and the others select EncodeT4Row.
        /// </summary>
        public enum FaxCompressionType
        {
            /// <summary>
            /// native CCITT G3 w/o EOL-padding and RLE
            /// </summary>
            T4_G3RLE = 0,

            /// <summary>
            /// native CCITT G3 with RLE
            /// </summary>
            T4_G3RLE_WA = 1, // word aligned rows
            T4_G31D = 2,     // 1D encoding
            T4_G32D = 3,     // 2D encoding
            /// <summary>
            /// Every row is coded 2D against the row before it, and the first row is coded against
            /// an all-white row.
            /// </summary>
            T6_G4 = 4,
        };
        /// <summary>
        /// Setup sets NoRTC for every T4 type, and adds NoEOL plus either ByteAlign or WordAlign
        /// for the two RLE types.
        /// </summary>
        [Flags]
        private enum FaxMode
        {
            NoRTC = 0x1,        // no RTC at end of data
            NoEOL = 0x2,        // no EOL code at end of row
            ByteAlign = 0x4,    // byte align row
            WordAlign = 0x8     // word align row
        };
        /// <summary>
        /// Receives a pointer to one packed input row of lw bytes.
        /// </summary>
        private unsafe delegate void WriteScanlineD(byte* row);

        /*
 * CCITT T.4 1D Huffman runlength codes and
 * related definitions.  Given the small sizes
 * of these tables it does not seem
 * worthwhile to make code & length 8 bits.
 */
        private static readonly TableEntry[] white_codes = {
new TableEntry(8,  53,  0 ),  /*    0 */
new TableEntry(6,  7 , 1 ),  /*    1 */
new TableEntry(4,  7 , 2 ),  /*    2 */
new TableEntry(4,  8 , 3 ),  /*    3 */
new TableEntry(4,  11,  4 ),  /*    4 */
new TableEntry(4,  12,  5 ),  /*    5 */
new TableEntry(4,  14,  6 ),  /*    6 */
new TableEntry(4,  15,  7 ),  /*    7 */
new TableEntry(5,  19,  8 ),  /*    8 */
new TableEntry(5,  20,  9 ),  /*    9 */
new TableEntry(5,  7 , 10   ),  /*   10 */
new TableEntry(5,  8 , 11   ),  /*   11 */
new TableEntry(6,  8 , 12   ),  /*   12 */
new TableEntry(6,  3 , 13   ),  /*   13 */
new TableEntry(6,  52,  14  ),  /*   14 */
new TableEntry(6,  53,  15  ),  /*   15 */
new TableEntry(6,  42,  16  ),  /*   16 */
new TableEntry(6,  43,  17  ),  /*   17 */
new TableEntry(7,  39,  18  ),  /*   18 */
new TableEntry(7,  12,  19  ),  /*   19 */
new TableEntry(7,  8 , 20   ),  /*   20 */
new TableEntry(7,  23,  21  ),  /*   21 */
new TableEntry(7,  3 , 22   ),  /*   22 */
new TableEntry(7,  4 , 23   ),  /*   23 */
new TableEntry(7,  40,  24  ),  /*   24 */
new TableEntry(7,  43,  25  ),  /*   25 */
new TableEntry(7,  19,  26  ),  /*   26 */
new TableEntry(7,  36,  27  ),  /*   27 */
new TableEntry(7,  24,  28  ),  /*   28 */
new TableEntry(8,  2 , 29   ),  /*   29 */
new TableEntry(8,  3 , 30   ),  /*   30 */
new TableEntry(8,  26,  31  ),  /*   31 */
new TableEntry(8,  27,  32  ),  /*   32 */
new TableEntry(8,  18,  33  ),  /*   33 */
new TableEntry(8,  19,  34  ),  /*   34 */
new TableEntry(8,  20,  35  ),  /*   35 */
new TableEntry(8,  21,  36  ),  /*   36 */
new TableEntry(8,  22,  37  ),  /*   37 */
new TableEntry(8,  23,  38  ),  /*   38 */
new TableEntry(8,  40,  39  ),  /*   39 */
new TableEntry(8,  41,  40  ),  /*   40 */
new TableEntry(8,  42,  41  ),  /*   41 */
new TableEntry(8,  43,  42  ),  /*   42 */
new TableEntry(8,  44,  43  ),  /*   43 */
new TableEntry(8,  45,  44  ),  /*   44 */
new TableEntry(8,  4 , 45   ),  /*   45 */
new TableEntry(8,  5 , 46   ),  /*   46 */
new TableEntry(8,  10,  47  ),  /*   47 */
new TableEntry(8,  11,  48  ),  /*   48 */
new TableEntry(8,  82,  49  ),  /*   49 */
new TableEntry(8,  83,  50  ),  /*   50 */
new TableEntry(8,  84,  51  ),  /*   51 */
new TableEntry(8,  85,  52  ),  /*   52 */
new TableEntry(8,  36,  53  ),  /*   53 */
new TableEntry(8,  37,  54  ),  /*   54 */
new TableEntry(8,  88,  55  ),  /*   55 */
new TableEntry(8,  89,  56  ),  /*   56 */
new TableEntry(8,  90,  57  ),  /*   57 */
new TableEntry(8,  91,  58  ),  /*   58 */
new TableEntry(8,  74,  59  ),  /*   59 */
new TableEntry(8,  75,  60  ),  /*   60 */
new TableEntry(8,  50,  61  ),  /*   61 */
new TableEntry(8,  51,  62  ),  /*   62 */
new TableEntry(8,  52,  63  ),  /*   63 */
new TableEntry(5,  27,  64  ),  /*   64 */
new TableEntry(5,  18,  128 ),  /*  128 */
new TableEntry(6,  23,  192 ),  /*  192 */
new TableEntry(7,  55,  256 ),  /*  256 */
new TableEntry(8,  54,  320 ),  /*  320 */
new TableEntry(8,  55,  384 ),  /*  384 */
new TableEntry(8,  100, 448 ),  /*  448 */
new TableEntry(8,  101, 512 ),  /*  512 */
new TableEntry(8,  104, 576 ),  /*  576 */
new TableEntry(8,  103, 640 ),  /*  640 */
new TableEntry(9,  204, 704 ),  /*  704 */
new TableEntry(9,  205, 768 ),  /*  768 */
new TableEntry(9,  210, 832 ),  /*  832 */
new TableEntry(9,  211, 896 ),  /*  896 */
new TableEntry(9,  212, 960 ),  /*  960 */
new TableEntry(9,  213, 1024),  /* 1024 */
new TableEntry(9,  214, 1088),  /* 1088 */
new TableEntry(9,  215, 1152),  /* 1152 */
new TableEntry(9,  216, 1216),  /* 1216 */
new TableEntry(9,  217, 1280),  /* 1280 */
new TableEntry(9,  218, 1344),  /* 1344 */
new TableEntry(9,  219, 1408),  /* 1408 */
new TableEntry(9,  152, 1472),  /* 1472 */
new TableEntry(9,  153, 1536),  /* 1536 */
new TableEntry(9,  154, 1600),  /* 1600 */
new TableEntry(6,  24,  1664),  /* 1664 */
new TableEntry(9,  155, 1728),  /* 1728 */
new TableEntry(11,  8,   1792),  /* 1792 */
new TableEntry(11,  12,  1856),  /* 1856 */
new TableEntry(11,  13,  1920),  /* 1920 */
new TableEntry(12,  18,  1984),  /* 1984 */
new TableEntry(12,  19,  2048),  /* 2048 */
new TableEntry(12,  20,  2112),  /* 2112 */
new TableEntry(12,  21,  2176),  /* 2176 */
new TableEntry(12,  22,  2240),  /* 2240 */
new TableEntry(12,  23,  2304),  /* 2304 */
new TableEntry(12,  28,  2368),  /* 2368 */
new TableEntry(12,  29,  2432),  /* 2432 */
new TableEntry(12,  30,  2496),  /* 2496 */
new TableEntry(12,  31,  2560),  /* 2560 */
};

        /// <summary>
        /// Same layout as white_codes: indices 0 to 63 are terminating codes for runs of exactly
        /// that length, and 64 to 103 are makeup codes for multiples of 64 up to 2560, so index 63
        /// + n holds the run 64 * n. The entries from 1792 upward are identical in both tables.
        /// </summary>
        private static readonly TableEntry[] black_codes = {
new TableEntry(10,  55,  0   ),  /*  0 */
new TableEntry(3,  2,   1   ),  /*  1 */
new TableEntry(2,  3,   2   ),  /*  2 */
new TableEntry(2,  2,   3   ),  /*  3 */
new TableEntry(3,  3,   4   ),  /*  4 */
new TableEntry(4,  3,   5   ),  /*  5 */
new TableEntry(4,  2,   6   ),  /*  6 */
new TableEntry(5,  3,   7   ),  /*  7 */
new TableEntry(6,  5,   8   ),  /*  8 */
new TableEntry(6,  4,   9   ),  /*  9 */
new TableEntry(7,  4,   10  ),  /* 10 */
new TableEntry(7,  5,   11  ),  /* 11 */
new TableEntry(7,  7,   12  ),  /* 12 */
new TableEntry(8,  4,   13  ),  /* 13 */
new TableEntry(8,  7,   14  ),  /* 14 */
new TableEntry(9,  24,  15  ),  /* 15 */
new TableEntry(10,  23,  16  ),  /* 16 */
new TableEntry(10,  24,  17  ),  /* 17 */
new TableEntry(10,  8,   18  ),  /* 18 */
new TableEntry(11,  103, 19  ),  /* 19 */
new TableEntry(11,  104, 20  ),  /* 20 */
new TableEntry(11,  108, 21  ),  /* 21 */
new TableEntry(11,  55,  22  ),  /* 22 */
new TableEntry(11,  40,  23  ),  /* 23 */
new TableEntry(11,  23,  24  ),  /* 24 */
new TableEntry(11,  24,  25  ),  /* 25 */
new TableEntry(12,  202, 26  ),  /* 26 */
new TableEntry(12,  203, 27  ),  /* 27 */
new TableEntry(12,  204, 28  ),  /* 28 */
new TableEntry(12,  205, 29  ),  /* 29 */
new TableEntry(12,  104, 30  ),  /* 30 */
new TableEntry(12,  105, 31  ),  /* 31 */
new TableEntry(12,  106, 32  ),  /* 32 */
new TableEntry(12,  107, 33  ),  /* 33 */
new TableEntry(12,  210, 34  ),  /* 34 */
new TableEntry(12,  211, 35  ),  /* 35 */
new TableEntry(12,  212, 36  ),  /* 36 */
new TableEntry(12,  213, 37  ),  /* 37 */
new TableEntry(12,  214, 38  ),  /* 38 */
new TableEntry(12,  215, 39  ),  /* 39 */
new TableEntry(12,  108, 40  ),  /* 40 */
new TableEntry(12,  109, 41  ),  /* 41 */
new TableEntry(12,  218, 42  ),  /* 42 */
new TableEntry(12,  219, 43  ),  /* 43 */
new TableEntry(12,  84,  44  ),  /* 44 */
new TableEntry(12,  85,  45  ),  /* 45 */
new TableEntry(12,  86,  46  ),  /* 46 */
new TableEntry(12,  87,  47  ),  /* 47 */
new TableEntry(12,  100, 48  ),  /* 48 */
new TableEntry(12,  101, 49  ),  /* 49 */
new TableEntry(12,  82,  50  ),  /* 50 */
new TableEntry(12,  83,  51  ),  /* 51 */
new TableEntry(12,  36,  52  ),  /* 52 */
new TableEntry(12,  55,  53  ),  /* 53 */
new TableEntry(12,  56,  54  ),  /* 54 */
new TableEntry(12,  39,  55  ),  /* 55 */
new TableEntry(12,  40,  56  ),  /* 56 */
new TableEntry(12,  88,  57  ),  /* 57 */
new TableEntry(12,  89,  58  ),  /* 58 */
new TableEntry(12,  43,  59  ),  /* 59 */
new TableEntry(12,  44,  60  ),  /* 60 */
new TableEntry(12,  90,  61  ),  /* 61 */
new TableEntry(12,  102, 62  ),  /* 62 */
new TableEntry(12,  103, 63  ),  /* 63 */
new TableEntry(10,  15,  64  ),  /* 64 */
new TableEntry(12,  200, 128 ),  /* 128 */
new TableEntry(12,  201, 192 ),  /* 192 */
new TableEntry(12,  91,  256 ),  /* 256 */
new TableEntry(12,  51,  320 ),  /* 320 */
new TableEntry(12,  52,  384 ),  /* 384 */
new TableEntry(12,  53,  448 ),  /* 448 */
new TableEntry(13,  108, 512 ),  /* 512 */
new TableEntry(13,  109, 576 ),  /* 576 */
new TableEntry(13,  74,  640 ),  /* 640 */
new TableEntry(13,  75,  704 ),  /* 704 */
new TableEntry(13,  76,  768 ),  /* 768 */
new TableEntry(13,  77,  832 ),  /* 832 */
new TableEntry(13,  114, 896 ),  /* 896 */
new TableEntry(13,  115, 960 ),  /* 960 */
new TableEntry(13,  116, 1024),  /* 1024 */
new TableEntry(13,  117, 1088),  /* 1088 */
new TableEntry(13,  118, 1152),  /* 1152 */
new TableEntry(13,  119, 1216),  /* 1216 */
new TableEntry(13,  82,  1280),  /* 1280 */
new TableEntry(13,  83,  1344),  /* 1344 */
new TableEntry(13,  84,  1408),  /* 1408 */
new TableEntry(13,  85,  1472),  /* 1472 */
new TableEntry(13,  90,  1536),  /* 1536 */
new TableEntry(13,  91,  1600),  /* 1600 */
new TableEntry(13,  100, 1664),  /* 1664 */
new TableEntry(13,  101, 1728),  /* 1728 */
new TableEntry(11,  8,   1792),  /* 1792 */
new TableEntry(11,  12,  1856),  /* 1856 */
new TableEntry(11,  13,  1920),  /* 1920 */
new TableEntry(12,  18,  1984),  /* 1984 */
new TableEntry(12,  19,  2048),  /* 2048 */
new TableEntry(12,  20,  2112),  /* 2112 */
new TableEntry(12,  21,  2176),  /* 2176 */
new TableEntry(12,  22,  2240),  /* 2240 */
new TableEntry(12,  23,  2304),  /* 2304 */
new TableEntry(12,  28,  2368),  /* 2368 */
new TableEntry(12,  29,  2432),  /* 2432 */
new TableEntry(12,  30,  2496),  /* 2496 */
new TableEntry(12,  31,  2560),  /* 2560 */
};
        /*
         * CCITT T.4 2D (G3) and T.6 (G4) compression support.
         */
        private static TableEntry horizcode = new TableEntry(3, 0x1);
        /// <summary>
        /// Pass mode is written as the four bits 0001 and horizontal mode as the three bits 001;
        /// horizontal mode is followed by two run codes.
        /// </summary>
        private static TableEntry passcode = new TableEntry(4, 0x1);
        /// <summary>
        /// Vertical codes indexed by d + 3, where d is the reference change minus the current
        /// change. Index 3 is the single bit 1 for d = 0. Indices 0 to 2 serve a current change 3,
        /// 2 or 1 pixels to the right of the reference change, and indices 4 to 6 serve one 1 to 3
        /// pixels to the left.
        /// </summary>
        private static readonly TableEntry[] vcodes =
        {
            new TableEntry(7,	0x03),
            new TableEntry(6, 	0x03),
            new TableEntry(3,	0x3),
            new TableEntry(1,	0x1),
            new TableEntry(3,	0x2),
            new TableEntry(6, 	0x2),
            new TableEntry(7,	0x2),
        };
        /// <summary>
        /// Backing arrays of one byte per pixel; crow and rrow alias them and are swapped, so
        /// either array may hold the current row.
        /// </summary>
        private byte[] currow;
        private byte[] refrow;

        /// <summary>
        /// G4 run maps: entry i holds how many pixels remain in the run containing pixel i,
        /// counting i itself, with bit 31 set when that run is black. Finddiff reads them to jump
        /// to the next colour change in one step.
        /// </summary>
        private uint[] curmap;
        private uint[] refmap;

        /// <summary>
        /// crow and cmap describe the row being coded, and rrow and rmap the reference row;
        /// swapping the references instead of copying makes the row just coded into the next
        /// reference.
        /// </summary>
        private byte[] crow;
        private byte[] rrow;
        private uint[] cmap;
        private uint[] rmap;

        /// <summary>
        /// 2D rows still left in the current group before the next 1D row; EncodeT4Row counts it
        /// down.
        /// </summary>
        private int kk;     /* 2d encoding control */
        /// <summary>
        /// Group size, one 1D row followed by maxk - 1 2D rows; Setup uses 4 above 150 dpi vertical
        /// resolution, otherwise 2, and 0 for pure 1D.
        /// </summary>
        private int maxk;   /* 2d encoding control */

        /// <summary>
        /// Bytes in one packed input row; it sizes the pixel buffers and is the number of bytes
        /// each row expansion reads.
        /// </summary>
        private int lw;    /* length of row [bytes] */
        /// <summary>
        /// Rows coded so far; WriteScanline finishes the data when it reaches height.
        /// </summary>
        private int cy;     /* current scanline */
        private int width;  /* image width in pixels */
        private int height; /* image height in pixels */
        /// <summary>
        /// Holds G3_1D when the next T4 row is to be coded 1D and G3_2D otherwise; FaxG3PutEOL
        /// turns it into the tag bit after the EOL.
        /// </summary>
        private int run1D;  /* size of 1D encoding batches */

        private const int
         G3_1D = 0,
         G3_2D = 1;

        private const int
         WHITE = 0,
         BLACK = 1;

        /// <summary>
        /// CheckBound flushes outBuf to the stream once outBufPos reaches this many bytes.
        /// </summary>
        private const int outBufSize = 64 * 1024;
        /// <summary>
        /// Written with length 12, this value gives eleven zero bits followed by a one.
        /// </summary>
        private const int EOL = 1;
        private byte[] outBuf;
        private int outBufPos;
        /// <summary>
        /// Number of bits waiting in bp8, from 0 to 7; bp8 holds them right-aligned, with the
        /// oldest bit highest.
        /// </summary>
        private int bc8;
        private byte bp8;

        /* code state: */
        private bool writeError;
        /// <summary>
        /// When set, FlushBuffer passes the buffer through Unsafe.ReverseBitsOrder before writing
        /// it.
        /// </summary>
        private bool reverseBits;
        /// <summary>
        /// When set, FaxG3PutEOL first writes zero bits so that the EOL code starts four bits into
        /// a byte.
        /// </summary>
        private bool fillBitsT4;
        /// <summary>
        /// Set by FinishEncode; after that, WriteScanline ignores rows and FinishEncode returns at
        /// once.
        /// </summary>
        private bool finished;

        /// <summary>
        /// True only for T4_G32D; it adds the tag bit to each EOL and turns on mixed 1D and 2D rows
        /// in EncodeT4Row.
        /// </summary>
        private bool is2DEncoding;
        private WriteScanlineD WriteScanlineF;

        /// <summary>
        /// Only stores the stream. Setup must run before WriteScanline, because the row encoder and
        /// buffers are created there; without them the call throws inside WriteScanline, which then
        /// returns false.
        /// </summary>
        public FaxEncoder(Stream ostream)
        {
            this.ostream = ostream;
        }

        /// <summary>
        /// Each T4 case sets its flags and jumps into the T6_G4 case, which holds the shared setup;
        /// width and height are cast to int. Example for T4_G32D at 200 dpi: maxk = 4 and kk = 3,
        /// so rows go 1D, 2D, 2D, 2D and then repeat.
        /// </summary>
        public bool Setup(FaxCompressionType cmprstype, long _width, long _height,  bool _reverseBits, bool _fillBitsT4, double YRes)
        {
            is2DEncoding = false;
            switch(ctype = cmprstype)
            {
                case FaxCompressionType.T4_G3RLE:
                    mode = FaxMode.ByteAlign | FaxMode.NoRTC | FaxMode.NoEOL;
                    goto case FaxCompressionType.T6_G4;
                case FaxCompressionType.T4_G3RLE_WA:
                    mode = FaxMode.WordAlign | FaxMode.NoRTC | FaxMode.NoEOL;
                    goto case FaxCompressionType.T6_G4;
                case FaxCompressionType.T4_G31D:
                    mode = FaxMode.NoRTC;
                    this.run1D = G3_1D;
                    kk = this.maxk = 0;
                    is2DEncoding = false;
                    goto case FaxCompressionType.T6_G4;
                case FaxCompressionType.T4_G32D:
                    mode = FaxMode.NoRTC;
                    this.run1D = G3_1D;
                    this.maxk = YRes > 150 ? 4 : 2;
                    this.kk = this.maxk - 1;
                    is2DEncoding = true;
                    goto case FaxCompressionType.T6_G4;
                case FaxCompressionType.T6_G4:
                    WriteScanlineF = ctype == FaxCompressionType.T6_G4 ? new WriteScanlineD(EncodeT6Row) : new WriteScanlineD(EncodeT4Row);
                    this.width = (int)_width;
                    this.height = (int)_height;
                    this.cy = 0;
                    this.reverseBits = _reverseBits;
                    this.fillBitsT4 = _fillBitsT4;
                  
                    this.outBuf = new byte[outBufSize];
                    // Each pixel buffer gets lw * 8 elements, one per pixel of the packed row,
                    // plus one extra element, because the 2D coders can read the element at index
                    // width when a run reaches the row end.
                    lw = (int)((long)width).GetLineBytes(1, false);
                    long totbit = lw * 8;
                    currow = new byte[totbit + 1];
                    refrow = new byte[totbit + 1];
                    curmap = new uint[totbit + 1];
                    refmap = new uint[totbit + 1];


                    crow = currow;
                    rrow = refrow;

                    if (ctype == FaxCompressionType.T6_G4)
                    {
                        cmap = curmap;
                        rmap = refmap;
                        // G4 codes the first row against an all-white row: rrow is zeroed and rmap
                        // gets a single white run across the width, so width 5 gives 5, 4, 3, 2,
                        // 1.
                        System.Array.Clear(rrow, 0, width);
                        {
                            long i = width, j = 0;
                            while (i > 0)
                            {
                                rmap[j++] = (uint)i--;
                            }
                        }
                    }
                    else if (ctype != FaxCompressionType.T4_G3RLE && is2DEncoding)
                    {
                        System.Array.Clear(rrow, 0, width);
                    }
                    // Starts with an empty bit register and an empty buffer; a repeated Setup
                    // allocates a fresh outBuf, so bytes not yet written are dropped.
                    bc8 = 0;
                    outBufPos = 0;

                    this.writeError = this.finished = false;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Once any row has failed, this returns false from then on; after finishing, extra rows
        /// are accepted and ignored. An exception from the row encoder, including the IOException
        /// from FlushBuffer, is caught and kept in writeError. After the height-th row,
        /// FinishEncode runs and its result is returned, and exceptions from it reach the caller.
        /// </summary>
        public bool WriteScanline(byte* row)
        {
            if (writeError) return false;
            if (finished) return true;
            try
            {
                WriteScanlineF(row);
            }
            catch
            {
                writeError = true;
                return false;
            }
            if(++cy>=height) return FinishEncode();
            return true;
        }
        void PutCode(TableEntry t)
        {
            PutBits(t.code, (int)t.length);
        }
        /// <summary>
        /// Check write space to insure there's space for at least one byte.
        /// This is used to flush accumulated bytes to avoid checking
        /// for overflow on every byte.
        /// </summary>
        void CheckBound()
        {
            if (outBufPos >= outBufSize) FlushBuffer();
        }
        /// <summary>
        /// Returns the index just past the run of colour clr that starts at idx, or idx itself when
        /// pixel idx has the other colour; S0 gives the run length only for white entries, S1 only
        /// for black ones. Example: row 0,0,1,1,1 maps to 2, 1, 0x80000003, 0x80000002, 0x80000001,
        /// so Finddiff(map, 0, 0) = 2 and Finddiff(map, 2, 1) = 5.
        /// </summary>
        int Finddiff(uint[] row, int idx, byte clr)
        {
            int S0(uint[] map, int pos) { return ((map[pos]) & 0x80000000) == 0 ? (int)(map[pos]) : 0; }
            int S1(uint[] map, int pos) { return ((map[pos]) & 0x80000000) == 0 ? 0 : (int)(map[pos] & 0x7fffffff); }
            return idx + (clr != 0 ? S1(row, idx) : S0(row, idx));
        }
        /// <summary>
        /// A start at or past iend returns iend without reading the map.
        /// </summary>
        int Finddiff2(uint[] row, int idx, int iend, byte clr)
        {
            if (idx >= iend) return iend;
            return Finddiff(row, idx, clr);
        }
        /// <summary>
        /// Counts zero bytes from start and stops at end. Find1Span stops at any byte other than 1,
        /// so the expanded rows must hold exactly 0 or 1 per pixel.
        /// </summary>
        private int Find0Span(byte[] row, int start, int end)
        {
            int bits;
            for (bits = start; bits < end && row[bits] == 0; bits++) ;
            return bits - start;
        }
        private int Find1Span(byte[] row, int start, int end)
        {
            int bits;

            for (bits = start; bits < end && row[bits] == 1; bits++) ;
            return bits - start;
        }
        /// <summary>
        /// Write a variable-length bit-value to the output stream.
        /// Values are assumed to be at most 16 bits.
        /// </summary>
        void PutBits(uint code, int length)
        {
            /*  
             * Copy the bits to the output buffer one byte at a time.
             * We use a small shift register to left-align bits
             * as needed.  Since/ codes are at most 13 bits, no
             * more than 2 bytes of output need be accumulated
             * in the shift register.
            */
            code <<= (16 - length);
            // The code is first shifted so that its top bit sits at bit 15, and bits are then
            // taken from bit 15 downward into bp8. Example: code 7 with length 4 becomes 0x7000
            // and yields 0, 1, 1, 1. Each full byte goes to outBuf after CheckBound has made room.
            while (length-- > 0)
            {
                bp8 <<= 1;
                bp8 |= (byte)((((code & 0x8000) == 0) ? 0 : 1) & 0x1);
                code <<= 1;
                if (++bc8 == 8)
                {
                    CheckBound();
                    outBuf[outBufPos++] = bp8;
                    bc8 = 0;
                }
            }
        }
        /// <summary>
        /// Splits a run into makeup codes plus one terminating code. Runs of 2624 or more
        /// repeatedly emit index 103 (2560). A remainder of 64 to 2623 takes index 63 + span / 64,
        /// whose runlen is the largest multiple of 64 not above it, and the last 0 to 63 pixels get
        /// a terminating code. Example: 3000 gives 2560, then 440 gives index 69 (384), then 56.
        /// </summary>
        void PutSpan(int span, TableEntry[] tab)
        {
            while (span >= 2624)
            {
                TableEntry te = tab[103];
                PutBits(te.code, (int)te.length);
                span -= te.runlen;
            }
            if (span >= 64)
            {
                TableEntry te = tab[(63 + (span >> 6))];
                PutBits(te.code, (int)te.length);
                span -= te.runlen;
            }
            PutBits(tab[span].code, (int)tab[span].length);
        }
        /// <summary>
        /// px plays the role that a0 has in Encode2DRow_Slow. b1 is the next change in the current
        /// row, b2 is the first reference change after px with the colour opposite to pixel px, and
        /// p2 is the reference change after b2. If p2 lies left of b1, a pass code moves px to p2.
        /// Otherwise d = b2 - b1 picks a vertical code when it is within plus or minus 3, or else
        /// horizontal mode writes the runs px..b1 and b1..a2.
        /// </summary>
        void Encode2DRow(byte[] bp, uint[] bp32, byte[] rp, uint[] rp32, int pixels)
        {
            int b1, b2, d, px = 0;
            // Coding starts at an imaginary white pixel before pixel 0, so a black first pixel
            // counts as a change at 0, and a white start moves the change to the end of the first
            // white run.
            b1 = bp[0] != 0 ? 0 : Finddiff(bp32, 0, 0);
            b2 = rp[0] != 0 ? 0 : Finddiff(rp32, 0, 0);
            while (true)
            {
                // Keeps b2 at most at the row end, so rp[b2] and the map read stay within the
                // arrays.
                if (b2 >= pixels) b2 = pixels;
                int p2 = Finddiff2(rp32, b2, pixels, rp[b2]);
                if (p2 >= b1)
                {
                    d = b2 - b1;
                    if (!(-3 <= d && d <= 3)) /* horizontal mode */
                    {
                        int a2 = Finddiff2(bp32, b1, pixels, bp[b1]);
                        PutCode(horizcode);
                        // With px and b1 both 0, nothing has been coded and pixel 0 is black, so
                        // the first run is a zero-length white run that matches the imaginary
                        // white start.
                        if (px + b1 == 0 || bp[px] == 0)
                        {
                            PutSpan((b1 - px), white_codes);
                            PutSpan((a2 - b1), black_codes);
                        }
                        else
                        {
                            PutSpan((b1 - px), black_codes);
                            PutSpan((a2 - b1), white_codes);
                        }
                        px = a2;
                    }
                    else
                    {
                        PutCode(vcodes[d + 3]);
                        px = b1;
                    }
                }
                else
                {
                    PutCode(passcode);
                    px = p2;
                }
                if (px >= pixels) break;
                // b1 skips the run that px sits in. For the reference row, any run opposite to
                // pixel px is skipped first, then the run of px's colour, which lands on the next
                // reference change to the opposite colour.
                b1 = Finddiff(bp32, px, bp[px]);
                b2 = Finddiff(rp32, px, bp[px] == 0 ? (byte)1 : (byte)0);
                if (b2 >= pixels) b2 = pixels;
                b2 = Finddiff(rp32, b2, bp[px]);
            }
        }
        /// <summary>
        /// 1D-encode a row for g3/g4 compression  
        /// </summary>
        void Encode1DRow(byte[] bp, int bits)
        {
            int span;
            int bs = 0;

            // With WordAlign, an odd byte count in outBuf gets a zero byte, so the row's bytes
            // start at an even buffer offset.
            if ((mode & (FaxMode.WordAlign)) != 0 && (outBufPos & 1) != 0)
            {
                CheckBound();
                outBuf[outBufPos++] = 0;
            }
            // Runs alternate starting with white, so a row that begins black starts with a
            // zero-length white run (tab[0]). Example: 0,0,1,1,1 gives white 2 followed by black
            // 3.
            for (;;)
            {
                span = Find0Span(bp, bs, bits);		/* white span */
                PutSpan(span, white_codes);
                bs += span;
                if (bs >= bits)
                    break;
                span = Find1Span(bp, bs, bits);		/* black span */
                PutSpan(span, black_codes);
                bs += span;
                if (bs >= bits)
                    break;
            }
            // Pads the partial byte, so the next row starts on a byte boundary.
            if ((mode & (FaxMode.ByteAlign | FaxMode.WordAlign)) != 0)
                FlushBits();
        }
        void FlushBits()
        {
            // Pads the pending bits with zeros on the right: bc8 = 3 with bp8 = 101 binary writes
            // 10100000.
            if (bc8 != 0)
            {
                CheckBound();
                outBuf[outBufPos++] = (byte)(bp8 << (8 - bc8));
                bc8 = 0;
            }
        }
        /// <summary>
        /// Write an EOL code to the compressed data buffer.
        /// </summary>
        void FaxG3PutEOL()
        {
            uint code = EOL;
            int length = 12;
            if (fillBitsT4)
            {
                int align = 4;	/* TIFF specification says 4-bit boundaries */
                int pre;
                // The zero fill brings the pending bit count to 4, so that the 12 EOL bits end at
                // a byte boundary: bc8 = 6 needs 8 + 4 - 6 = 6 zeros, and bc8 = 0 needs 4.
                if (align != bc8)
                {
                    if (align > bc8)
                        pre = align - bc8;
                    else
                        pre = 8 + align - bc8;
                    PutBits(0, pre);
                }
            }
            if (is2DEncoding)
            {
                /*
                 * Insert 0 or 1 in the tag bit so that the decoder might get
                 * a clue that there is a change in the compression type
                 */
                code = (code << 1) | (run1D != 0 ? 0u : 1u);
                length++;
            }
            PutBits(code, length);
        }
        /// <summary>
        /// Each input byte indexes FastConversion8BitsTo8Bytes.BitsToBytes, and the 64-bit entry is
        /// stored as eight pixel bytes; row must point at lw readable bytes.
        /// </summary>
        void EncodeT6Row(byte* row)
        {
            {
                fixed (byte* b = crow)
                {
                    ulong* T = (ulong*)b;
                    long idx = lw;
                    while (idx-- > 0)
                    {
                        *(T++) = FastConversion8BitsTo8Bytes.BitsToBytes[*row++];
                    }
                }
            }
            {
                // Builds cmap run by run: a run of length n writes n, n - 1, ..., 1, with bit 31
                // added for black, so that each entry tells Finddiff where its run ends.
                int bits = 0;
                while (bits < width)
                {
                    int span;
                    if (crow[bits] != 0)
                    {
                        span = Find1Span(crow, bits, width);
                        while (span > 0) cmap[bits++] = (uint)span-- | 0x80000000u;
                    }
                    else
                    {
                        span = Find0Span(crow, bits, width);
                        while (span > 0) cmap[bits++] = (uint)span--;
                    }
                }
            }
            // Codes against the previous row, then swaps both rows and maps so this row becomes
            // the reference; the old reference buffers are overwritten by the next row.
            Encode2DRow(crow, cmap, rrow, rmap, width);
            Utils.Gen.Swap(ref crow, ref rrow);
            Utils.Gen.Swap(ref cmap, ref rmap);
        }
        /// <summary>
        /// Gives the same result as Finddiff by scanning pixel bytes, for the T4 path, which keeps
        /// no run maps; the result never exceeds iend.
        /// </summary>
        int Finddiff_slow(byte[] row, int idx, int iend, byte clr)
        {
            return idx + (clr != 0 ? Find1Span(row, idx, iend) : Find0Span(row, idx, iend));
        }
        int Finddiff2_slow(byte[] row, int idx, int iend, byte clr)
        {
            if (idx >= iend) return iend;
            return Finddiff_slow(row, idx, iend, clr);
        }
        /// <summary>
        /// Makes the same decisions as Encode2DRow, with a0 in place of px, but works on raw pixel
        /// bytes. Finddiff_slow never passes pixels, so b2 needs no clamp here; rp[b2] may read the
        /// element at index pixels.
        /// </summary>
        void Encode2DRow_Slow(byte[] bp, byte[] rp, int pixels)
        {
            int a0, a1, b1, b2;
            int d;
            b1 = bp[0]!=0 ? 0 : Finddiff_slow(bp, 0, pixels, 0);
            b2 = rp[0]!=0 ? 0 : Finddiff_slow(rp, 0, pixels, 0);
            a0 = 0;
            for (; ; )
            {
                int p2 = Finddiff2_slow(rp, b2, pixels, rp[b2]);
                if (p2 >= b1)
                {
                    d = b2 - b1;
                    if (!(-3 <= d && d <= 3))
                    {
                        a1 = Finddiff2_slow(bp, b1, pixels, bp[b1]);
                        PutCode(horizcode);
                        if (a0 + b1 == 0 || bp[a0] == 0)
                        {
                            PutSpan((b1 - a0), white_codes);
                            PutSpan((a1 - b1), black_codes);
                        }
                        else
                        {
                            PutSpan((b1 - a0), black_codes);
                            PutSpan((a1 - b1), white_codes);
                        }
                        a0 = a1;
                    }
                    else
                    {
                        PutCode(vcodes[d + 3]);
                        a0 = b1;
                    }
                }
                else
                {
                    PutCode(passcode);
                    a0 = p2;
                }
                if (a0 >= pixels) break;
                b1 = Finddiff_slow(bp, a0, pixels, bp[a0]);
                b2 = Finddiff_slow(rp, a0, pixels, (byte)(bp[a0] == 0 ? 1 : 0));
                b2 = Finddiff_slow(rp, b2, pixels, bp[a0]);
            }
        }
        /// <summary>
        /// EOL comes before the row data unless NoEOL is set. The expansion works the same way as
        /// in EncodeT6Row.
        /// </summary>
        void EncodeT4Row(byte* row)
        {
            if ((mode & FaxMode.NoEOL) == 0)
                FaxG3PutEOL();
            {
                fixed (byte* b = crow)
                {
                    ulong* T = (ulong*)b;
                    long idx = lw;
                    while (idx-- > 0)
                    {
                        *(T++) = FastConversion8BitsTo8Bytes.BitsToBytes[*row++];
                    }
                }
            }
            // A 1D row switches run1D to 2D, and each 2D row decrements kk. While kk > 0, the rows
            // are swapped so this row becomes the next reference; at 0 the group ends and the next
            // row is 1D. Example with maxk = 2, starting at kk = 1: row 0 is 1D and is swapped;
            // row 1 is 2D, kk drops to 0, and the state resets to 1D with kk = 1; row 2 is 1D.
            if (is2DEncoding)
            {
                if (run1D == G3_1D)
                {
                    Encode1DRow(crow, width);
                    run1D = G3_2D;
                }
                else
                {
                    Encode2DRow_Slow(crow, rrow, width);
                    kk--;
                }
                if (kk > 0)
                {
                    Utils.Gen.Swap(ref crow, ref rrow);
                }
                else
                {
                    run1D = G3_1D;
                    kk = maxk - 1;
                }
            }
            else
                Encode1DRow(crow, width);
        }
        /// <summary>
        /// Repeat calls return at once. G4 data ends with two 12-bit EOL codes. T4 data with NoRTC
        /// clear gets its pending bits padded and six EOLs, tagged like row EOLs in 2D mode. The
        /// tail is then byte-padded and written; exceptions from FlushBuffer reach the caller.
        /// </summary>
        public bool FinishEncode()
        {
            if (finished) return true;
            if (ctype == FaxCompressionType.T6_G4)
            {
                PutBits(EOL, 12);       /* EOFB */
                PutBits(EOL, 12);
            }
            else
            {
                if ((mode & FaxMode.NoRTC) == 0)
                {
                    FlushBits();
                    uint code = EOL;
                    int length = 12;
                    if (is2DEncoding)
                    {
                        code = (code << 1) | (run1D != 0 ? 0u : 1u);
                        length++;
                    }

                    for (int i = 0; i < 6; i++) PutBits(code, length); /* EOL+RTC */
                }
            }
            FlushBits();
            FlushBuffer();
            finished = true;
            return true;
        }
        /// <summary>
        /// Bit reversal is applied to outBuf itself just before the write. Any failure becomes an
        /// IOException, and outBufPos is reset only after a successful write.
        /// </summary>
        void FlushBuffer()
        {
            if (outBufPos == 0) return;
            try
            {
                if (reverseBits)
                    Unsafe.ReverseBitsOrder(outBuf, 0, (long)outBufPos);
                ostream.Write(outBuf, 0, outBufPos);
            }
            catch
            {
                throw new IOException("Stream write error");
            }
            outBufPos = 0;
        }
    }
}
