/*
 * Tests the conversion of documents and images into fax TIFFs. FaxDocumentServer converts
 * PostScript, PDF and text files, and its OutputFileType and OutputResolution choose the
 * compression and the resolution. ImageConverter reduces a bitmap to a 1-bit image of fax width,
 * and it checks or rewrites the strip layout and resolution of a TIFF. Inputs go into a shared
 * temp folder, and the PDF is made by Ghostscript from the PostScript sample. Outputs are read
 * back with LibTiff.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using BitMiracle.LibTiff.Classic;
using WelsaRix.FaxServer.Imaging;
using ImageConverter = WelsaRix.FaxServer.Imaging.ImageConverter;
using Xunit;

public class ImagingTests
{
    /// <summary>
    /// The folder is created once for the class, and tests overwrite files of the same name in it.
    /// </summary>
    static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "imaging-tests")).FullName;
    /// <summary>
    /// Two showpage operators make two pages; "%!PS\n" on its own has none.
    /// </summary>
    const string TwoPages = "%!PS\n/Helvetica findfont 24 scalefont setfont\n72 700 moveto (One) show showpage\n72 700 moveto (Two) show showpage\n";

    static string Write(string name, string text)
    {
        string path = Path.Combine(Dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Reads the first value of the tag as an int.
    /// </summary>
    static int Tag(Tiff t, TiffTag tag) => t.GetField(tag)[0].ToInt();

    [Fact]
    public void PrintStreamGoesThroughPcl6()
    {
        string tif = Path.Combine(Dir, "ps.tif");
        Assert.Equal(2, new FaxDocumentServer().ConvertDocument(Write("doc.ps", TwoPages), tif));
        using (Tiff t = Tiff.Open(tif, "r"))
        {
            Assert.Equal(2, t.NumberOfDirectories());
            // The default output type is TiffG3Normal, as ConverterRefusals also checks.
            Assert.Equal((int)Compression.CCITTFAX3, Tag(t, TiffTag.COMPRESSION));
        }
        File.Delete(tif);
        // PostScript with no pages throws instead of producing an empty TIFF.
        Assert.Throws<Exception>(() => new FaxDocumentServer().ConvertDocument(Write("empty.ps", "%!PS\n"), tif));
    }

    [Fact]
    public void PdfGoesThroughConverterWithItsSettings()
    {
        string pdf = Path.Combine(Dir, "doc.pdf"), tif = Path.Combine(Dir, "pdf.tif");
        // WaitForExit makes sure the PDF is complete before it is converted.
        Process.Start("gs", $"-q -dBATCH -dNOPAUSE -sDEVICE=pdfwrite -sOutputFile={pdf} {Write("src.ps", TwoPages)}").WaitForExit();
        var server = new FaxDocumentServer { OutputFileType = OutputFileTypes.TiffG4Normal, OutputResolution = OutputResolutions.Normal };
        Assert.Equal(2, server.ConvertDocument(pdf, tif));
        using (Tiff t = Tiff.Open(tif, "r"))
        {
            Assert.Equal(2, t.NumberOfDirectories());
            Assert.Equal((int)Compression.CCITTFAX4, Tag(t, TiffTag.COMPRESSION));
            Assert.Equal(1728, Tag(t, TiffTag.IMAGEWIDTH));
            // Normal resolution gives 98 lines per inch, against 196 for fine.
            Assert.Equal(98, Tag(t, TiffTag.YRESOLUTION));
        }
    }

    [Fact]
    public void OneTextDocument()
    {
        Assert.Equal(1, new FaxDocumentServer().ConvertDocuments(new[] { Write("doc.txt", "Hello\nfax\n") }, Path.Combine(Dir, "txt.tif")));
    }

    [Fact]
    public void ConverterRefusals()
    {
        var server = new FaxDocumentServer();
        string tif = Path.Combine(Dir, "bad.tif");
        Assert.Equal("document could not be read", Assert.Throws<Exception>(() => server.ConvertDocument(Write("bad.pdf", "%PDF-1.4\nnot a pdf\n"), tif)).Message);
        Assert.Throws<Exception>(() => server.ConvertDocument(Path.Combine(Dir, "missing.txt"), tif));
        // One unreadable document fails the whole list, even after a good one.
        Assert.Throws<Exception>(() => server.ConvertDocuments(new[] { Write("ok.txt", "x"), Path.Combine(Dir, "bad.pdf") }, tif));
        Assert.Equal(OutputFileTypes.TiffG3Normal, server.OutputFileType);
        server.OutputFileType = OutputFileTypes.Dcx;
        // The type is checked when converting, not when the property is set.
        Assert.Equal("output file type not supported", Assert.Throws<Exception>(() => server.ConvertDocument(Write("ok.txt", "x"), tif)).Message);
    }

    [Fact]
    public void ColourImageBecomesFaxImage()
    {
        string png = Path.Combine(Dir, "colour.png");
        // The image is 600 by 300 at 300 dpi: a black block at top left, a dark blue block at
        // bottom right, and yellow elsewhere.
        using (var bmp = new Bitmap(600, 300, PixelFormat.Format24bppRgb))
        {
            bmp.SetResolution(300, 300);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Yellow);
                g.FillRectangle(Brushes.Black, 0, 0, 300, 150);
                g.FillRectangle(Brushes.DarkBlue, 300, 150, 300, 150);
            }
            bmp.Save(png, ImageFormat.Png);
        }
        using (var src = new Bitmap(png))
        using (Bitmap fax = ImageConverter.ConvertImage(src))
        {
            // Scaling 600 pixels to 1728 is a factor of 2.88, so the black block spans x 0 to 864;
            // the test expects yellow to become white and dark blue black.
            Assert.Equal(1728, fax.Width);
            Assert.Equal(PixelFormat.Format1bppIndexed, fax.PixelFormat);
            Assert.Equal(204, fax.HorizontalResolution);
            Assert.Equal(196, fax.VerticalResolution);
            Assert.Equal(Color.Black.ToArgb(), fax.GetPixel(100, 100).ToArgb());
            Assert.Equal(Color.White.ToArgb(), fax.GetPixel(1700, 100).ToArgb());
            Assert.Equal(Color.Black.ToArgb(), fax.GetPixel(1700, 800).ToArgb());
        }
    }

    [Fact]
    public void TiffResolutionAndStrips()
    {
        // 8 rows per strip over 100 rows gives 13 strips, and 98 dpi down makes the image low-res;
        // fine.tif keeps the defaults of 196 dpi and a single strip of 100 rows.
        string multi = TestFiles.Tiff(Path.Combine(Dir, "multi.tif"), 1, 8, 98), single = Path.Combine(Dir, "single.tif");
        Assert.True(ImageConverter.IsLowRes(multi));
        Assert.False(ImageConverter.IsLowRes(TestFiles.Tiff(Path.Combine(Dir, "fine.tif"), 1)));
        Assert.True(ImageConverter.IsMultiStrip(multi));
        Assert.True(ImageConverter.ConvertToSingleStrip(multi, single));
        Assert.False(ImageConverter.IsMultiStrip(single));
        using (Tiff t = Tiff.Open(single, "r"))
            Assert.Equal(1, t.NumberOfStrips());
    }
}
