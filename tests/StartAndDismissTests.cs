/*
 * Runs the form's message loop on its own STA thread. Half a second after the window is shown, a
 * timer records the window's centre, the pointer position and the label's tooltip, then moves the
 * pointer outside the window and starts a stopwatch. The test expects the window to open centred
 * on the pointer and close on its own about two seconds after the pointer leaves.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ZalteNo.Tests
{
    public class StartAndDismissTests
    {
        [Fact]
        public void WindowOpensCentredOnThePointerAndEndsTwoSecondsAfterThePointerLeavesIt()
        {
            Stopwatch sinceLeave = new Stopwatch();
            Point centre = Point.Empty, pointer = Point.Empty;
            string tip = null;
            // These locals are written on the loop thread and read only after Join returns.
            Thread loop = new Thread(() =>
            {
                frmDnD form = new frmDnD(new string[0]);
                // A Forms timer ticks on the loop thread, so its handler can read the form
                // directly.
                System.Windows.Forms.Timer leave = new System.Windows.Forms.Timer { Interval = 500 };
                leave.Tick += (sender, e) =>
                {
                    // The window opened under the pointer; moving the pointer away is a real leave.
                    leave.Stop();
                    centre = new Point(form.Left + form.Width / 2, form.Top + form.Height / 2);
                    pointer = Cursor.Position;
                    tip = ((ToolTip)Drop.Private(form, "toolTip1")).GetToolTip((Control)Drop.Private(form, "label1"));
                    Cursor.Position = new Point(form.Right + 50, form.Bottom + 50);
                    sinceLeave.Start();
                };
                // The timer starts only after the window is shown, so the measured position is the
                // one at opening.
                form.Shown += (sender, e) => leave.Start();
                Application.Run(form);
                // Application.Run returns once the form closes, which ends the timed interval.
                sinceLeave.Stop();
            });
            // A background thread cannot keep the test process alive if the window never closes.
            loop.IsBackground = true;
            loop.SetApartmentState(ApartmentState.STA);
            loop.Start();

            Assert.True(loop.Join(15000), "the window stayed open");
            Assert.Equal(pointer, centre);
            Assert.Equal("Drop your files here ...", tip);
            // The 1900 ms lower bound leaves room for timer granularity around the two-second
            // close.
            Assert.InRange(sinceLeave.ElapsedMilliseconds, 1900, 10000);
        }
    }
}
