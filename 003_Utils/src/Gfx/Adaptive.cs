using System;

namespace Utils.Gfx;

public class AdaptivePalette
{
    // 8 => 8を超えるとPruneですぐ256色にならない
    // 32 => 256色になるまで時間がかかる。生成物の縁の色が粗くなる？
    private const int maxTreeDepth = 8; // must be greater 2 - Max = 8 - Min = 2!

    private const int nodesInAList = 2048;

    private const uint maxNodes = 266817;

    private readonly RGBA32[] internalPalette = new RGBA32[256];
    private readonly RGBA32[] srcPalette = new RGBA32[256];


    private class Node
    {
        internal Node? parent;

        internal byte id;                 // Node ID / link of the 8 child nodes of a node

        internal byte level;              // Node level from 0 to 8

        internal byte children;           // One bit is set for each child Node present

        internal byte mid_r,              // Color of the middle of the node in RGB level
                      mid_g,
                      mid_b;

        internal uint number_colors;      // Number of different colors in the node

        internal uint number_unique;      // Sum of the number of equal colors

        internal ulong total_r,           // Total number of red / green / blue values found in pixels belonging
                      total_g,            // to this node
                      total_b;


        internal Node[] child = new Node[8];

    }

    private class Nodes                  // Head of a list of not yet allocated node
    {
        internal Nodes? next;

        internal Node[] nodes = new Node[nodesInAList];

    }

    private class Cube                   // The color cube and all required data are stored within such a structure
    {
        internal RGBA32 color;           // Current color from the rowbuffer

        internal RGBA32[]? colormap;      // Private color map

        internal uint colors;            // Number of colors in the buffer

        internal uint pruning_threshold, // Initial and current minimum threshold of the number of unique colors
                      next_pruning_threshold;

        internal uint distance;          // Distance between the current color and the lowest index color in the buffer

        internal uint[] squares = new uint[2 * 256 - 1];        // Buffer which holds squares of integers from -255 up to 255

        internal uint depth;             // Color resolution (bit depth) of the palette

        internal uint[] shift = new uint[9];                    // Holds the number of bits to shift one RGB value to the left
                                                                // to maintain a specific depth

        internal uint nodes;             // Current number of nodes in the octree

        internal uint free_nodes;        // Number of free nodes in a prereserved memory range which is increased
                                         // by portions as needed

        internal uint number_colors;     // Color index returned by the search function

        internal Node? root;              // First node of the octree

        internal int next_node_idx;      // Index into the nodes-array of the node_queue

        internal Nodes? node_queue;       // Points to a block with memory for n_nodesInAList nodes
    }

    private static readonly byte[] msk = [0x01, 0x02, 0x04, 0x08, 0x10, 0x20, 0x40, 0x80];

    // public

    public unsafe AdaptivePalette() { first = true; cache = null; error = null; row = null; }

    public unsafe AdaptivePalette(long srcWidth, long srcHeight,
    PixelType pixelType, RGBA32[]? srcPalette,
    int needColors, int treeDepth, bool grayscale)
    {
        first = true;
        cache = null;
        error = null;
        row = null;

        Setup(srcWidth, srcHeight, pixelType, srcPalette, needColors, treeDepth, grayscale);
    }

    ~AdaptivePalette() { Clear(); }

    // internal

    internal bool useAlphaChannel;
    internal bool minIsBlack;

    private ushort alphaThreshold;

    private long width,            // Width of the image
                 height,           // Height of the image
                 lw;               // Length of a the destination image row in bytes

    private long cy;               // Current output row, needed for Floyd-Steinberg error propagation

    private int colors,            // Number of colors in the color palette
                outBpp,            // Output bit depth
                palIndex,          // Index number of the palette color
                depth,             // Initial depth of the color buffer
                bpp,               // Bits per pixel of the source image
                bypp;              // Bytes per pixel of the source image; Added for 4-Bit Indexed-Images

    private bool first,            // true on the first call to AppendRow()
                 dither,           // Dither or nearest color
                 grayscale,        // true to produce grayscale output
                 invertMono,       // min_is_black == invert_mono
                 wholeAlpha,       // Image is fully transparent
                 lowColorImage;    // Image has less colors than needed

