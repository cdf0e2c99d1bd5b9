using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// Every test here writes to the one standard output, and one moves the pointer.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalteNo.Tests
{
    static class Drop
    {
        /// <summary>
        /// Starts the form with these arguments, raises the drop on its label as the designer
        /// wires it, and returns standard output split into records of key and value.
        /// </summary>
        public static List<Dictionary<string, string>> Records(string[] args, IDataObject data, out frmDnD form)
        {
            form = new frmDnD(args);
            Label label = (Label)Private(form, "label1");
            TextWriter stdout = Console.Out;
            StringWriter captured = new StringWriter();
            Console.SetOut(captured);
            try
            {
                Raise(label, "OnDragDrop", new DragEventArgs(data, 0, 0, 0, DragDropEffects.All, DragDropEffects.All));
            }
            finally
            {
                Console.SetOut(stdout);
            }
            return captured.ToString().Split(new[] { Environment.NewLine + Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                .Select(record => record.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                    .ToDictionary(line => line.Substring(0, line.IndexOf(": ")), line => line.Substring(line.IndexOf(": ") + 2)))
                .ToList();
        }

        /// <summary>Raises a drag event on the control as the window system would.</summary>
        public static void Raise(Control control, string method, DragEventArgs e)
        {
            typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { e });
        }

        public static object Private(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        public static string TempFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
