/*
 * Checks the program-wide Mylog instance: WriteLog puts each line in front of the older ones, the
 * main window's textBox4 shows the same text, and OntempChange fires once per write. The tray test
 * relies on FormMain_SizeChanged hiding the window and a left click on notifyIcon1 showing it
 * again.
 */
using System;
using System.Windows.Forms;
using Xunit;

namespace WeiShopClient.Tests
{
    public class LogTests
    {
        // Each step logged newest first and shown at once; the window hides when resized, the tray brings it back.
        [Fact]
        public void LogWindowAndTray()
        {
            var form = Shop.Form;
            Program.MyLogP.WriteLog(0, " 第一条");
            Program.MyLogP.WriteLog(0, " 第二条");
            string shown = Shop.Field<TextBox>(form, "textBox4").Text;
            Assert.True(shown.IndexOf("第二条") < shown.IndexOf("第一条"));
            Assert.Equal(Program.MyLogP.LogString, shown);

            form.Show();
            Shop.Call(form, "FormMain_SizeChanged", form, EventArgs.Empty);
            Assert.False(form.Visible);
            Shop.Call(form, "notifyIcon1_MouseClick", null, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            Assert.True(form.Visible);
            form.Hide();
        }

        [Fact]
        public void ListenersAreToldOnceWithTheNewTextAndTheLogKeepsItsNewestLines()
        {
            Program.MyLogP.Temp = "";
            var seen = new System.Collections.Generic.List<string>();
            Mylog.tempChange listener = (s, e) => seen.Add(Program.MyLogP.Temp);
            Program.MyLogP.OntempChange += listener;
            try
            {
                Program.MyLogP.WriteLog(0, " 一行");
                Assert.Single(seen);
                Assert.EndsWith(" 一行" + Environment.NewLine, seen[0]);

                string line = "旧的一行" + Environment.NewLine;
                // Prepends enough old lines that Temp passes 17990 characters. The next write must
                // then cut the log to its newest 9000 characters, dropping the older " 一行" that
                // now sits at the end.
                Program.MyLogP.Temp = string.Concat(System.Linq.Enumerable.Repeat(line, (17990 - Program.MyLogP.LogString.Length) / line.Length + 1)) + Program.MyLogP.LogString;
                seen.Clear();
                Program.MyLogP.WriteLog(0, " 最新");
                Assert.Equal(9000, Program.MyLogP.LogString.Length);
                Assert.Contains(" 最新", Program.MyLogP.LogString);
                Assert.DoesNotContain(" 一行", Program.MyLogP.LogString);
                Assert.Equal(Program.MyLogP.LogString, seen[seen.Count - 1]);
            }
            finally
            {
                Program.MyLogP.OntempChange -= listener;
            }

            // A Mylog with no listener must still take a line without failing on the empty event.
            var unheard = new Mylog();
            unheard.WriteLog(0, " 无人收听");
            Assert.Contains(" 无人收听", unheard.LogString);
        }
    }
}