    private struct ErrorPacket                     // Error dispersion packet for the Floyd-Steinberg algorithm
    {
        internal int red;              // Error values for all three colors

        internal int green;

        internal int blue;
    }




    private unsafe ErrorPacket* error;        // ErrorPackets for two rows of pixels

    private unsafe short* cache;              // Cache of palette indexes per color

    private unsafe byte* row;                  // Current destination row buffer


    private readonly Cube cube = new Cube();

    private readonly byte[] rangeTable = new byte[768];    // Clipping table

    private readonly ushort[] log4 = [4, 16, 64, 256, 1024, 65535];

    private void Setup(long srcWidth, long srcHeight, PixelType pixelType, RGBA32[]? p_srcPalette,
    int needColors, int treeDepth = 0, bool p_grayscale = false)
    {
        Clear();

        first = true;
        width = srcWidth;
        height = srcHeight;
        bpp = pixelType.PT_BitsPerPixel();
        bypp = bpp >> 3;
        colors = Math.Min((int)byte.MaxValue + 1, needColors);
        depth = bpp <= 8 ? 8 : treeDepth;
        grayscale = p_grayscale;
        minIsBlack = false;           // only applies to grayscale
        invertMono = false;
        useAlphaChannel = false;
        wholeAlpha = true;

        alphaThreshold = (ushort)((1 << pixelType.PT_BitsPerSample()) / 2);

        if (p_srcPalette != null) // 4bpp, 8bpp
        {
            Rgb.Copy_RGBA32(p_srcPalette, srcPalette, 256);
        }
    }

    private unsafe void Clear()
    {
        FixMemHelper.MemFree((IntPtr)cache);
        cache = null;

        FixMemHelper.MemFree((IntPtr)error);
        error = null;

        FixMemHelper.MemFree((IntPtr)row);
        row = null;
    }

    // Performs a complete tree flush along the individual color table of each node

    private void MakeColormap(Node node)
    {
        if (node.children != 0)
        {
            for (int x = 0; x < 8; x++)
            {
                if ((node.children & msk[x]) != 0)
                {
                    MakeColormap(node.child[x]);
                }
            }
        }

        if (node.number_unique != 0)
        {
            cube.colormap![cube.colors].r = (byte)((node.total_r + (node.number_unique >> 1)) / node.number_unique);
            cube.colormap![cube.colors].g = (byte)((node.total_g + (node.number_unique >> 1)) / node.number_unique);
            cube.colormap![cube.colors].b = (byte)((node.total_b + (node.number_unique >> 1)) / node.number_unique);
            cube.colormap![cube.colors].a = 255;
            node.number_colors = cube.colors++;
        }
    }

    private bool InitializeCube(int number_colors, int tree_depth)
    {
        cube.node_queue = null;
        cube.nodes = 0;
        cube.free_nodes = 0;

        int bps;

        if (tree_depth > 1)
        {
            cube.depth = (uint)Math.Min(tree_depth, maxTreeDepth);
        }
        else
        {
            int pow2 = 0;

            while (pow2 < 6)
            {
                if (number_colors <= log4[pow2])
                {
                    break;
                }

                pow2++;
            }

            cube.depth = (uint)(pow2 + 2);
        }

        // multiplickation can overflow int!

        if (NumericExtensions.IsMulOverflow_UInt(unchecked((uint)width), unchecked((uint)height)))
        {
            bps = 0;
        }
        else
        {
            uint k = unchecked((uint)width) * unchecked((uint)height);
            bps = 32;
            while (k != 0)
            {
                k >>= 1;
                bps--;
            }

            if (bps < 0)
            {
                bps = 0;
            }
        }

        for (int i = 0; i <= cube.depth; i++)
        {
            cube.shift[i] = (uint)bps;
            if (bps != 0)
            {
                bps--;
            }
        }

        cube.root = InitializeNode(0, 0, null, 128, 128, 128);

        if (cube.root == null)
        {
            return false;
        }

        cube.root.parent = cube.root;
        cube.root.number_colors = uint.MaxValue;
        cube.colors = 0;

        for (int i = -255; i <= 255; i++)
        {
            cube.squares[i + 255] = (uint)(i * i);
        }

        return true;
    }

