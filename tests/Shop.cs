using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeiShopClient.Tests
{
    // The client as the program joins it, against the stand-ins that tests/run.sh starts.
    static class Shop
    {
        public static readonly string Data = Environment.GetEnvironmentVariable("WEISHOP_DATA");
        public static readonly string Domain = "127.0.0.1:" + (Environment.GetEnvironmentVariable("WEB_PORT") ?? "18080");
        public static readonly string DbServer = "127.0.0.1," + (Environment.GetEnvironmentVariable("SQL_PORT") ?? "14330");
        /// <summary>
        /// Read once at load, to match the yyMMdd part of new sheet numbers.
        /// </summary>
        public static readonly string Today = DateTime.Now.ToString("yyMMdd");
        static FormMain form;

        // A main window shown and signed in as the program starts it, its first sync pass over.
        public static FormMain Form
        {
            get
            {
                // The window is started once for all tests. Every access after that rewrites the
                // default settings and rereads them, undoing what tests such as
                // ChangeTheEnterpriseId or SystemConfiguration changed.
                if (form == null)
                {
                    form = Start("123456");
                }
                Settings(Domain + "#C001#123456", DbServer + "#ELRERIX7_01");
                GetParamter.getPara();
                return form;
            }
        }

        public static FormMain Start(string password)
        {
            Settings(Domain + "#C001#" + password, DbServer + "#ELRERIX7_01");
            var main = new FormMain();
            // Both counts are taken before Show so that only lines from this start are compared.
            int ended = Count(Program.MyLogP.LogString, "线程终止运行");
            int failed = Failures();
            main.Show();
            // A new failure line means the thread never runs, so waiting for its end would only
            // time out.
            if (Failures() == failed)
            {
                WaitForThreadEnd(ended);
            }
            return main;
        }

        static int Failures()
        {
            string log = Program.MyLogP.LogString;
            return Count(log, "终止！") + Count(log, "请先设置参数！") + Count(log, "初始化错误！");
        }

        public static void Settings(string enterprise, string db)
        {
            // The relative name WeiShopClient.cfg resolves against the program's folder, and
            // deleting it first leaves no earlier settings behind.
            Directory.SetCurrentDirectory(Application.StartupPath);
            File.Delete("WeiShopClient.cfg");
            // The enterprise string splits at # into domain, company number and password, each
            // encrypted on its own. The database string stays whole, and the last argument is
            // always "sa#".
            string[] id = enterprise.Split('#');
            GetParamter.setPara(GetParamter.strEncrypt(id[0]), GetParamter.strEncrypt(id[1]), GetParamter.strEncrypt(id[2]),
                GetParamter.strEncrypt(db), GetParamter.strEncrypt("sa#"));
        }

        public static object Call(object target, string method, params object[] args)
        {
            try
            {
                // A name that matches no method makes GetMethod return null, and the call then
                // fails with a NullReferenceException.
                return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the inner exception with its stack, so a failing handler shows its own
                // error instead of TargetInvocationException. The return after it is never
                // reached.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                return null;
            }
        }

        public static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
        }

        // Runs an action that ends in MessageBox.Show, closing the box as a user would.
        public static void ClosingMessageBoxes(Action action)
        {
            // A Windows Forms timer ticks on the UI thread, so it gets to run while a modal box's
            // message loop is holding up action.
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name.Contains("MessageBox")).ToList())
                {
                    f.Close();
                }
            };
            timer.Start();
            action();
            timer.Stop();
        }

        public static void WaitFor(Func<bool> done, int seconds = 60)
        {
            // Polls every 100 ms for up to the given seconds, then asserts once more so that a
            // late success still passes.
            for (int i = 0; i < seconds * 10 && !done(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(done(), "timed out");
        }

        // The sync thread's pass is over once its last line is logged and shown.
        public static void WaitForThreadEnd(int ended)
        {
            WaitFor(() => Count(Program.MyLogP.LogString, "线程终止运行") > ended);
            // The count alone only proves the line was logged; this fixed pause covers its being
            // shown.
            Thread.Sleep(1500);
        }

        public static int Count(string text, string part)
        {
            // The part is escaped so it matches literally, and matches never overlap.
            return Regex.Matches(text, Regex.Escape(part)).Count;
        }

        #region ## POS ##
        static SqlCommand Command(SqlConnection con, string sql, object[] values)
        {
            var cmd = new SqlCommand(sql, con);
            for (int i = 0; i < values.Length; i++)
            {
                // Values bind to @p0, @p1 and so on by position, so a placeholder may be used more
                // than once, as Member does with @p1.
                cmd.Parameters.AddWithValue("@p" + i, values[i]);
            }
            return cmd;
        }

        public static void Sql(string sql, params object[] values)
        {
            // Reading Form makes sure the settings point at the test database before dbConnect
            // reads them.
            Assert.NotNull(Form);
            string msg = "";
            using (var con = dbClass.dbConnect("", ref msg))
            {
                con.Open();
                Command(con, sql, values).ExecuteNonQuery();
            }
        }

        public static DataTable Query(string sql, params object[] values)
        {
            Assert.NotNull(Form);
            string msg = "";
            var dt = new DataTable();
            // The adapter opens and closes the connection itself.
            new SqlDataAdapter(Command(dbClass.dbConnect("", ref msg), sql, values)).Fill(dt);
            return dt;
        }
        #endregion

        #region ## web stand-in ##
        public static void Queue(string file, string json)
        {
            // Overwrites the whole file, so any earlier entries in that queue are dropped.
            File.WriteAllText(Path.Combine(Data, file), json);
        }

        public static long Mark()
        {
            string log = Path.Combine(Data, "calls.log");
            // A byte offset into calls.log, which is 0 before the first call.
            return File.Exists(log) ? new FileInfo(log).Length : 0;
        }

        public static string CallsSince(long mark)
        {
            using (var s = new FileStream(Path.Combine(Data, "calls.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                s.Seek(mark, SeekOrigin.Begin);
                return new StreamReader(s).ReadToEnd();
            }
        }

        // Runs an action while the shop's web service can't be reached.
        public static void Unreachable(Action action)
        {
            var ws = Form.ws;
            string url = ws.Url;
            // Port 1 on the loopback address refuses connections, so every call fails. The old
            // address comes back even if action throws.
            ws.Url = "http://127.0.0.1:1/WebService/WebService.asmx";
            try
            {
                action();
            }
            finally
            {
                ws.Url = url;
            }
        }

        // Queues one command and runs the member thread's pass over it; the answer it sent back.
        public static string Command(string guid, string cmd, string send, string accept = "")
        {
            // The queue holds only this command, so one ThreadSynchVIP pass handles it and nothing
            // else.
            Queue("commands.json", Newtonsoft.Json.JsonConvert.SerializeObject(new[] { new { vc_GUID = guid, vc_cmd = cmd, vc_send = send, vc_accept = accept } }));
            long mark = Mark();
            Call(Form, "ThreadSynchVIP");
            var m = Regex.Match(CallsSince(mark), @"SynchVIPAccept\(vc_accept=(.*), vc_GUID=" + Regex.Escape(guid) + @"\)\n", RegexOptions.Singleline);
            return m.Success ? m.Groups[1].Value : null;
        }
        #endregion
    }
}
