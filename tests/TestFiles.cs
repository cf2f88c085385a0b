using System;
using System.IO;
using System.Threading;
using BitMiracle.LibTiff.Classic;

/// <summary>
/// Files the tests make, and waiting for what the programs do in the background.
/// </summary>
static class TestFiles
{
    public static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// Writes a black-and-white fax TIFF (1728 wide, 204 dpi across) of the given pages; the rows
    /// per strip make each page several strips when stripRows is below the page's height.
    /// </summary>
    public static string Tiff(string path, int pages, int stripRows = 100, double yResolution = 196)
    {
        using (Tiff tiff = BitMiracle.LibTiff.Classic.Tiff.Open(path, "w"))
        {
            byte[] row = new byte[216];
            for (int page = 0; page < pages; page++)
            {
                tiff.SetField(TiffTag.IMAGEWIDTH, 1728);
                tiff.SetField(TiffTag.IMAGELENGTH, 100);
                tiff.SetField(TiffTag.BITSPERSAMPLE, 1);
                tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISWHITE);
                tiff.SetField(TiffTag.COMPRESSION, Compression.CCITTFAX4);
                tiff.SetField(TiffTag.ROWSPERSTRIP, stripRows);
                tiff.SetField(TiffTag.XRESOLUTION, 204.0);
                tiff.SetField(TiffTag.YRESOLUTION, yResolution);
                tiff.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
                tiff.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
                tiff.SetField(TiffTag.PAGENUMBER, page, pages);
                for (int y = 0; y < 100; y++)
                {
                    row[y % 216] = 0xFF;
                    tiff.WriteScanline(row, y);
                }
                tiff.WriteDirectory();
            }
        }
        return path;
    }

    public static void WaitFor(Func<bool> condition, int seconds = 20)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!condition() && DateTime.Now < end)
            Thread.Sleep(100);
    }

    public static void DeleteDirectory(string name)
    {
        string path = Path.Combine(BaseDirectory, name);
        if (Directory.Exists(path))
            Directory.Delete(path, true);
    }
}