    private Node? InitializeNode(uint id, uint level, Node? parent,
    uint mid_red, uint mid_green, uint mid_blue)
    {
        Node node;

        if (cube.free_nodes == 0)
        {
            Nodes nodes = new Nodes { next = cube.node_queue };

            cube.node_queue = nodes;
            cube.next_node_idx = 0;
            cube.free_nodes = nodesInAList;
        }

        node = new Node
        {
            parent = parent,

            id = (byte)id,
            level = (byte)level,
            children = 0,

            mid_r = (byte)mid_red,
            mid_g = (byte)mid_green,
            mid_b = (byte)mid_blue,

            number_colors = 0,

            number_unique = 0,     // Count of pixels in this node

            total_r = 0,   // Running sums per channel
            total_g = 0,
            total_b = 0
        };

        for (int i = 0; i < 8; i++)
        {
            node.child[i] = null!;
        }

        cube.node_queue!.nodes[cube.next_node_idx++] = node;

        cube.nodes++;
        cube.free_nodes--;

        return node;
    }

    // Deletes nodes in the lowest level of the tree after they have been flushed
    // with the specified pruning threshold

    private void PruneLevel(Node node)
    {
        if (node.children != 0)
        {
            for (int i = 0; i < 8; i++)
            {
                if ((node.children & msk[i]) != 0)
                {
                    PruneLevel(node.child[i]);
                }
            }
        }

        if (node.level == cube.depth)
        {
            PruneChild(node);
        }
    }

    // Merge the node's color statistics into its parent and remove the node

    private void PruneChild(Node node)
    {
        Node parent = node.parent!;

        parent.children &= (byte)~(1 << node.id);
        parent.number_unique += node.number_unique;
        parent.total_r += node.total_r;
        parent.total_g += node.total_g;
        parent.total_b += node.total_b;

        cube.nodes--;
    }

    private void Reduce(Node node)
    {
        if (node.children != 0)
        {
            for (int i = 0; i < 8; i++)
            {
                if ((node.children & msk[i]) != 0)
                {
                    Reduce(node.child[i]);
                }
            }
        }

        if (node.number_unique != 0)
        {
            cube.colors++;
        }

        if (node.number_colors < cube.next_pruning_threshold)
        {
            cube.next_pruning_threshold = node.number_colors;
        }

        if (node.number_colors <= cube.pruning_threshold)
        {
            PruneChild(node);
        }
    }

    // Traverses the octree and counts the number of unique colors

    private bool Reduction(uint number_colors)
    {
        cube.next_pruning_threshold = 1;

        while (cube.colors > number_colors)
        {
            cube.pruning_threshold = cube.next_pruning_threshold;
            cube.next_pruning_threshold = cube.root!.number_colors - 1;
            cube.colors = 0;
            Reduce(cube.root);
        }

        return true;
    }

    // Used from callers which have read consequent pixel rows with equal color depth

