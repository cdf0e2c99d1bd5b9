/*
 * Calls frmDnD's private Outlook handlers through reflection and checks what each returns. Every
 * Call builds a fresh form with no arguments and wraps the data in drag arguments. The tests cover
 * a file group descriptor's names, tab-separated text turned into header-keyed rows, the
 * properties ComOutlookItem reads for a given message class, and a whole drop in which an item
 * format stops an image from being saved.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace ZalteNo.Tests
{
    public class OutlookDropTests
    {
        /// <summary>
        /// An item with some of the properties that Outlook's items have, and no Attachments.
        /// </summary>
        public class Item
        {
            /// <summary>
            /// Only MessageClass varies; the other properties return fixed values, so each expected
            /// dictionary can be written out in advance.
            /// </summary>
            public string MessageClass { get; set; }
            public string Subject { get { return "Hello"; } }
            public string CreationTime { get { return "1-1-4501 00:00:00"; } }
            public int Importance { get { return 2; } }
            public int Height { get { return 200; } }
        }

        static object Call(string method, IDataObject data)
        {
            return typeof(frmDnD).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(new frmDnD(new string[0]), new object[] { new DragEventArgs(data, 0, 0, 0, DragDropEffects.All, DragDropEffects.All) });
        }

        /// <summary>
        /// Builds a ComOutlookItem from an Item through its constructor, then reads its public type
        /// and props fields as text and a dictionary.
        /// </summary>
        static IDictionary<string, string> Props(string messageClass, out string type)
        {
            Type itemType = typeof(frmDnD).GetNestedType("ComOutlookItem", BindingFlags.NonPublic);
            object item = Activator.CreateInstance(itemType, new Item { MessageClass = messageClass });
            type = itemType.GetField("type").GetValue(item).ToString();
            return (IDictionary<string, string>)itemType.GetField("props").GetValue(item);
        }

        [Fact]
        public void DescriptorGivesTheNamesOfItsRecordsLeavingOutEmptyOnes()
        {
            // The layout is a 4-byte count of 3 followed by three 332-byte records, with each name
            // 72 bytes into its record (76 = 4 + 72). The middle record stays zeroed, so its empty
            // name must be left out.
            byte[] descriptor = new byte[4 + 3 * 332];
            descriptor[0] = 3;
            Encoding.ASCII.GetBytes("report.pdf").CopyTo(descriptor, 76);
            Encoding.ASCII.GetBytes("photo.jpg").CopyTo(descriptor, 76 + 2 * 332);
            ArrayList names = (ArrayList)Call("ComOutlookDropFiles", new DataObject("FileGroupDescriptor", new MemoryStream(descriptor)));
            Assert.Equal(new[] { "report.pdf", "photo.jpg" }, names.ToArray());
        }

        [Fact]
        public void TextPairsHeaderNamesWithEachRowsFields()
        {
            // The empty third header drops "x", and "more" has no header at all. "Bye" fills only
            // Subject, and the trailing "\r" adds no row.
            IList<IDictionary<string, string>> rows = (IList<IDictionary<string, string>>)Call("ComOutlookDropText",
                new DataObject(DataFormats.Text, "Subject\tSize\t\tFrom\r\nHello\t12\tx\tAnn\tmore\r\nBye\r"));
            Assert.Equal(2, rows.Count);
            Assert.Equal(new Dictionary<string, string> { { "Subject", "Hello" }, { "Size", "12" }, { "From", "Ann" } }, rows[0]);
            Assert.Equal(new Dictionary<string, string> { { "Subject", "Bye" } }, rows[1]);

            // A header with no data rows gives an empty list.
            Assert.Empty((IList<IDictionary<string, string>>)Call("ComOutlookDropText", new DataObject(DataFormats.Text, "Subject\tSize")));
        }

        [Fact]
        public void ItemTypeComesFromTheExactMessageClassAndChoosesWhichPropertiesAreRead()
        {
            string type;
            // A Mail item reads Importance but not Height or CreationTime, and the keys come back
            // in this order.
            IDictionary<string, string> mail = Props("IPM.Note", out type);
            Assert.Equal("Mail", type);
            Assert.Equal(new Dictionary<string, string> { { "Importance", "2" }, { "MessageClass", "IPM.Note" }, { "Subject", "Hello" } }, mail);

            // The class must match exactly; a suffixed class becomes "_Unhandled".
            Props("IPM.Note.X", out type);
            Assert.Equal("_Unhandled", type);

            // A Note reads Height instead of Importance.
            IDictionary<string, string> note = Props("IPM.StickyNote", out type);
            Assert.Equal("Note", type);
            Assert.Equal(new Dictionary<string, string> { { "Height", "200" }, { "MessageClass", "IPM.StickyNote" }, { "Subject", "Hello" } }, note);
        }

        [Fact]
        public void OutlookItemsWinOverAnImageInTheSameDrop()
        {
            string folder = Drop.TempFolder();
            try
            {
                // An item format sits beside metafile and bitmap data; no record and no PNG are
                // expected, although the image drop test saves one from the same two formats.
                DataObject data = new DataObject("RenPrivateItem", new MemoryStream(new byte[] { 1 }));
                data.SetData(DataFormats.EnhancedMetafile, new MemoryStream(new byte[] { 1, 2, 3 }));
                data.SetData(DataFormats.Bitmap, new Bitmap(7, 5));
                frmDnD form;
                Assert.Empty(Drop.Records(new[] { folder }, data, out form));
                Assert.Empty(Directory.GetFiles(folder));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
