/*
 * Covers how FormMain starts: reading the settings file, signing in with WBSLogin and
 * WBSChackLogin, and starting the sync thread. It also covers the two ways start-up stops early
 * and the two dialogs that change settings. Checks read the newest log line, the calls.log lines
 * since a mark, and the Program globals that GetParamter.getPara fills in.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace WeiShopClient.Tests
{
    public class SignInTests
    {
        // Settings read, encrypted enterprise ID shown, image folder and database logged, signed in, thread started.
        [Fact]
        public void StartAndSignIn()
        {
            long mark = Shop.Mark();
            var form = Shop.Start("123456");
            // textBox1 shows the encrypted domain#company#password string, so decrypting it gives
            // back what Settings wrote.
            Assert.Equal(Shop.Domain + "#C001#123456", GetParamter.strUncrypt(Shop.Field<TextBox>(form, "textBox1").Text));
            string log = Program.MyLogP.LogString;
            Assert.Contains(" 本地图片路径：" + Application.StartupPath + "\\image", log);
            Assert.Contains(" 数据库 地址：" + Shop.DbServer, log);
            Assert.Contains(" WebService登陆成功！开始运行。。。", log);
            string calls = Shop.CallsSince(mark);
            Assert.Contains("WBSLogin(sCompanyNo=C001, sPsd=123456)", calls);
            Assert.Contains("WBSChackLogin(sCompanyNo=C001, sPsd=123456, hostName=", calls);
            Assert.Contains("SynchOrder(", calls);
        }

        [Fact]
        public void NoSettingsOrAWrongPasswordStopBeforeSigningIn()
        {
            // With the settings file deleted, the form stops before making any call and disables
            // button3.
            Directory.SetCurrentDirectory(Application.StartupPath);
            File.Delete("WeiShopClient.cfg");
            var form = new FormMain();
            form.Show();
            Assert.Contains(" 读取到配置信息有误！请先设置参数！", Program.MyLogP.LogString.Split('\n')[0]);
            Assert.False(Shop.Field<Button>(form, "button3").Enabled);

            // A password other than the one in merchant.json makes WBSLogin answer false, and
            // button2 stays disabled.
            form = Shop.Start("wrong");
            Assert.Contains(" 商户ID、密码错误！连接终止！", Program.MyLogP.LogString.Split('\n')[0]);
            Assert.False(Shop.Field<Button>(form, "button2").Enabled);
        }

        // 修改, paste an enterprise ID, 保存: saved, read back and signed in again; a string that does not decrypt saves nothing.
        [Fact]
        public void ChangeTheEnterpriseId()
        {
            var form = Shop.Form;
            // The saved settings point at an unreachable domain and company C009, so the checks
            // below can tell whether anything was saved.
            Shop.Settings("127.0.0.1:1#C009#old", Shop.DbServer + "#ELRERIX7_01");
            var button4 = Shop.Field<Button>(form, "button4");
            var textBox1 = Shop.Field<TextBox>(form, "textBox1");

            // The first click enables textBox1 for editing and the second saves. Text that doesn't
            // decrypt is refused, so C009 is still read back.
            Shop.Call(form, "button4_Click", button4, EventArgs.Empty);
            Assert.True(textBox1.Enabled);
            textBox1.Text = "不是企业ID";
            Shop.Call(form, "button4_Click", button4, EventArgs.Empty);
            Assert.True(GetParamter.getPara());
            Assert.Equal("C009", Program.SY_SCOMPANYNO);

            long mark = Shop.Mark();
            int ended = Shop.Count(Program.MyLogP.LogString, "线程终止运行");
            Shop.Call(form, "button4_Click", button4, EventArgs.Empty);
            textBox1.Text = GetParamter.strEncrypt(Shop.Domain + "#C001#123456");
            // Saving a valid ID shows a message box and restarts the sync thread; its pass end is
            // awaited before the settings are read back.
            Shop.ClosingMessageBoxes(() => Shop.Call(form, "button4_Click", button4, EventArgs.Empty));
            Shop.WaitForThreadEnd(ended);

            // Cleared so that the assertions prove getPara reread the file.
            Program.SY_SCOMPANYNO = null;
            Assert.True(GetParamter.getPara());
            Assert.Equal(Shop.Domain, Program.SY_DOMAIN);
            Assert.Equal("C001", Program.SY_SCOMPANYNO);
            Assert.Equal("123456", Program.SY_PSD);
            Assert.Equal(Shop.DbServer, Program.DB_SERVER_IP);
            Assert.Contains("WBSLogin(sCompanyNo=C001, sPsd=123456)", Shop.CallsSince(mark));
        }

        // 系统配置 shows the database settings, saves them, and the client then uses them.
        [Fact]
        public void SystemConfiguration()
        {
            // The saved database address uses port 1, so the dialog's first text shows that old
            // value.
            Shop.Settings(Shop.Domain + "#C001#123456", "127.0.0.1,1#ELRERIX7_01");
            GetParamter.getPara();
            var set = new FormSet();
            var server = Shop.Field<TextBox>(set, "textBox1");
            Assert.Equal("127.0.0.1,1", server.Text);
            Assert.Equal("ELRERIX7_01", Shop.Field<TextBox>(set, "textBox2").Text);

            server.Text = Shop.DbServer;
            // Saving closes the dialog. Clearing DB_SERVER_IP then proves the new address came
            // from the file, and select 1 shows the client connects to it.
            Shop.ClosingMessageBoxes(() => Shop.Call(set, "button1_Click", null, EventArgs.Empty));
            Assert.True(set.IsDisposed);
            Program.DB_SERVER_IP = null;
            Assert.True(GetParamter.getPara());
            Assert.Equal(Shop.DbServer, Program.DB_SERVER_IP);
            Assert.Equal("C001", Program.SY_SCOMPANYNO);
            Assert.Equal(1, Shop.Query("select 1").Rows.Count);
        }
    }
}
