using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ZalteNo.Tests
{
    public class DismissTests
    {
        [Fact]
        public void ProgramEndsTwoSecondsAfterThePointerLeavesTheWindow()
        {
            Stopwatch sinceLeave = new Stopwatch();
            Thread loop = new Thread(() =>
            {
                frmDnD form = new frmDnD(new string[0]);
                System.Windows.Forms.Timer leave = new System.Windows.Forms.Timer { Interval = 500 };
                leave.Tick += (sender, e) =>
                {
                    // The window opened under the pointer; moving the pointer away is a real leave.
                    leave.Stop();
                    Cursor.Position = new Point(form.Right + 50, form.Bottom + 50);
                    sinceLeave.Start();
                };
                form.Shown += (sender, e) => leave.Start();
                Application.Run(form);
                sinceLeave.Stop();
            });
            loop.IsBackground = true;
            loop.SetApartmentState(ApartmentState.STA);
            loop.Start();

            Assert.True(loop.Join(15000), "the window stayed open");
            Assert.InRange(sinceLeave.ElapsedMilliseconds, 1900, 10000);
        }
    }
}