    public unsafe bool AppendRow(byte* srcrow)
    {
        if (first)
        {
            first = false;

            if (!InitializeCube(colors, (int)depth))
            {
                return false;
            }

            // Allocate the cache

            cache = (short*)FixMemHelper.MemAlloc(0x02000000);

            if (cache == null)
            {
                return false;
            }

            Unsafe.MemSet(cache, (short)256, 0x01000000);

            // Reset the palette color index

            palIndex = 0;

            // Assume less colors

            lowColorImage = true;
        }

        int red = 0,
            green = 0,
            blue = 0;

        for (long i = 0; i < width; i++, srcrow += bypp)
        {
            if (cube.nodes > maxNodes)
            {
                PruneLevel(cube.root!);
                cube.depth--;
            }

            byte r;

            switch (bpp)
            {
                case 4: // special 4bpp mode (for 2 colors)
                    {
                        if ((i & 1) != 0)
                        {
                            r = (byte)(*srcrow & 0xF);
                            srcrow++;
                        }
                        else
                        {
                            r = (byte)(*srcrow >> 4);
                        }

                        red = srcPalette[r].r;
                        green = srcPalette[r].g;
                        blue = srcPalette[r].b;
                    }
                    break;

                case 8:
                    {
                        red = srcPalette[*srcrow].r;
                        green = srcPalette[*srcrow].g;
                        blue = srcPalette[*srcrow].b;
                    }
                    break;

                case 24:
                    {
                        red = *srcrow;
                        green = *(srcrow + 1);
                        blue = *(srcrow + 2);
                    }
                    break;

                case 32:
                    {
                        red = *srcrow;
                        green = *(srcrow + 1);
                        blue = *(srcrow + 2);

                        if (useAlphaChannel && *(srcrow + 3) < alphaThreshold)
                        {
                            continue; // Skip transparent pixel
                        }
                    }
                    break;

                case 48:
                    {
                        red = (*(ushort*)(srcrow)) >> 8;
                        green = (*(ushort*)(srcrow + 2)) >> 8;
                        blue = (*(ushort*)((short*)srcrow + 2)) >> 8;
                    }
                    break;

                case 64:
                    {
                        red = (*(ushort*)srcrow) >> 8;
                        green = (*(ushort*)(srcrow + 2)) >> 8;
                        blue = (*(ushort*)((short*)srcrow + 2)) >> 8;

                        if (useAlphaChannel && *(ushort*)((short*)srcrow + 3) < alphaThreshold)
                        {
                            continue;
                        }
                    }
                    break;
            }

            wholeAlpha = false;           // We got this far, so we have a real pixel

            if (lowColorImage)
            {
                int hash = (blue << 16) | (green << 8) | red;

                if (cache[hash] == 256)
                {
                    if (palIndex > (colors - 1))
                    {
                        lowColorImage = false;
                    }
                    else
                    {
                        cache[hash] = (short)palIndex;
                        internalPalette[palIndex++].rgba = (uint)(0xff000000 | hash);
                    }
                }
            }

            // Traverse the tree

            Node np = cube.root!;                 // initialize To the first level node

            for (int j = 1; j <= cube.depth; j++)
            {
                int id = (red > np.mid_r ? 1 : 0)
                | (green > np.mid_g ? 2 : 0)
                | (blue > np.mid_b ? 4 : 0);

                if (np.child[id] == null)
                {
                    np.children |= (byte)(1 << id);

                    int sum = 1 << (8 - j) >> 1;

                    np.child[id] = InitializeNode((uint)id, (uint)j, np,
                        (uint)(np.mid_r + (((id & 1) != 0) ? sum : -sum)),
                        (uint)(np.mid_g + (((id & 2) != 0) ? sum : -sum)),
                        (uint)(np.mid_b + (((id & 4) != 0) ? sum : -sum)))!;

                    if (np.child[id] == null)
                    {
                        return false;
                    }

                    if (j == cube.depth)
                    {
                        cube.colors++;
                    }
                }

                np = np.child[id];
                np.number_colors += 1U << (int)cube.shift[j];
            }

            np.number_unique++;
            np.total_r += (uint)red;
            np.total_g += (uint)green;
            np.total_b += (uint)blue;
        }

        return true;
    }

    // Reduces the number of palette entries to fit the desired number of k.colors
    // Alternatively generates Monochrome or Grayscale from the distinct colors

