/*
 * Builds a temporary folder holding a file, a two-level subfolder tree and one path that does not
 * exist, and registers two file classes under the classes root. It then drops the same three paths
 * on the form under several argument sets and checks the printed records. The registry keys must
 * exist before the drop that reads commands, and the finally block removes both the keys and the
 * folder even when an assertion fails.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ZalteNo.Tests
{
    public class FileDropTests
    {
        [Fact]
        public void DropListsItemsByModeSkipsMissingPathsAndNamesOpenCommands()
        {
            string root = Drop.TempFolder();
            // The upper-case extension checks that the record's ext is lower-cased and has no dot;
            // size 5 is the byte length of "hello".
            string file = Path.Combine(root, "Readme.TXT");
            string sub = Path.Combine(root, "sub");
            // One call creates both sub and sub\deeper.
            Directory.CreateDirectory(Path.Combine(sub, "deeper"));
            File.WriteAllText(file, "hello");
            File.WriteAllText(Path.Combine(sub, "b.zaltetestprog"), "1");
            File.WriteAllText(Path.Combine(sub, "deeper", "c.zaltetestcurver"), "22");
            DataObject data = new DataObject(DataFormats.FileDrop, new[] { file, sub, Path.Combine(root, "missing.txt") });

            // The extension key's default value names a class, and that class's shell\open\command
            // default value is the command expected in the record.
            Registry.ClassesRoot.CreateSubKey(".zaltetestprog").SetValue("", "ZalteTest.Prog");
            Registry.ClassesRoot.CreateSubKey(@"ZalteTest.Prog\shell\open\command").SetValue("", "prog \"%1\"");
            // ZalteTest.Old has no command of its own; its CurVer points to ZalteTest.Old.2, whose
            // command the record is expected to show.
            Registry.ClassesRoot.CreateSubKey(".zaltetestcurver").SetValue("", "ZalteTest.Old");
            Registry.ClassesRoot.CreateSubKey(@"ZalteTest.Old\CurVer").SetValue("", "ZalteTest.Old.2");
            Registry.ClassesRoot.CreateSubKey(@"ZalteTest.Old.2\shell\open\command").SetValue("", "curver \"%1\"");
            try
            {
                frmDnD form;
                // With no arguments, only the top-level file and folder are listed: sub's contents
                // are absent and the missing path is skipped.
                List<Dictionary<string, string>> both = Drop.Records(new string[0], data, out form);
                Assert.Equal(new[] { file, sub }, both.Select(r => r["path"]));
                Assert.Equal(new Dictionary<string, string> { { "path", file }, { "name", "Readme.TXT" }, { "type", "file" }, { "ext", "txt" }, { "size", "5" } }, both[0]);
                Assert.Equal(new Dictionary<string, string> { { "path", sub }, { "name", "sub" }, { "type", "folder" } }, both[1]);
                // Three paths were dropped and two records printed, yet the label is expected to
                // read "3 / 3".
                Assert.Equal("3 / 3", ((Label)Drop.Private(form, "label1")).Text);

                // The drop is only ever accepted as a copy, so a source that allows a move keeps its items.
                DragEventArgs enter = new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy | DragDropEffects.Move, DragDropEffects.None);
                Drop.Raise((Label)Drop.Private(form, "label1"), "OnDragEnter", enter);
                Assert.Equal(DragDropEffects.Copy, enter.Effect);

                // Later arguments win, and a mode's name is read in any case.
                Assert.Equal(new[] { sub }, Drop.Records(new[] { "file", "DIR" }, data, out form).Select(r => r["path"]));
                Assert.Equal(new[] { file }, Drop.Records(new[] { "file" }, data, out form).Select(r => r["path"]));

                // Argument "3" yields file records only, taken from the root, sub and sub\deeper,
                // with no record for the folder itself.
                List<Dictionary<string, string>> tree = Drop.Records(new[] { "3" }, data, out form);
                Assert.Equal(new[] { file, Path.Combine(sub, "b.zaltetestprog"), Path.Combine(sub, "deeper", "c.zaltetestcurver") }, tree.Select(r => r["path"]));
                Assert.Equal("prog \"%1\"", tree[1]["command"]);
                Assert.Equal("curver \"%1\"", tree[2]["command"]);
            }
            finally
            {
                // Passing false lets an absent key be skipped rather than throw, so cleanup still
                // runs when setup stopped partway.
                foreach (string key in new[] { ".zaltetestprog", "ZalteTest.Prog", ".zaltetestcurver", "ZalteTest.Old", "ZalteTest.Old.2" })
                {
                    Registry.ClassesRoot.DeleteSubKeyTree(key, false);
                }
                Directory.Delete(root, true);
            }
        }
    }
}
