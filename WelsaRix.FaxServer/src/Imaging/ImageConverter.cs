using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using BitMiracle.LibTiff.Classic;

namespace WelsaRix.FaxServer.Imaging
{
    public class ImageConverter
    {
        /// <summary>
        /// Standard fax page width in pixels. A 1bpp image of this width needs no rescaling when
        /// its vertical resolution is also fine enough.
        /// </summary>
        public const int FaxPixelWidth = 1728;

        private static int SRCCOPY = 0x00CC0020;

        private static uint BI_RGB = 0;
        private static uint DIB_RGB_COLORS = 0;
        private const int DitherImage = 0x1000;
        private const int InvertImage = 0x2000;

        [DllImport("WelsaRix.Imaging.dll")]
        private static extern void Convert24bppTo1bpp(IntPtr srcPtr, int srcStride, IntPtr dstPtr, int dstStride, int width, int height, int contrast);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);
        [DllImport("user32.dll")]
        private static extern int InvalidateRect(IntPtr hwnd, IntPtr rect, int bErase);
        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);
        [DllImport("gdi32.dll")]
        private static extern int DeleteDC(IntPtr hdc);
        [DllImport("gdi32.dll")]
        private static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);
        [DllImport("gdi32.dll")]
        private static extern int BitBlt(IntPtr hdcDst, int xDst, int yDst, int w, int h,
            IntPtr hdcSrc, int xSrc, int ySrc, int rop);
        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFO bmi, uint Usage,
           out IntPtr bits, IntPtr hSection, uint dwOffset);
        [StructLayout(LayoutKind.Sequential)]
        private struct BITMAPINFO
        {
            public uint biSize;
            public int biWidth;
            public int biHeight;
            public Int16 biPlanes;
            public Int16 biBitCount;
            public uint biCompression;
            public uint biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public uint biClrUsed;
            public uint biClrImportant;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public uint[] cols;
        }
        
        //-------------------------------------------------------------------------------
        // ConvertImage
        //-------------------------------------------------------------------------------
        public static Bitmap ConvertImage(Bitmap bitmap)
        {
            return ConvertImage(bitmap, 0);
        }

        //-------------------------------------------------------------------------------
        // ConvertImage
        //-------------------------------------------------------------------------------
        public static Bitmap ConvertImage(Bitmap bitmap, int dpi)
        {
            if (dpi <= 0)
            {
                // With no target DPI, an image that is already fax width, 1bpp, and has vertical
                // resolution above half its horizontal one comes back as the same instance, not a
                // copy. For example, 204x196 passes, but 204x98 fails because 98 is not above 102.
                if ((bitmap.Width == FaxPixelWidth) && (bitmap.VerticalResolution > (bitmap.HorizontalResolution / 2)) && (bitmap.PixelFormat == PixelFormat.Format1bppIndexed))
                    return bitmap;
            }
            else if (bitmap.VerticalResolution == dpi && bitmap.HorizontalResolution == dpi)
            {
                return bitmap;
            }
            
            try
            {
                // Stretch image
                //   If the destination DPI value is not specified then keep
                //   the width at the default and do math on DPI and width
                Rectangle targetRect = new Rectangle();
                targetRect.X = 0;
                targetRect.Y = 0;

                if (dpi <= 0)
                {
                    targetRect.Width = FaxPixelWidth;
                    // Keeps the physical aspect ratio while forcing fax width. For a 2550x3300
                    // page at 300 dpi, the height is 3300/300*1728 / (2550/300) = 11*1728/8.5,
                    // about 2236.
                    targetRect.Height = (int)((bitmap.Height / bitmap.VerticalResolution * FaxPixelWidth) /
                                                      (bitmap.Width / bitmap.HorizontalResolution));
                }
                else
                {
                    // Rescales each axis by target/source DPI. For example, 2550 pixels at 300 dpi
                    // scaled to 200 dpi gives 1700. The int cast truncates.
                    targetRect.Width = (int)(bitmap.Width * dpi / bitmap.HorizontalResolution);
                    targetRect.Height = (int)(bitmap.Height * dpi / bitmap.VerticalResolution);
                }

                Rectangle sourceRect = new Rectangle();
                sourceRect.X = 0;
                sourceRect.Y = 0;
                sourceRect.Width = bitmap.Width;
                sourceRect.Height = bitmap.Height;

                // The image is drawn at 24bpp first so bicubic interpolation is available. The
                // 1bpp reduction happens afterwards.
                Bitmap targetBitmap = new Bitmap(targetRect.Width, targetRect.Height, PixelFormat.Format24bppRgb);
                if (dpi <= 0)
                {
                    // 204x196 is the fine-mode fax resolution, and it pairs with the fixed 1728
                    // width.
                    targetBitmap.SetResolution(204, 196);
                }
                else
                {
                    targetBitmap.SetResolution(dpi, dpi);
                }

                Graphics graphics = Graphics.FromImage(targetBitmap);
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(bitmap, targetRect, sourceRect, GraphicsUnit.Pixel);
                graphics.Dispose();
 
                // The GDI round trip in ConvertPixelFormat writes a fixed pels-per-meter into the
                // header, so the resolution is copied back from the scaled bitmap.
                Bitmap bmp = ConvertPixelFormat(targetBitmap, 1);
                bmp.SetResolution(targetBitmap.HorizontalResolution, targetBitmap.VerticalResolution);
                targetBitmap.Dispose();
                return bmp;
            }
            catch
            {
                // Any failure during scaling or conversion yields null rather than an exception,
                // so callers must check for null.
                return null;
            }
        }

        //-------------------------------------------------------------------------------
        // IsLowRes
        //-------------------------------------------------------------------------------
        public static bool IsLowRes(string imageFile)
        {
            // An unreadable or missing file reports false rather than throwing.
            bool bIsLowRes = false;

            try
            {
                Image image = Image.FromFile(imageFile);
                // An image counts as low resolution if it is wider than fax width or if its
                // vertical resolution is under half its horizontal one. For example, 204x98 is low
                // resolution because 98 < 102.
                if ((image.Width > FaxPixelWidth) || (image.VerticalResolution < (image.HorizontalResolution / 2)))
                    bIsLowRes = true;

                image.Dispose();
            }
            catch
            {
            }

            return bIsLowRes;
        }

        //-------------------------------------------------------------------------------
        // IsMultiStrip
        //-------------------------------------------------------------------------------
        public static bool IsMultiStrip(string imageFile)
        {
            // An unreadable file reports false.
            bool bIsMultiStrip = false;

            try
            {
                PropertyItem pi;
                Image image = Image.FromFile(imageFile);
                // If the image has no RowsPerStrip tag, rows per strip defaults to the full
                // height, which reads as a single strip.
                int rowsPerStrip = image.Height;
                try
                {
                    pi = image.GetPropertyItem((int)TiffTag.ROWSPERSTRIP);
                    // Only the low two bytes are read, little-endian. For example, bytes 0x10,0x00
                    // give 16 rows per strip.
                    rowsPerStrip = (pi.Value[1] << 8) | pi.Value[0];
                }
                catch
                {
                }

                // The image is multi-strip when one strip holds fewer rows than the image height.
                bIsMultiStrip = rowsPerStrip < image.Height;

                image.Dispose();
            }
            catch
            {
            }

            return bIsMultiStrip;
        }

        //-------------------------------------------------------------------------------
        // ConvertPixelFormat
        //      Create a new bitmap image with the specified pixel format
        //-------------------------------------------------------------------------------
        public static Bitmap ConvertPixelFormat(Bitmap b, int bpp)
        {
            switch (bpp)
            {
                case 1:
                case 8:
                    int width = b.Width;
                    int height = b.Height;
                    // GetHbitmap creates a separate GDI bitmap that this method owns. It is
                    // deleted below.
                    IntPtr ddbImage = b.GetHbitmap();

                    BITMAPINFO bi = new BITMAPINFO();
                    bi.biSize = 40;  // the size of the BITMAPINFOHEADER struct
                    bi.biWidth = width;               // the horizontal width of the bitmap
                    bi.biHeight = height;              // the vertical height of the bitmap
                    bi.biPlanes = 1;                // the number of color planes (1)
                    bi.biBitCount = (short)bpp;// the number of bits per pixel
                    bi.biCompression = BI_RGB;     // the type of compression for a compressed bottom-up bitmap (top-down DIBs cannot be compressed)
                    // Each row is rounded up to a multiple of 8 pixels before dividing by 8. For
                    // example, width 1728 gives 216 bytes per row.
                    bi.biSizeImage = (uint)((((width + 7) & 0xFFFFFFF8) * height) / 8);// the size, in bytes, of the image (can be set to 0 for BI_RGB bitmaps)
                    bi.biXPelsPerMeter = 1000000;  // the horizontal resolution, in pixels-per-meter, of the target device for the bitmap (an application can use this value to select a bitmap from a resource group that best matches the characteristics of the current device)
                    bi.biYPelsPerMeter = 1000000;  // the vertical resolution, in pixels-per-meter, of the target device for the bitmap
                    // The palette has 2 entries for 1bpp and 256 for 8bpp.
                    uint PaletteSize = ((uint)1 << bpp);
                    bi.biClrUsed = PaletteSize;    // the number of color indexes that are actually used by the bitmap, if this value is zero, the bitmap uses the maximum number of colors corresponding to the value of the biBitCount member for the compression mode specified by biCompression  
                    bi.biClrImportant = PaletteSize;     // the number of color indices that are considered important for displaying the bitmap, if this value is zero, all colors are important
                    
                    bi.cols = new uint[256];
                    
                    int ixPalette;

                    // Setup the colors
                    if (bpp == 1)
                    {
                        // Index 0 is black and index 1 is white.
                        bi.cols[0] = MAKERGB(0, 0, 0);
                        bi.cols[1] = MAKERGB(255, 255, 255);
                    }
                    else
                        for (ixPalette = 0; ixPalette < PaletteSize; ixPalette++)
                            bi.cols[ixPalette] = MAKERGB(ixPalette, ixPalette, ixPalette);

                    IntPtr DDBbits;
                    // The bits pointer is not used here. The pixels are filled by the BitBlt
                    // below.
                    IntPtr DIBHandle = CreateDIBSection(IntPtr.Zero, ref bi, DIB_RGB_COLORS, out DDBbits, IntPtr.Zero, 0);

                    IntPtr screenDC = GetDC(IntPtr.Zero);

                    // BLT DDB In to compatible DC
                    IntPtr CompatibleDDBDC = CreateCompatibleDC(screenDC);
                    SelectObject(CompatibleDDBDC, ddbImage);

                    // BLT DIB Out to compatible DC
                    IntPtr CompatibleDIBDC = CreateCompatibleDC(screenDC);
                    SelectObject(CompatibleDIBDC, DIBHandle);

                    // Copying the 24bpp bitmap into the paletted DIB is what reduces the colours.
                    // GDI maps each pixel onto the DIB's palette.
                    BitBlt(CompatibleDIBDC, 0, 0, width, height, CompatibleDDBDC, 0, 0, SRCCOPY);

                    // Create a Bitmap from our Black and White bitmap DIB section
                    Bitmap newblack_white = Bitmap.FromHbitmap(DIBHandle);

                    // The compatible DCs and the screen DC are released before the bitmaps are
                    // deleted.
                    DeleteDC(CompatibleDDBDC);
                    DeleteDC(CompatibleDIBDC);
                    ReleaseDC(IntPtr.Zero, screenDC);
                    DeleteObject(ddbImage);
                    DeleteObject(DIBHandle);

                    return newblack_white;
            }

            return null;
        }

        //-------------------------------------------------------------------------------
        // ConvertToSingleStrip
        //-------------------------------------------------------------------------------
        public static bool ConvertToSingleStrip(string inputFile, string outputFile)
        {
            // Any exception yields false. The output file may already be partly written by then.
            try
            {
                // open the source image
                using (Tiff input = Tiff.Open(inputFile, "r"))
                {
                    // Tiff.Open returns null when the file cannot be opened, so this is treated as
                    // failure.
                    if (input == null)
                        return false;

                    // cannot handle tiled images
                    if (input.IsTiled())
                        return false;

                    // open ouput tiff
                    using (Tiff output = Tiff.Open(outputFile, "w"))
                    {
                        // iterate over all directories of input tiff
                        int numberOfDirectories = input.NumberOfDirectories();
                        // Each directory, which is one page, is copied with its tags and strip
                        // data and then written before moving to the next, so page order is
                        // preserved.
                        for (short directory = 0; directory < numberOfDirectories; directory++)
                        {
                            // set the directory for further operations
                            input.SetDirectory(directory);

                            // copy all tags
                            copyTags(input, output);

                            // copy all image (or strips/tiles)
                            copyStrips(input, output);

                            // write directory to output
                            output.WriteDirectory();
                        }

                        output.Close();
                    }

                    input.Close();
                }
            }
            catch
            {
                return false;
            }

            // success
            return true;
        }

        /// <summary>
        /// Copies every tag the input defines for the current directory, then sets RowsPerStrip to
        /// the full image length so the output holds one strip.
        /// </summary>
        private static void copyTags(Tiff input, Tiff output)
        {
            // copy all tags
            for (ushort i = 0; i < 65535; i++)
            {
                TiffTag tag = (TiffTag)i;

                // skip the old subfile type tag
                if (tag == TiffTag.OSUBFILETYPE)
                    continue;

                // get tag value from the input tiff
                FieldValue[] tagValue = input.GetField(tag);

                if (tagValue == null)
                    continue;

                switch (tag)
                {
                    // skip the following tags
                    case TiffTag.STRIPOFFSETS:
                    case TiffTag.STRIPBYTECOUNTS:
                    case TiffTag.TILEOFFSETS:
                    case TiffTag.TILEBYTECOUNTS:
                        continue;
                }

                // write tag to the output tiff file
                output.GetTagMethods().SetField(output, tag, tagValue);
            }

            // we need the image length before we can copy the strips
            int imageLength = input.GetField(TiffTag.IMAGELENGTH)[0].ToInt();

            // put this information into the output tiff
            output.SetField(TiffTag.ROWSPERSTRIP, imageLength);
        }

        /// <summary>
        /// Reads every strip of the current directory into one buffer in strip order, then writes
        /// that buffer as strip 0 of the output.
        /// </summary>
        private static void copyStrips(Tiff input, Tiff output)
        {
            bool encoded = false;

            // in case of compression we will read the strips in encoded form
            FieldValue[] compression = input.GetField(TiffTag.COMPRESSION);

            // When the Compression tag is missing, no compression is assumed.
            if (compression != null)
                encoded = compression[0].ToInt() != (int)Compression.NONE;

            // get the number of strips
            int numberOfStrips = input.NumberOfStrips();

            // count bytes which have been read
            int count = 0;

            // allocate space for the strips (we don't know their size, so we allocate as much as the whole image)
            byte[] stripsData = new byte[numberOfStrips * input.StripSize()];

            // iterate the strips and read their data
            for (int i = 0; i < numberOfStrips; i++)
            {
                // Each read is placed at the running byte count, so the strips end up contiguous.
                int bytesRead = readStrip(input, i, stripsData, count, encoded);

                // advance the number of bytes read
                count += bytesRead;
            }

            // write the strips back
            writeStrip(output, stripsData, count, encoded);
        }

        /// <summary>
        /// Reads one strip at the given offset, limited to the space left in the buffer, and
        /// returns the number of bytes read.
        /// </summary>
        private static int readStrip(Tiff image, int stripNumber, byte[] buffer, int offset, bool encoded)
        {
            int bytesRead;

            if (encoded)
                bytesRead = image.ReadEncodedStrip(stripNumber, buffer, offset, buffer.Length - offset);
            else
                bytesRead = image.ReadRawStrip(stripNumber, buffer, offset, buffer.Length - offset);

            return bytesRead;
        }

        /// <summary>
        /// All data goes to strip 0, which matches the RowsPerStrip value set in copyTags.
        /// </summary>
        private static void writeStrip(Tiff image, byte[] stripsData, int count, bool encoded)
        {
            if (encoded)
                image.WriteEncodedStrip(0, stripsData, count);
            else
                image.WriteRawStrip(0, stripsData, count);
        }

        /// <summary>
        /// Packs three channels into a 32-bit palette entry, truncating each to its low byte. Every
        /// call here passes equal values for all three channels.
        /// </summary>
        private static uint MAKERGB(int r, int g, int b)
        {
            return (uint)((byte)b | (byte)r << 8 | (byte)g << 16);
        }
    }
}