    public int GetPalette(RGBA32[]? palette)
    {
        if (wholeAlpha)
        {
            palette![0].rgba = 0;
            return 1;
        }

        if (lowColorImage)
        {
            colors = palIndex;
        }
        else
        {
            if (!Reduction((uint)colors))
            {
                return -1;
            }

            cube.colormap = internalPalette;
            cube.colors = 0;
            MakeColormap(cube.root!);
            colors = (int)cube.colors;
            if (colors == -1)
            {
                return -1;
            }
        }

        invertMono = false;

        if (grayscale && colors == 2)
        {
            if (internalPalette[0].GetAverageIntensity() < internalPalette[1].GetAverageIntensity())
            {
                invertMono = !minIsBlack;
                internalPalette[0].rgba = 0xFF000000;           // Always black
                internalPalette[1].rgba = 0xFFFFFFFF;           // Always white
            }
            else
            {
                invertMono = minIsBlack;
                internalPalette[0].rgba = 0xFFFFFFFF;           // Always white
                internalPalette[1].rgba = 0xFF000000;           // Always black
            }
        }

        if (palette != null) // Parameter NULL is optional
        {
            Rgb.Copy_RGBA32(internalPalette, palette, colors);

            if (grayscale)
            {
                if (colors > 2)
                {
                    Rgb.ToAverageGrayscale(palette, colors);
                }
                else if (minIsBlack) // Restore original palette
                {
                    palette[0].rgba = 0xFF000000;
                    palette[1].rgba = 0xFFFFFFFF;
                }
                else
                {
                    palette[0].rgba = 0xFFFFFFFF;
                    palette[1].rgba = 0xFF000000;
                }
            }
        }

        return colors;
    }

    // Find the closest unique color in the built palette

    private void ClosestColor(Node node)
    {
        if (node.children != 0)
        {
            for (int i = 0; i < 8; i++)
            {
                if ((node.children & msk[i]) != 0)
                {
                    ClosestColor(node.child[i]);
                }
            }
        }

        if (node.number_unique != 0)
        {
            RGBA32 colorEntry = cube.colormap![node.number_colors];

            int i = 255 + colorEntry.r - cube.color.r;
            int j = 255 + colorEntry.g - cube.color.g;
            int k = 255 + colorEntry.b - cube.color.b;

            uint sum = cube.squares[i] + cube.squares[j] + cube.squares[k];

            if (sum < cube.distance)
            {
                cube.distance = sum;
                cube.number_colors = (ushort)node.number_colors;
            }
        }
    }


