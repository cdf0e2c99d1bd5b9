/*
 * Drops image data on the form, passing a temporary folder as the only argument, and checks what
 * lands in that folder. Metafile data alone produces neither a record nor a file. Once a Bitmap
 * format is added, one PNG named by 18 digits is expected, with the bitmap's pixel size and one
 * matching file record.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace ZalteNo.Tests
{
    public class ImageDropTests
    {
        [Fact]
        public void ImageDropSavesAPngNamedByTheTimestampOnlyWhenABitmapConverts()
        {
            string folder = Drop.TempFolder();
            try
            {
                frmDnD form;
                // Only the enhanced metafile format is offered, so nothing is expected to be
                // saved.
                DataObject metafileOnly = new DataObject(DataFormats.EnhancedMetafile, new MemoryStream(new byte[] { 1, 2, 3 }));
                Assert.Empty(Drop.Records(new[] { folder }, metafileOnly, out form));
                Assert.Empty(Directory.GetFiles(folder));

                DataObject image = new DataObject(DataFormats.EnhancedMetafile, new MemoryStream(new byte[] { 1, 2, 3 }));
                // The 7 by 5 size is checked again on the saved PNG.
                image.SetData(DataFormats.Bitmap, new Bitmap(7, 5));
                List<Dictionary<string, string>> records = Drop.Records(new[] { folder }, image, out form);

                string saved = Assert.Single(Directory.GetFiles(folder));
                Assert.Matches(new Regex(@"^\d{18}\.png$"), Path.GetFileName(saved));
                // Disposing the image releases the lock that Image.FromFile holds on the file, so
                // the folder can be deleted in the finally block.
                using (Image png = Image.FromFile(saved))
                {
                    Assert.Equal(new Size(7, 5), png.Size);
                }
                Dictionary<string, string> record = Assert.Single(records);
                Assert.Equal(saved, record["path"]);
                Assert.Equal("file", record["type"]);
                Assert.Equal("png", record["ext"]);
                // The size field must equal the saved file's length on disk.
                Assert.Equal(new FileInfo(saved).Length.ToString(), record["size"]);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