    // Floyd-Steinberg-Algorithm
    private unsafe void DitherRow(byte* dst, byte* src)
    {
        ErrorPacket* p;                                    // Pointers to relevant error packets
        ErrorPacket* q;

        // Direction: left-to-right, increasing row pointer -- or vice versa

        int dir = ((cy++ & 1) != 0) ? 1 : -1;

        int wid = dir * bypp;

        // Start on the correct packet. We have (width + 2) packets
        // allocated for this dither operation; a packet for each pixel,
        // plus two extra locations for Floyd-Steinberg
        p = error + 1;                                     // Left-to-right, first element
        q = (ErrorPacket*)((byte*)p + ((width + 2) * sizeof(ErrorPacket)));  // Left-to-right

        byte iSh = 1;

        if (dir < 0)
        {
            if (bpp == 4)
            {
                src += width - 1 >> 1;                       // Last byte of a 4bpp indexed row
                iSh = (byte)(width & 1);
            }
            else
            {
                src += (width - 1) * bypp;                   // Last pixel of a non-4bpp indexed row
            }

            dst += width - 1;

            q = (ErrorPacket*)((byte*)error + ((width - 1) * sizeof(ErrorPacket)) + sizeof(ErrorPacket));
            p = (ErrorPacket*)((byte*)q + (width * sizeof(ErrorPacket))) + 2;
        }

        fixed (byte* range = rangeTable)
        {
            byte* range2 = range + 256;

            for (long j = 0; j < width; j++)
            {
                int redPlusError = (p->red + 8) >> 4;       // Round the error terms, ...
                int greenPlusError = (p->green + 8) >> 4;   // ...  else we accumulate roundoff error
                int bluePlusError = (p->blue + 8) >> 4;

                byte red = 0,
                    green = 0,
                    blue = 0;

                byte i;

                switch (bpp)
                {
                    case 4:
                        {
                            i = (byte)(dir < 0
                                    ?
                                    (iSh != 0 ? *src-- >> 4 : *src & 0xF)
                                    : (iSh != 0 ? *src >> 4 : *src++ & 0xF));

                            iSh = (byte)(iSh == 0 ? 1 : 0);

                            red = range2[srcPalette[i].r + redPlusError];
                            green = range2[srcPalette[i].g + greenPlusError];
                            blue = range2[srcPalette[i].b + bluePlusError];
                        }
                        break;

                    case 8:
                        {
                            red = range2[srcPalette[*src].r + redPlusError];
                            green = range2[srcPalette[*src].g + greenPlusError];
                            blue = range2[srcPalette[*src].b + bluePlusError];
                        }
                        break;

                    case 24:
                    case 32:
                        {
                            red = range2[*src + redPlusError];
                            green = range2[*(src + 1) + greenPlusError];
                            blue = range2[*(src + 2) + bluePlusError];
                        }
                        break;

                    case 48:
                    case 64:
                        {
                            red = range2[((*(ushort*)(src)) >> 8) + redPlusError];
                            green = range2[((*(ushort*)(src + 2)) >> 8) + greenPlusError];
                            blue = range2[((*(ushort*)((short*)src + 2)) >> 8) + bluePlusError];
                        }
                        break;
                }

                int rgb = ((red >> 2) << 12) | ((green >> 2) << 6) | (blue >> 2);

                ushort index;

                if (cache[rgb] < 0) // If unmapped, find the closest color
                {
                    cube.color.r = red;
                    cube.color.g = green;
                    cube.color.b = blue;

                    Node root = cube.root!;

                    while (true)
                    {
                        int rmid = (cube.color.r > root.mid_r ? 1 : 0);
                        int gmid = (cube.color.g > root.mid_g ? 2 : 0);
                        int bmid = (cube.color.b > root.mid_b ? 4 : 0);

                        if ((root.children & (1 << (rmid | gmid | bmid))) == 0)
                        {
                            break;
                        }

                        root = root.child[rmid | gmid | bmid];
                    }

                    cube.distance = uint.MaxValue;

                    // Find the closest color to the sought one and return its index.

                    ClosestColor(root.parent!);

                    cache[rgb] = (short)cube.number_colors; // Save to avoid recalculation
                }

                index = (ushort)cache[rgb];

                // Diminish error by difference between new pixel and closest color

                redPlusError = red - cube.colormap![index].r;
                greenPlusError = green - cube.colormap![index].g;
                bluePlusError = blue - cube.colormap![index].b;

                *dst = (byte)index;

                dst += dir;                         // Output
                src += wid;                         // Input, one pixel or two bytes

                // Kill the error underneath the pixel

                p->red = p->green = p->blue = 0;
                p += dir;

                // Step 1: the pixel ahead

                p->red += 7 * redPlusError;
                p->green += 7 * greenPlusError;
                p->blue += 7 * bluePlusError;

                q -= dir;

                // Step 2: the pixel one row down (or up), but back a step
                q->red += 3 * redPlusError;
                q->green += 3 * greenPlusError;
                q->blue += 3 * bluePlusError;

                q += dir;

                // Step 3: the same row, but only half an iteration back
                q->red += 5 * redPlusError;
                q->green += 5 * greenPlusError;
                q->blue += 5 * bluePlusError;

                q += dir;

                // Step 4: on to the next row, stepping forwards
                q->red += redPlusError;
                q->green += greenPlusError;
                q->blue += bluePlusError;
            }
        }
    }


    private unsafe void NearestColorRow(byte* dst, byte* src)
    {
        byte* p = dst;
        byte* q = src;

        int red = 0,
            green = 0,
            blue = 0;

        for (long i = 0; i < width; i++)
        {
            byte r;

            switch (bpp)
            {
                case 4:
                    {
                        if ((i & 1) != 0)
                        {
                            r = (byte)(*q & 0xF);
                            q++;
                        }
                        else
                        {
                            r = (byte)(*q >> 4);
                        }

                        red = srcPalette[r].r;
                        green = srcPalette[r].g;
                        blue = srcPalette[r].b;
                    }
                    break;

                case 8:
                    {
                        red = srcPalette[*q].r;
                        green = srcPalette[*q].g;
                        blue = srcPalette[*q].b;
                    }
                    break;

                case 24:
                case 32:
                    {
                        red = *q;
                        green = *(q + 1);
                        blue = *(q + 2);
                    }
                    break;

                case 48:
                case 64:
                    {
                        red = (*(ushort*)(q)) >> 8;
                        green = (*(ushort*)(q + 2)) >> 8;
                        blue = (*(ushort*)((short*)q + 2)) >> 8;
                    }
                    break;
            }

            int rgb = (red << 16) | (green << 8) | blue;

            if (cache[rgb] != -1) // already known
            {
                *(p++) = (byte)cache[rgb];
            }
            else // unknown
            {
                Node node = cube.root!;

                while (true)
                {
                    int rmid = (red > node.mid_r ? 1 : 0);
                    int gmid = (green > node.mid_g ? 2 : 0);
                    int bmid = (blue > node.mid_b ? 4 : 0);

                    if ((node.children & (1 << (rmid | gmid | bmid))) == 0)
                    {
                        break;
                    }

                    node = node.child[rmid | gmid | bmid];
                }

                cube.color.r = (byte)red;           // Current color in the row buffer
                cube.color.g = (byte)green;
                cube.color.b = (byte)blue;

                cube.distance = uint.MaxValue;

                // Find the closest color to the sought one and return its index.

                ClosestColor(node.parent!);

                // Save pallette-index into cache as hash and dst content
                cache[rgb] = *(p++) = (byte)cube.number_colors;
            }

            q += bypp;
        }
    }


    private unsafe void DirectColorRow(byte* dst, byte* src)
    {
        byte* p = dst;
        byte* q = src;

        int red = 0,
             green = 0,
             blue = 0;

        for (long i = 0; i < width; i++)
        {
            byte r;

            switch (bpp)
            {
                case 4:
                    {
                        if ((i & 1) != 0)
                        {
                            r = (byte)(*q & 0xF);
                            q++;
                        }
                        else
                        {
                            r = (byte)(*q >> 4);
                        }

                        red = srcPalette[r].r;
                        green = srcPalette[r].g;
                        blue = srcPalette[r].b;
                    }
                    break;

                case 8:
                    {
                        red = srcPalette[*q].r;
                        green = srcPalette[*q].g;
                        blue = srcPalette[*q].b;
                    }
                    break;

                case 24:
                case 32:
                    {
                        red = *q;
                        green = *(q + 1);
                        blue = *(q + 2);
                    }
                    break;

                case 48:
                case 64:
                    {
                        red = (*(ushort*)(q)) >> 8;
                        green = (*(ushort*)(q + 2)) >> 8;
                        blue = (*(ushort*)((short*)q + 2)) >> 8;
                    }
                    break;
            }

            *(p++) = (byte)cache[(blue << 16) | (green << 8) | red];

            q += bypp;
        }
    }

    public unsafe bool SetupAssignIndexes(bool p_dither = true, int p_outBpp = 8)
    {
        outBpp = 8;

        switch (p_outBpp)
        {
            case 1:
                if (colors <= 2)
                {
                    outBpp = 1;
                }
                break;

            case 2:
                if (colors <= 4)
                {
                    outBpp = 2;
                }
                break;

            case 4:
                if (colors <= 16)
                {
                    outBpp = 4;
                }
                break;
        }

        FixMemHelper.MemFree((IntPtr)row);   // a repeated set-up: the buffers of the one before go
        if ((row = (byte*)FixMemHelper.MemAlloc(GfxExtensions.GetLineBytes(width, 8, false))) == null)
        {
            return false;
        }

        lw = GfxExtensions.GetLineBytes(width, outBpp, false);

        if (wholeAlpha)
        {
            return true;
        }

        if (lowColorImage)
        {
            return true;
        }

        if ((dither = p_dither))
        {
            FixMemHelper.MemFree((IntPtr)error);
            if ((error = (ErrorPacket*)FixMemHelper.MemAlloc((width + 2 << 1)
                * System.Runtime.InteropServices.Marshal.SizeOf(typeof(ErrorPacket)))) == null)
            {
                return false;
            }

            for (int i = 0; i < 64 * 64 * 64; i++)
            {
                cache[i] = -1;
            }

            for (int i = 0; i < (width + 2) * 2; i++)
            {
                error[i].red = error[i].green = error[i].blue = 0;
            }

            for (int i = 0; i < 256; i++) // Clipping table: clamp to 0..255
            {
                rangeTable[i] = 0;
                rangeTable[i + 256] = (byte)i;
                rangeTable[i + 512] = 255;
            }

            cy = 0;
        }
        else // Needed for nearest color routines
        {
            for (int i = 0; i < 256 * 256 * 256; i++)
            {
                cache[i] = -1;
            }
        }

        return true;
    }

    private unsafe void PackRow4(byte* row, long width)
    {
        byte* tmp = row;

        long j = 0;

        for (long idx = width >> 1; (idx--) != 0;)
        {
            *(tmp++) = (byte)((row[j] << 4) | row[j + 1L]);
            j += 2;
        }

        if ((width & 1) != 0)
        {
            *tmp = (byte)(row[j] << 4);
        }
    }

    private unsafe void PackRow2(byte* row, long width)
    {
        byte* tmp = row;

        long j = 0;

        for (long idx = width >> 2; (idx--) != 0;)
        {
            *(tmp++) = (byte)((row[j] << 6) | (row[j + 1] << 4) | (row[j + 2] << 2) | row[j + 3]);
            j += 4;
        }

        if ((width = width & 3) != 0)
        {
            int shift = 6;
            *tmp = 0;

            while ((width--) != 0)
            {
                *tmp |= (byte)(row[j++] << shift);
                shift -= 2;
            }
        }
    }

    private unsafe void PackRow1(byte* row, long width)
    {
        byte* tmp = row;

        long j = 0;

        for (long idx = (width >> 3); (idx--) != 0;)
        {
            *(tmp++) = (byte)((row[j] << 7)
            + (row[j + 1] << 6)
            + (row[j + 2] << 5)
            + (row[j + 3] << 4)
            + (row[j + 4] << 3)
            + (row[j + 5] << 2)
            + (row[j + 6] << 1)
            + row[j + 7]);

            j += 8;
        }

        if ((width = width & 7) != 0)
        {
            int shift = 7;
            *tmp = 0;

            while ((width--) != 0)
            {
                *tmp |= (byte)(row[j++] << shift--);
            }
        }
    }

    /// <summary>
    /// Gets the dithered or color indices of the current row
    /// </summary>
    public unsafe void AssignIndexes(byte* dst, byte* src)
    {
        if (wholeAlpha)
        {
            if (dst != null)
            {
                Unsafe.MemSet(dst, (byte)0x00, lw);
                return;
            }

            Unsafe.MemSet(src, (byte)0x00, lw);
            return;
        }

        if (lowColorImage)
        {
            DirectColorRow(row, src);
        }
        else if (dither)
        {
            DitherRow(row, src);
        }
        else
        {
            NearestColorRow(row, src);
        }

        // Invert black and white

        if (invertMono)
        {
            for (long idx = 0; idx < width; idx++)
            {
                row[idx] = (byte)((row[idx] == 0) ? 1 : 0);
            }
        }

        switch (outBpp)
        {
            case 1:
                PackRow1(row, width);
                break;
            case 2:
                PackRow2(row, width);
                break;
            case 4:
                PackRow4(row, width);
                break;
        }

        if (dst != null)
        {
            Unsafe.MemCpy(row, dst, lw);
        }
        else
        {
            Unsafe.MemCpy(row, src, lw);
        }
    }

    private unsafe byte* AssignIndexes(byte* src)
    {
        byte* row = dither || bpp <= 8 ? this.row : src;

        if (wholeAlpha)
        {
            Unsafe.MemSet(row, (byte)0x00, lw);
            return row;
        }

        if (lowColorImage)
        {
            DirectColorRow(row, src);
        }
        else if (dither)
        {
            DitherRow(row, src);
        }
        else
        {
            NearestColorRow(row, src);
        }

        // Invert black and white

        if (invertMono)
        {
            for (long idx = 0; idx < width; idx++)
            {
                row[idx] = (byte)((row[idx] == 0) ? 1 : 0);
            }
        }

        switch (outBpp)
        {
            case 1:
                PackRow1(row, width);
                break;
            case 2:
                PackRow2(row, width);
                break;
            case 4:
                PackRow4(row, width);
                break;
        }

        return row;
    }
}
