/*
 * Keeps a local SQL Server database and a remote web service in step, from a desktop window. On
 * load it reads the saved settings, points both web service proxies at the configured domain and
 * logs in. It then starts a background loop that uses a one-second counter to decide which jobs
 * run: pulling online orders into local tables, answering queued member, supplier, stock and
 * purchase commands, auditing purchase orders, pushing shipped orders and marking received ones. A
 * separate thread, started by the goods button, uploads local .jpg images, goods rows in batches
 * of 500 and top-level categories. Every request carries a cookie that AddCookie builds from the
 * company number, so AddCookie must run after a proxy's Url is set.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using WeiShopClient.Properties;
using WeiShopClient.weishop;
using System.IO;
using System.Net;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;

namespace WeiShopClient
{
    /// <summary>
    /// Main window that owns the sync threads. Its public fields are read and written both by the
    /// UI thread and by the background threads it starts.
    /// </summary>
    public class FormMain : Form
    {
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Button button3;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.Button button4;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.TextBox textBox4;
        private System.Windows.Forms.NotifyIcon notifyIcon1;

        /// <summary>
        /// Holds the settings form most recently opened by button2; each click replaces it with a
        /// new instance.
        /// </summary>
        public FormSet FS1;

        /// <summary>
        /// Native routine from GetPY.dll, taking an ANSI string pointer and an int selector.
        /// REGIST_VIP calls it with selector 3 and reads the same buffer back, so the routine works
        /// on the caller's memory in place.
        /// </summary>
        [DllImport("GetPY.dll", EntryPoint = "getpy", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern void getpy(IntPtr str, int sel);

        /// <summary>
        /// Designer container that owns notifyIcon1; Dispose releases it.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// 在获取图片发生变化时的上传
        /// </summary>
        public string IMGNAME = "";
        /// <summary>
        /// 商户号
        /// </summary>
        public string ShopID = "";

        public string INFROMATION = "";

        /// <summary>
        /// Counts clicks on button4. Odd counts enter edit mode and even counts save, so the button
        /// toggles between the two.
        /// </summary>
        public int PRESSTIMES = 0;

        /// <summary>
        /// Read by the sync loop once per pass. Setting it false makes the loop exit at its next
        /// check; IsTestLogin and the save path of button4 both clear it.
        /// </summary>
        public bool ISRUNING = true;


        /// <summary>
        /// Watermark for getOrderId: the app_date of the last shipped order already sent. It lives
        /// only in memory, so after a restart the first pass resends every qualifying order.
        /// </summary>
        public string SynchronizationTime = null;

        /// <summary>
        /// Proxy used by the sync loop, by image upload and by login checks. FormMain_Load sets its
        /// Url before any call is made.
        /// </summary>
        public WeiShopClient.weishop.WebService ws = new WeiShopClient.weishop.WebService();
        /// <summary>
        /// Second proxy, used only for goods and category uploads; it gets its Url in FormMain_Load
        /// together with ws.
        /// </summary>
        WeiShopClient.weishop.WebService UploadService = new WeiShopClient.weishop.WebService();


        /// <summary>
        /// 初始化窗体
        /// </summary>
        public FormMain()
        {
            // Single-instance check. It runs before InitializeComponent, so this process has no
            // main window yet and cannot match itself; any other process with a window whose name
            // contains "WeiShopClient" ends this one.
            Process[] ps = Process.GetProcesses(Environment.MachineName);
            for (int i = 0; i < ps.Length; i++)
            {
                Process p = ps[i];
                if (p.MainWindowHandle != IntPtr.Zero)
                {
                    if (p.ToString().IndexOf("WeiShopClient") >= 0)
                    {
                        MessageBox.Show("客户端已运行！");
                        Environment.Exit(0);
                    }
                }
            }
            // Controls must exist before the log handler is attached, because the handler writes
            // to textBox4.
            InitializeComponent();

            // Turns off the cross-thread control check. The worker threads then set button Enabled
            // states directly, while log text still goes through BeginInvoke.
            CheckForIllegalCrossThreadCalls = false;

            // Every change to the program log raises this event, which repaints the log box with
            // the full log text.
            Program.MyLogP.OntempChange += new Mylog.tempChange(Log_OntempChange);
        }

        /// <summary>
        /// Disposes the designer container, and with it the tray icon, before the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. button1 (order sync) is created hidden and only started from code. Load
        /// runs the startup sequence, and SizeChanged hides the window so that it lives in the
        /// tray.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMain));
            this.button1 = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.button3 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.textBox4 = new System.Windows.Forms.TextBox();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.button4 = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.SuspendLayout();
            // 
            // button1
            // 
            this.button1.Font = new System.Drawing.Font("微软雅黑", 13.5F, System.Drawing.FontStyle.Bold);
            this.button1.Location = new System.Drawing.Point(281, 20);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(130, 50);
            this.button1.TabIndex = 1;
            this.button1.Text = "同步订单";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Visible = false;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.button3);
            this.groupBox1.Controls.Add(this.button1);
            this.groupBox1.Controls.Add(this.button2);
            this.groupBox1.Location = new System.Drawing.Point(3, 385);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(528, 77);
            this.groupBox1.TabIndex = 3;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "操作";
            // 
            // button3
            // 
            this.button3.Font = new System.Drawing.Font("微软雅黑", 13.5F, System.Drawing.FontStyle.Bold);
            this.button3.Location = new System.Drawing.Point(9, 20);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(130, 50);
            this.button3.TabIndex = 3;
            this.button3.Text = "同步商品";
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new System.EventHandler(this.button3_Click);
            // 
            // button2
            // 
            this.button2.Font = new System.Drawing.Font("微软雅黑", 13.5F, System.Drawing.FontStyle.Bold);
            this.button2.Location = new System.Drawing.Point(145, 20);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(130, 50);
            this.button2.TabIndex = 2;
            this.button2.Text = "系统配置";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.textBox4);
            this.groupBox2.Location = new System.Drawing.Point(3, 72);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(528, 309);
            this.groupBox2.TabIndex = 4;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "日志信息";
            // 
            // textBox4
            // 
            this.textBox4.Location = new System.Drawing.Point(6, 20);
            this.textBox4.Multiline = true;
            this.textBox4.Name = "textBox4";
            this.textBox4.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.textBox4.Size = new System.Drawing.Size(510, 283);
            this.textBox4.TabIndex = 6;
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.button4);
            this.groupBox3.Controls.Add(this.label2);
            this.groupBox3.Controls.Add(this.textBox1);
            this.groupBox3.Location = new System.Drawing.Point(3, 0);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(528, 67);
            this.groupBox3.TabIndex = 5;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "用户信息";
            // 
            // button4
            // 
            this.button4.Font = new System.Drawing.Font("微软雅黑", 13.5F, System.Drawing.FontStyle.Bold);
            this.button4.Location = new System.Drawing.Point(378, 13);
            this.button4.Name = "button4";
            this.button4.Size = new System.Drawing.Size(130, 42);
            this.button4.TabIndex = 4;
            this.button4.Text = "修  改";
            this.button4.UseVisualStyleBackColor = true;
            this.button4.Click += new System.EventHandler(this.button4_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(4, 29);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(53, 12);
            this.label2.TabIndex = 4;
            this.label2.Text = "企业ID：";
            // 
            // textBox1
            // 
            this.textBox1.Location = new System.Drawing.Point(66, 25);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new System.Drawing.Size(306, 21);
            this.textBox1.TabIndex = 0;
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
            this.notifyIcon1.Text = "notifyIcon1";
            this.notifyIcon1.Visible = true;
            this.notifyIcon1.MouseClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon1_MouseClick);
            // 
            // FormMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(534, 469);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "FormMain";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "微商城客户端";
            this.Load += new System.EventHandler(this.FormMain_Load);
            this.SizeChanged += new System.EventHandler(this.FormMain_SizeChanged);
            this.groupBox1.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Can be raised from any thread. Off the UI thread, it re-posts itself with BeginInvoke
        /// and returns, so the text assignment below always runs on the UI thread.
        /// </summary>
        private void Log_OntempChange(Object sender, EventArgs e)
        {
            if (this.textBox4.InvokeRequired)
            {
                this.textBox4.BeginInvoke(new EventHandler(Log_OntempChange), sender, e);
                return;
            }
            // Replaces the whole text with the log's accumulated string rather than appending.
            this.textBox4.Text = Program.MyLogP.LogString;
        }


        /// <summary>
        /// 程序合适加载时的初始化方法
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FormMain_Load(object sender, EventArgs e)
        {
            // Keeps the window above others. Load also runs again after button4 saves, and this
            // line is repeated then.
            this.TopMost = true;

            try
            {
                this.textBox1.Enabled = false;
                string path = Application.StartupPath;
                // Makes relative paths in this process resolve against the application folder. The
                // image folder is then built as an absolute path under it.
                Directory.SetCurrentDirectory(path);
                Program.SY_PATH = path + "\\image";
                Program.MyLogP.WriteLog(0, " 本地图片路径：" + Program.SY_PATH);


                // Reads the saved settings into Program's static fields. On failure every action
                // button is disabled and nothing else starts until the settings are fixed and the
                // program restarted.
                bool isok = GetParamter.getPara();
                if (!isok)
                {
                    this.button1.Enabled = false;
                    this.button2.Enabled = false;
                    this.button3.Enabled = false;
                    Program.MyLogP.WriteLog(0, " 读取到配置信息有误！请先设置参数！");
                    return;
                }

                // Both proxies use the same endpoint. This must happen before AddCookie, which
                // reads the host from the Url.
                ws.Url = "http://" + Program.SY_DOMAIN + "/WebService/WebService.asmx";
                UploadService.Url = "http://" + Program.SY_DOMAIN + "/WebService/WebService.asmx";



                // When any of the server, database name or user setting is null, the database
                // name, user, password and table fall back to fixed values. The server address
                // keeps whatever was read.
                AddCookie(ref ws);

                // 添加数据库参数验证
                if (Program.DB_SERVER_IP == null || Program.DB_DBNAME == null || Program.DB_DBUSER == null)
                {
                    Program.MyLogP.WriteLog(0, " 读取到数据库配置信息有误！使用系统默认数据库！");
                    Program.DB_DBNAME = "ELRERIX7_01";
                    Program.DB_DBUSER = "sa";
                    Program.DB_DBPASSWORD = "";
                    Program.DB_TABLE_NAME = "u_goods_msg";
                }

                // textBox1 shows the encrypted "domain#company#password" triple. button4 later
                // decrypts it and splits it on '#', so the order of the three parts must match.
                string psd = Program.SY_DOMAIN + "#" + Program.SY_SCOMPANYNO + "#" + Program.SY_PSD;
                this.textBox1.Text = GetParamter.strEncrypt(psd);
                ShopID = Program.SY_SCOMPANYNO;

                Program.MyLogP.WriteLog(0, " 数据库 地址：" + Program.DB_SERVER_IP);
                Program.MyLogP.WriteLog(0, " 数据库 名称：" + Program.DB_DBNAME);
                Program.MyLogP.WriteLog(0, " 数据库 用户名：" + Program.DB_DBUSER);

                // The goods table is forced to u_goods_msg whatever the settings say, so the goods
                // upload queries always read that table.
                Program.DB_TABLE_NAME = "u_goods_msg";


                // The credentials must be accepted first. A failed login disables the buttons and
                // leaves the sync loop unstarted.
                bool isLogin = ws.WBSLogin(Program.SY_SCOMPANYNO, Program.SY_PSD);
                if (!isLogin)
                {
                    Program.MyLogP.WriteLog(0, " 商户ID、密码错误！连接终止！");
                    this.button1.Enabled = false;
                    this.button2.Enabled = false;
                    this.button3.Enabled = false;
                    return;
                }

                // Second check that passes the host name. By its log message, a false result means
                // the company ID is already in use, and startup stops.
                bool isoneLogin = ws.WBSChackLogin(Program.SY_SCOMPANYNO, Program.SY_PSD, Dns.GetHostName());
                if (!isoneLogin)
                {
                    Program.MyLogP.WriteLog(0, " 该企业ID 正在使用中！链接终止！");
                    this.button1.Enabled = false;
                    this.button2.Enabled = false;
                    this.button3.Enabled = false;
                    return;
                }
                // Starts the order sync thread directly, since button1 is hidden. Only after this
                // are the config and goods buttons enabled.
                button1_Click(null, null);
                this.button2.Enabled = true;
                this.button3.Enabled = true;

            }
            catch (Exception ex)
            {
                // Any exception during startup, such as a network failure on login, ends up here
                // and leaves all buttons disabled.
                Program.MyLogP.WriteLog(0, " 初始化错误！" + ex.Message);
                this.button1.Enabled = false;
                this.button2.Enabled = false;
                this.button3.Enabled = false;
            }

        }

        /// <summary>
        /// 菜单栏打开参数配置菜单
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void button2_Click(object sender, EventArgs e)
        {
            // Each click opens a new settings window; earlier ones stay open.
            FS1 = new FormSet();
            FS1.Show();
        }

        /// <summary>
        /// 开启同步订单线程向服务器发送get请求
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void button1_Click(object sender, EventArgs e)
        {
            // The sync loop runs on a background STA thread, so it cannot keep the process alive
            // after the window closes. Calling this again starts a second loop.
            Thread thread = new Thread(new ThreadStart(CrossThreadSynch));
            thread.IsBackground = true;
            thread.ApartmentState = ApartmentState.STA;
            thread.Start();
            this.button1.Enabled = false;
        }

        /// <summary>
        /// 开启上传数据
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void button3_Click(object sender, EventArgs e)
        {
            // Runs the upload on its own thread. The config, goods and edit buttons stay disabled
            // until CrossThreadUploadData re-enables them at its end.
            Thread thread = new Thread(new ThreadStart(CrossThreadUploadData));
            thread.IsBackground = true;
            thread.ApartmentState = ApartmentState.STA;
            thread.Start();
            this.button4.Enabled = false;
            this.button3.Enabled = false;
            this.button2.Enabled = false;
        }


        private void CrossThreadUploadImg()
        {
            uploadImg();
        }

        /// <summary>
        /// 上传数据数据线程
        /// </summary>
        private void CrossThreadUploadData()
        {
            // Uploads images, then goods, then categories, in that order. Any exception stops the
            // remaining steps but still falls through to re-enable the buttons.
            SqlConnection con = new SqlConnection();
            try
            {
                // Images go up before the goods rows. ForamtJosn builds image paths from the same
                // folder, so rows point at files that have already been sent.
                uploadImg();

                string CMD = "";
                string RETURN_CODE = "";


                con = dbClass.dbConnect("", ref CMD);

                // Selects goods whose display_flag is neither 0 nor 4 and whose eshop_integral,
                // with null read as 0, starts with the character '0'. For example 0 passes, 12 is
                // excluded and null becomes 0 and passes.
                SqlDataAdapter adapter = new SqlDataAdapter("select * from " + Program.DB_TABLE_NAME + " where display_flag<>0 and display_flag<>4 and left(cast(isnull(eshop_integral,0) as varchar(20)),1) = '0'", con); 


                // Fill would open a closed connection itself; here the connection is opened and
                // closed explicitly around the count query.
                if (con.State == ConnectionState.Closed) con.Open();
                DataSet dsTemp = new DataSet();
                adapter.Fill(dsTemp);
                con.Close();
                int mainRow = dsTemp.Tables[0].Rows.Count;
                // Up to 500 rows go in one call. For example, 320 rows are formatted and sent once
                // with the flag "1".
                if (mainRow <= 500)
                {
                    // Adds the vc_showImgs and text_detail columns to each row before it is sent.
                    dsTemp = ForamtJosn(dsTemp);
                    Program.MyLogP.WriteLog(0, " 共计" + mainRow + "条商品数据，数据上传中！请稍等。。。");
                    AddCookie(ref UploadService);
                    RETURN_CODE = UploadService.UpData(dsTemp, "1");
                    Program.MyLogP.WriteLog(0, " 商品返回信息：" + RETURN_CODE);
                }
                else
                {
                    Program.MyLogP.WriteLog(0, "数据量过大，分步上传中。。。");
                    // Page count is the row count divided by 500, rounded up. For 1234 rows, 1234
                    // % 500 = 234, so page = 2 + 1 = 3. For exactly 1000 rows page = 2.
                    int page = 0;
                    if(mainRow%500==0)
                    {
                        page = mainRow / 500;
                    }
                    else
                    {
                        page = mainRow / 500 + 1;
                    }
                    for(int i=0;i<page;i++)
                    {
                        int j = 500 * i;
                        // Page i skips the first j = 500 * i item_no values of the same filtered
                        // set and takes the next 500. With 1234 rows, i = 2 skips 1000 and returns
                        // the last 234.
                        string sqlText = "select top 500 * from (select * from " + Program.DB_TABLE_NAME + " where  display_flag<>0 and display_flag<>4 and left(cast(isnull(eshop_integral,0) as varchar(20)),1) = '0')table_a where  item_no not in (select top " + j + " item_no from (select * from " + Program.DB_TABLE_NAME + " where  display_flag<>0 and display_flag<>4 and left(cast(isnull(eshop_integral,0) as varchar(20)),1) = '0')table_b)";
                        SqlDataAdapter adap = new SqlDataAdapter(sqlText, con);

                        con.Open();
                        DataSet dss = new DataSet();
                        adap.Fill(dss);
                        con.Close();
                        dss = ForamtJosn(dss);

                        // The last page's log uses the real row total as its upper bound. For 1234
                        // rows it reads 1001 to 1234 instead of 1001 to 1500.
                        if (i == (page-1))
                        {
                            Program.MyLogP.WriteLog(0, "上传" + (500 * i + 1) + "到" + mainRow + "商品数据，数据上传中！请稍等。。。");
                        }
                        else
                        {
                            Program.MyLogP.WriteLog(0, "上传" + (500 * i + 1) + "到" + (500 * (i + 1)) + "商品数据，数据上传中！请稍等。。。");
                        }
                    
                        // Only the first batch passes "1" as the second argument; every later
                        // batch passes an empty string. The cookie is rebuilt before each call.
                        if (i == 0)
                        {
                            AddCookie(ref UploadService);
                            RETURN_CODE = UploadService.UpData(dss, "1");
                        }
                        else
                        {
                            AddCookie(ref UploadService);
                            RETURN_CODE = UploadService.UpData(dss, "");
                        }
                        Program.MyLogP.WriteLog(0, "商品返回信息：" + RETURN_CODE);
                    
                    }
                }
                // After the goods, top-level categories are sent: rows whose item_class is two
                // characters long, excluding '0'.
                DataSet dss1 = new DataSet();
                // class_name is indented by (len(item_class) - 2) * 2 spaces. With the length
                // filter below that is always zero spaces for the rows selected here.
                string strsql = "SELECT class_name = space((len(item_class) - 2) * 2) + class_name,item_class,class_data,sale_price_rate,vip_price_rate,pf_price_rate,price_type FROM u_goods_class WHERE item_class <> '0' AND len ( item_class ) =( 0 + 2 ) ORDER BY item_class ASC";
                // A fresh connection from dbConnect; Fill opens and closes it.
                adapter = new SqlDataAdapter(strsql, dbClass.dbConnect("", ref CMD));
                adapter.Fill(dss1);
                //引用webserice 将dataset数据传给web服务器
                Program.MyLogP.WriteLog(0, " 共计" + dss1.Tables[0].Rows.Count + "条分类数据，数据上传中！请稍等。。。");
                // UploadService still holds the cookie set before the last goods call, so no new
                // AddCookie is needed here.
                RETURN_CODE = UploadService.UpTypeData(dss1);
                Program.MyLogP.WriteLog(0, " 分类返回信息：" + RETURN_CODE);
            }
            catch (Exception ex)
            {
                // The catch closes the goods connection. The category connection, if reached, was
                // closed by Fill.
                con.Close();
                Program.MyLogP.WriteLog(0, " 上传数据出错：" + ex.Message);
            }


            // Re-enables the buttons disabled in button3_Click whether or not the upload
            // succeeded.
            this.button4.Enabled = true;
            this.button3.Enabled = true;
            this.button2.Enabled = true;
        }

        /// <summary>
        /// Sends every .jpg in the image folder through ws, one call per file. The folder is
        /// created when missing, so an empty or new folder uploads nothing.
        /// </summary>
        private void uploadImg()
        {
            AddCookie(ref ws);
            // 上传图片------------------------
            string path = Program.SY_PATH;
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            // Only the top level of the folder is scanned; subfolders are ignored.
            string[] files = Directory.GetFiles(path, "*.jpg");
            string fileName = "";

            Program.MyLogP.WriteLog(0, " 总共：" + files.Length + "张图片");
            foreach (var itemFiles in files)
            {
                // The server-side name is ShopID, a backslash, then the bare file name. For
                // example c:\app\image\123_1.jpg with ShopID 88 is sent as 88\123_1.jpg.
                string[] strpath = itemFiles.Split('\\', '/');
                fileName = this.ShopID + "\\" + strpath[strpath.Length - 1];

                // Each file is read fully into a byte array sized from FileInfo.Length, so memory
                // use grows with the largest image.
                FileInfo f = new FileInfo(itemFiles);
                byte[] barray = new byte[f.Length];
                using (FileStream fs = f.OpenRead())
                {
                    fs.Read(barray, 0, Convert.ToInt32(f.Length));
                }
                // The server's reply string is logged as is; a failed file does not stop the loop.
                string isSucceed = ws.UpLoadImg(barray, fileName);

                Program.MyLogP.WriteLog(0, " "+isSucceed);
            }
        }

        /// <summary>
        /// 转换DataSet格式
        /// </summary>
        /// <param name="ds"></param>
        /// <returns></returns>        
        private string ForamtJosnVIP(DataSet ds)
        {

            // Builds the reply for QUERY_VIP by hand-concatenating JSON text. Values are inserted
            // without escaping, so a quote inside a field would break the result.
            string josnString = "";
            string vip_no = "";
            StringBuilder Str = new StringBuilder();
            // Each row opens a "{" and appends its member fields. vip_bytxt1 is sent under the key
            // weixin_id, the same column QUERY_VIP searches on.
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                // vip_no keeps the last row's value, and only that member's balances are queried
                // below.
                vip_no = dr["vip_no"].ToString();
                Str.Append("{");

                Str.Append("\"vip_no\":\"" + dr["vip_no"].ToString() + "\",");
                Str.Append("\"vip_name\":\"" + dr["vip_name"].ToString() + "\",");
                Str.Append("\"vip_sex\":\"" + dr["vip_sex"].ToString() + "\",");
                Str.Append("\"vip_mobil1\":\"" + dr["vip_mobil1"].ToString() + "\",");
                Str.Append("\"vip_address\":\"" + dr["vip_address"].ToString() + "\",");
                Str.Append("\"vip_pwd\":\"" + dr["vip_pwd"].ToString() + "\",");
                Str.Append("\"weixin_id\":\"" + dr["vip_bytxt1"].ToString() + "\",");
                Str.Append("\"vip_start_date\":\"" + dr["vip_start_date"].ToString() + "\",");
                Str.Append("\"vip_end_date\":\"" + dr["vip_end_date"].ToString() + "\",");
            }
            //会员折扣
            josnString = "";

            // The five sums split u_mem_money by money_type '4', '2', '1', '3' and '5' into d_ye,
            // d_zsye, d_flye, d_lqye and d_hyjf. The outer SELECT has no FROM, so it always
            // returns exactly one row, with empty values where no money rows exist.
            SqlDataAdapter adapter = new SqlDataAdapter(@"
            SELECT 
            d_ye = (select sum(value_amt - use_amt)  FROM u_mem_money WHERE money_type ='4' And vip_no=@vip_no ),
            d_zsye = (select sum(value_amt - use_amt)  FROM u_mem_money WHERE money_type ='2' And vip_no=@vip_no ),
            d_flye = (select sum(value_amt - use_amt)  FROM u_mem_money WHERE money_type ='1' And vip_no=@vip_no ),
            d_lqye = (select sum(value_amt - use_amt)  FROM u_mem_money WHERE money_type ='3' And vip_no=@vip_no ),
            d_hyjf = (select sum(value_amt - use_amt)  FROM u_mem_money WHERE money_type ='5' And vip_no=@vip_no )
            ", dbClass.dbConnect("", ref josnString));
            adapter.SelectCommand.Parameters.AddWithValue("@vip_no", vip_no);

            DataSet dr_MO = new DataSet();
            adapter.Fill(dr_MO);
            // Adds the five balance fields after the member fields, each with a trailing comma.
            foreach (DataRow dr in dr_MO.Tables[0].Rows)
            {
                Str.Append("\"d_ye\":\"" + dr["d_ye"].ToString() + "\",");
                Str.Append("\"d_zsye\":\"" + dr["d_zsye"].ToString() + "\",");
                Str.Append("\"d_flye\":\"" + dr["d_flye"].ToString() + "\",");
                Str.Append("\"d_lqye\":\"" + dr["d_lqye"].ToString() + "\",");
                Str.Append("\"d_hyjf\":\"" + dr["d_hyjf"].ToString() + "\",");
            }

            // Replace with startIndex Length - 1 and count 1 removes a comma only when it is the
            // last character, which drops the trailing separator before the closing brace.
            Str = Str.Replace(",", "", Str.Length - 1, 1);

            Str.Append("}");

            josnString = Str.ToString();

            return josnString;

        }
        /// <summary>
        /// 转换DataSet格式
        /// </summary>
        /// <param name="ds"></param>
        /// <returns></returns>        
        private string ForamtJosnSupplier(DataSet ds)
        {

            // Builds the supplier reply. The supplier number and name are sent under the keys
            // vip_no and vip_name, so the receiver reads them as it reads member fields.
            string josnString = "";
            StringBuilder Str = new StringBuilder();
            // The caller only invokes this when the set has at least one row. With no rows, Length
            // - 1 would be -1 in the Replace below.
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                Str.Append("{");

                Str.Append("\"vip_no\":\"" + dr["sup_no"].ToString() + "\",");
                Str.Append("\"vip_name\":\"" + dr["sup_name"].ToString() + "\",");
                
            }

            // Removes the trailing comma left by the last field, as in ForamtJosnVIP.
            Str = Str.Replace(",", "", Str.Length - 1, 1);

            Str.Append("}");

            josnString = Str.ToString();

            return josnString;

        }

        /// <summary>
        /// Adds two string columns to every goods row: vc_showImgs, the main image path, and
        /// text_detail, a JSON-like block of extra images and certificate fields. It returns the
        /// same DataSet, modified in place.
        /// </summary>
        private DataSet ForamtJosn(DataSet ds)
        {
            //遍历指定文件夹下的所有后缀名为.jpg的文件   
            string path = Program.SY_PATH;
            bool is_exists = Directory.Exists(path);
            if (!is_exists)
            {
                Directory.CreateDirectory(path);
            }
            // Scans the same image folder that uploadImg sends, so the paths computed here refer
            // to files named ShopID\file on the server.
            String[] gifpath = Directory.GetFiles(path, "*.jpg");
            string fileName = "";
            string barCode = ShopID == null ? "" : ShopID;
            string IMGPATH = "";
            // Cleared on every call, so IMGNAME only ever reflects the current folder contents.
            IMGNAME = "";
            // File names are taken after the last backslash and recorded as "/upload/name,". The
            // "/" prefix is what the per-row regex anchors on.
            foreach (var item in gifpath)
            {
                string[] strpath = item.Split('\\');
                fileName = strpath[strpath.Length - 1];
                IMGPATH = "/upload/" + fileName;
                IMGNAME += IMGPATH + ",";
            }

            // Both columns are added before the row loop. Calling this twice on the same DataSet
            // would fail on duplicate column names.
            ds.Tables[0].Columns.Add("vc_showImgs", Type.GetType("System.String"));
            ds.Tables[0].Columns.Add("text_detail", Type.GetType("System.String"));
            //遍历DataSet数据，将相应数据转为json结构
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                // The lookbehind requires "/barcode_" right before the match, then takes one
                // character plus any digits. For barcode 123, "/upload/123_12.jpg" yields "12",
                // while "/upload/0123_1.jpg" does not match because of the slash.
                Regex r = new Regex("(?<=/" + Regex.Escape(dr["item_barcode"].ToString()) + "_).\\d*");
                var results = r.Matches(IMGNAME);
                int num = -1;
                // Default main image, kept when no file matches this row's barcode.
                string str = "/mall/imgs/nophoto.jpg";
                string str2 = "";
                StringBuilder Str = new StringBuilder();
                Str.Append("{");
                Str.Append("Detail:[");
                // Image URLs are built as /upload/ShopID/barcode_suffix.jpg, the same layout
                // uploadImg uses on the server.
                barCode = "/upload/" + ShopID;
                foreach (Match item in results)
                {
                    num++;
                    // The first match becomes the main image. For matches "1" and "2" on barcode
                    // 123 with ShopID 88, vc_showImgs is /upload/88/123_1.jpg.
                    if (num == 0)
                    {
                        if (item.Value == null)
                        {

                            str = "/upload/default.jpg";
                        }
                        else
                        {
                            str = barCode + "/" + dr["item_barcode"].ToString() + "_" + item.Value + ".jpg";
                        }
                    }
                    // Every later match goes into Detail as a {"path":...} entry, so a single
                    // image produces no path entries.
                    if (num != 0)
                    {

                        if (item.Value == null)
                        {
                            str2 = "/upload/default.jpg";
                        }
                        else
                        {
                            str2 = barCode + "/" + dr["item_barcode"].ToString() + "_" + item.Value + ".jpg";
                        }
                        Str.Append("{\"path\":\"" + str2 + "\"},");
                    }
                }

                // Eight certificate and spare-text fields always follow the image entries, each as
                // its own one-key object, so the Detail array always ends with a comma that is
                // trimmed below.
                Str.Append("{\"item_qa_cert\":\"" + dr["item_qa_cert"].ToString() + "\"},");
                Str.Append("{\"item_qs_cert\":\"" + dr["item_qs_cert"].ToString() + "\"},");
                Str.Append("{\"item_inlet_cert\":\"" + dr["item_inlet_cert"].ToString() + "\"},");
                Str.Append("{\"item_qi_rep\":\"" + dr["item_qi_rep"].ToString() + "\"},");
                Str.Append("{\"item_pzwh\":\"" + dr["item_pzwh"].ToString() + "\"},");
                Str.Append("{\"item_bytxt1\":\"" + dr["item_bytxt1"].ToString() + "\"},");
                Str.Append("{\"item_bytxt2\":\"" + dr["item_bytxt2"].ToString() + "\"},");
                Str.Append("{\"item_bytxt3\":\"" + dr["item_bytxt3"].ToString() + "\"},");

                // Removes the final comma so that the block reads {Detail:[...]}. Its key is
                // written without quotes.
                Str = Str.Replace(",", "", Str.Length - 1, 1);
                Str.Append("]");
                Str.Append("}");
                dr["vc_showImgs"] = str;
                dr["text_detail"] = Str.ToString();
            }
            return ds;
        }

        /// <summary>
        /// 添加Cookie方法，用于向服务器发送用户信息
        /// </summary>
        /// <param name="service"></param>
        public void AddCookie(ref WebService service)
        {
            // Builds a new cookie container on each call, holding a single userinfo cookie, and
            // replaces the proxy's container. Earlier cookies are therefore not kept.
            CookieContainer TheCookie = new CookieContainer();
            // new Uri throws when Url is empty or relative, so this must run after FormMain_Load
            // has set the endpoint.
            string uri = new Uri(service.Url).Host;

            // The cookie value carries the company number and a fixed sysInfo=100.
            string cookiestr = "sCompanyNo=" + Program.SY_SCOMPANYNO + "&sysInfo=100";
            Cookie cookie = new Cookie("userinfo", cookiestr, "/", uri);
            // The expiry is 9999 minutes from now, so a long-running process keeps sending a valid
            // cookie as long as each call is preceded by AddCookie.
            cookie.Expires = System.DateTime.Now.AddMinutes(9999);
            TheCookie.Add(cookie);
            service.CookieContainer = TheCookie;
        }

        /// <summary>
        /// Restores the window from the tray. Raising WindowState from minimized fires SizeChanged,
        /// whose handler hides the window again, so the sequence is repeated with the state already
        /// Normal.
        /// </summary>
        private void notifyIcon1_MouseClick(object sender, MouseEventArgs e)
        {
            this.Visible = true;
            this.WindowState = FormWindowState.Normal;
            this.BringToFront();
            this.Activate();
            this.Visible = true;
            this.WindowState = FormWindowState.Normal;
            this.BringToFront();
            this.Activate();
        }

        /// <summary>
        /// Any size change hides the window, including minimizing, which leaves only the tray icon
        /// to bring it back.
        /// </summary>
        private void FormMain_SizeChanged(object sender, EventArgs e)
        {
            this.Visible = false;
        }

        /// <summary>
        /// Toggles textBox1 between editing and saving. The first click unlocks it and disables
        /// config and upload; the second decrypts it and, if there are three parts, stores them and
        /// reruns startup.
        /// </summary>
        private void button4_Click(object sender, EventArgs e)
        {
            PRESSTIMES++;
            // Even counts mean save. For example, the first click (1) enters edit mode and the
            // second (2) saves.
            if (PRESSTIMES % 2 == 0)
            {
                this.button4.Text = "修  改";
                this.textBox1.Enabled = false;
                // The text must decrypt to "domain#company#password". Fewer than three parts skips
                // saving silently, but the box is still locked again.
                string uncryString = GetParamter.strUncrypt(this.textBox1.Text);
                string[] strparts = uncryString.Split('#');
                if (strparts.Length >= 3)
                {
                    string str1 = GetParamter.strEncrypt(strparts[0]);
                    string str2 = GetParamter.strEncrypt(strparts[1]);
                    string str3 = GetParamter.strEncrypt(strparts[2]);

                    // Each part is encrypted on its own before being stored; the last two settings
                    // are passed as empty strings.
                    GetParamter.setPara(str1, str2, str3, "", "");

                    // ISRUNING stays false through the one-second sleep and the reload. The old
                    // sync loop, which checks it once per pass, can leave in that window;
                    // FormMain_Load then starts a new loop.
                    this.ISRUNING = false;

                    MessageBox.Show("保存成功！");
                    Thread.Sleep(1000);
                    FormMain_Load(null, null);
                    this.ISRUNING = true;
                }
            }
            else
            {
                // Entering edit mode also disables config and upload until the save path reruns
                // FormMain_Load, which enables them again on success.
                this.button4.Text = "保  存";
                this.textBox1.Enabled = true;
                this.button2.Enabled = false;
                this.button3.Enabled = false;
            }
        }

        private void CrossThreadTest()
        {
            AddCookie(ref ws);
            string str = "";
            for (int i = 0; i < 300; i++)
            {
                str = ws.OutInformation();
                Program.MyLogP.WriteLog(0, " 内部信息：" + str);
                Thread.Sleep(10);
            }
        }


        /// <summary>
        /// Endless sync loop, one pass per second, whose counter i picks the jobs. Orders run every
        /// 5 passes, member commands every 3, purchase audit, shipped and received orders every 10,
        /// login keep-alive every 20 and the test-user check every 30.
        /// </summary>
        private void CrossThreadSynch()
        {
            Program.MyLogP.WriteLog(0, " 企业编号："+ Program.SY_SCOMPANYNO);
            Program.MyLogP.WriteLog(0, " WebService登陆成功！开始运行。。。");
            // i starts at 0, and 0 is a multiple of every divisor, so the first pass runs every
            // job once.
            long i = 0;
            while(true)
            {
                // Each job catches its own exceptions except IsTestLogin, so a failing job does
                // not end the loop.
                if (i % 5 == 0)
                {
                    ThreadSynch();
                }

                if (i % 3 == 0)
                {
                    ThreadSynchVIP();
                }

                if(i%10==0)
                {
                    ThreadSynchStock();
                    //同步已发货的订单
                    getOrderId();
                    //同步已收货的订单
                    SynchOrderStatus();
                }
                // The stop flag is checked only here, after the order jobs and before the
                // keep-alive and test checks. When IsTestLogin clears it, the loop ends at the
                // next pass.
                if (!ISRUNING)
                {
                    break;
                }

                // The keep-alive and the test-user check run only if the pass did not stop above.
                if(i%20==0)
                {
                    ThreadTrime();
                }

                if(i%30==0)
                {
                    IsTestLogin();
                }

                // A pass takes one second plus the time the jobs take, so the intervals are counts
                // of passes, not exact seconds.
                Thread.Sleep(1000);                
                // Wraps the counter. At i = 10000 all jobs run, then i becomes 1 and the increment
                // makes it 2, so the next multiples are 3, 5 and so on.
                if (i >= 10000)
                {
                    i = 1;
                }
                i++;
            }
            Program.MyLogP.WriteLog(0, " 线程终止运行！");
        }

        /// <summary>
        /// 获取线上订单
        /// </summary>
        private void ThreadSynch()
        {
            // Pulls new online orders and their detail rows and writes each as a local sales order
            // numbered SS00 + yyMMdd + four digits. It then confirms the fully written orders to
            // the server.
            try
            {
                DataSet ds = new DataSet();
                DataSet ds_rows = new DataSet();
                AddCookie(ref ws);
                // ds holds the order headers. ds_rows holds one table per order, named after the
                // order's vc_id.
                ws.SynchOrder(ref ds, ref ds_rows);

                int SheetFlow = 1;
                long returnValue = 1;
                long returnValueFile = -1;


                if (ds.Tables[0].Rows.Count > 0)
                {
                    Program.MyLogP.WriteLog(0, " 线上新增订单" + ds.Tables[0].Rows.Count + "条");
                }
                foreach (DataRow mrow in ds.Tables[0].Rows)//vc_id
                {
                    // The daily counter lives in u_xt_mode_flow under module SS and today's
                    // yyMMdd. It is read and bumped once per order.
                    string thisTime = DateTime.Now.ToString("yyMMdd");
                    string strSQL = "SELECT sheet_value FROM u_xt_mode_flow Where module_code ='SS' And sheet_date ='" + thisTime + "' ";
                    DataTable dtflow = null;
                    string cmdText = dbClass.dbGetQuery(Program.DB_DBNAME, strSQL, ref dtflow);
                    string flowTemp = "";
                    // Takes the stored value plus 1. When today has no row yet, flowTemp stays
                    // empty and a row with value 1 is inserted instead.
                    foreach (DataRow item in dtflow.Rows)
                    {
                        flowTemp = (int.Parse(item[0].ToString()) + 1).ToString();
                    }
                    if (flowTemp == "")
                    {
                        strSQL = "INSERT INTO u_xt_mode_flow ( module_code , sheet_date , sheet_value ) Values ( 'SS' ,'" + thisTime + "', 1 ) ";
                        flowTemp = "1";
                    }
                    else
                    {
                        strSQL = "update u_xt_mode_flow SET sheet_value =" + flowTemp + " Where module_code ='SS' And sheet_date ='" + thisTime + "' ";
                    }
                    cmdText = dbClass.dbExecuteSql(Program.DB_DBNAME, strSQL);

                    // The sequence is left-padded to four digits, so 7 becomes "0007". Values past
                    // 9999 are not truncated and give a longer number.
                    flowTemp = flowTemp.PadLeft(4, '0');


                    // For example, the third order of the day becomes "SS00" + the six-digit date
                    // + "0003".
                    string newtime = "SS00" + thisTime + flowTemp;//生成的新单号
                    // MainAdd returning 1 means the header was inserted; the detail rows are
                    // written whether or not it returned 1.
                    returnValue = dbControl.MainAdd(mrow, newtime);//返回值为1代表插入成功
                    if (returnValue == 1)
                    {
                        Program.MyLogP.WriteLog(0, " 同步订单号：" + mrow["vc_id"].ToString());
                    }
                    // DataTableCollection returns null for an unknown name, so an order without a
                    // detail table skips the detail, approval and rollback steps entirely.
                    if (ds_rows.Tables[mrow["vc_id"].ToString()] != null)
                    {
                        if (ds_rows.Tables[mrow["vc_id"].ToString()].Rows.Count > 0)
                        {
                            // Both counters start at 1. Each detail row advances SheetFlow and
                            // each success (EmunAdd returning 0) advances returnValueFile, so they
                            // stay equal only when every row succeeded.
                            SheetFlow = 1;
                            returnValueFile = 1;
                            foreach (DataRow row in ds_rows.Tables[mrow["vc_id"].ToString()].Rows)
                            {
                                // SheetFlow doubles as the line number of the detail row, starting
                                // at 1.
                                if (dbControl.EmunAdd(row, SheetFlow, newtime) == 0)
                                {
                                    Program.MyLogP.WriteLog(0, " 同步订单明细号：" + mrow["vc_id"].ToString() + " " + SheetFlow);
                                    returnValueFile++;
                                }
                                SheetFlow++;
                            }

                            // For example, 3 rows with 2 successes leave SheetFlow = 4 and
                            // returnValueFile = 3, so the order is rolled back; 3 of 3 gives 4 and
                            // 4, so it is approved.
                            if (returnValueFile == SheetFlow)
                            {
                                Program.MyLogP.WriteLog(0, " 审核订单细号：" + mrow["vc_id"].ToString());
                                // Only a fully written order is approved locally and reported back
                                // with SynchOrderOK, which marks it as synced on the server.
                                dbControl.UpdateOrderMain(newtime);
                                
                                if (ws.SynchOrderOK(mrow["vc_id"].ToString()))
                                {
                                    Program.MyLogP.WriteLog(0, " 线上同步标志位修改成功！" + mrow["vc_id"].ToString());
                                }
                            }
                            else
                            {
                                // A partial write deletes both the header and the details for the
                                // new number. The counter already used for it is not given back.
                                Program.MyLogP.WriteLog(0, " <--回滚<--" + mrow["vc_id"].ToString());
                                dbControl.DeleteOrderMain(newtime);
                                dbControl.DeleteOrderEnum(newtime);
                            }
                        }
                    }
                    // The local number is sent to the server for every order, including ones just
                    // rolled back.
                    ws.UpdateOrderID(newtime, mrow["vc_id"].ToString());


                }
            }
            catch (Exception ee)
            {
                Program.MyLogP.WriteLog(0, " 同步线上订单出错：" + ee.Message);
            }
        }


        /// <summary>
        /// 线程执行会员微信接口部分
        /// </summary>
        private void ThreadSynchVIP()
        {
            // Fetches queued commands from the server and handles each row by substring tests on
            // vc_cmd; every handler replies through SynchVIPAccept with the row's vc_GUID. The
            // tests are separate ifs, so a command containing two keywords runs both handlers.
            try
            {
                DataSet ds = new DataSet();
                AddCookie(ref ws);
                // The outer catch wraps the whole loop, so an exception in any command, such as a
                // bad JSON field or amount, ends the rest of this batch until the next pass.
                ws.SynchVIP(ref ds);

                if (ds != null)
                {
                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        //遍历vc_Cmd指令
                        foreach (DataRow mrow in ds.Tables[0].Rows)
                        {
                            
                            //登陆处理
                            if (mrow["vc_cmd"].ToString().IndexOf("LOGIN_SUPPLIER") >= 0)
                            {
                                Program.MyLogP.WriteLog(0, " 供应商登陆");
                                // The payload is a JSON object with weixin, user and password. A
                                // missing key makes the cast or ToString throw, which ends the
                                // batch.
                                JObject vipForm = (JObject)JsonConvert.DeserializeObject(mrow["vc_send"].ToString());
                                string weixinid = ((JValue)vipForm["weixin"]).ToString();//微信ID
                                string username = ((JValue)vipForm["user"]).ToString();//手机号码
                                string passwordmd5 = ((JValue)vipForm["password"]).ToString();//密码
                                string cmdText = "";

                                SqlConnection MyConnectionSup = new SqlConnection();
                                MyConnectionSup = dbClass.dbConnect("", ref cmdText);

                                // Matches a supplier by sup_no and sup_pwd, both passed as
                                // parameters.
                                SqlDataAdapter sqlDataAdapterSup = new SqlDataAdapter("select * from u_supply_msg where sup_no=@sup_no and sup_pwd=@sup_pwd", MyConnectionSup);
                                sqlDataAdapterSup.SelectCommand.Parameters.AddWithValue("@sup_no", username);
                                sqlDataAdapterSup.SelectCommand.Parameters.AddWithValue("@sup_pwd", passwordmd5);
                                DataSet dataSetSup = new DataSet();
                                sqlDataAdapterSup.Fill(dataSetSup);

                                if (dataSetSup.Tables[0].Rows.Count > 0)
                                {
                                    // On a match, the sender's weixin ID is stored in sup_user,
                                    // which is the column QUERY_SUPPLIER searches on.
                                    foreach (DataRow row in dataSetSup.Tables[0].Rows)
                                    {
                                        //修改微信号
                                        string strSql = "update u_supply_msg SET sup_user ='" + weixinid.Replace("'", "''") + "' Where sup_no ='" + username.Replace("'", "''") + "'";
                                        cmdText = dbClass.dbExecuteSql(Program.DB_DBNAME, strSql);
                                        Program.MyLogP.WriteLog(0, " 供应商登陆-->" + row["sup_no"].ToString());
                                        //反馈
                                        string feedback = ForamtJosnSupplier(dataSetSup);
                                        // One reply is sent per matching row, each carrying the
                                        // whole result set.
                                        ws.SynchVIPAccept(feedback, mrow["vc_GUID"].ToString());
                                    }

                                }
                                else
                                {
                                    Program.MyLogP.WriteLog(0, " 未查询到供应商信息");
                                    ws.SynchVIPAccept("NO_DATA", mrow["vc_GUID"].ToString());
                                }

                            }

                            //供应商查询
                            if (mrow["vc_cmd"].ToString().IndexOf("QUERY_SUPPLIER") >= 0)
                            {
                                Program.MyLogP.WriteLog(0, " 供应商查询请求");
                                string cmdText = "";

                                SqlConnection MyConnectionSup = new SqlConnection();
                                MyConnectionSup = dbClass.dbConnect("", ref cmdText);

                                // Looks the supplier up by sup_user, the value LOGIN_SUPPLIER
                                // stored from the weixin ID.
                                SqlDataAdapter sqlDataAdapterSup = new SqlDataAdapter("select * from u_supply_msg where sup_user=@sup_user", MyConnectionSup);
                                sqlDataAdapterSup.SelectCommand.Parameters.AddWithValue("@sup_user", mrow["vc_send"].ToString());
                                DataSet dataSetSup = new DataSet();
                                sqlDataAdapterSup.Fill(dataSetSup);

                                if (dataSetSup.Tables[0].Rows.Count > 0)
                                {
                                    foreach (DataRow row in dataSetSup.Tables[0].Rows)
                                    {
                                        Program.MyLogP.WriteLog(0, " 供应商查询请求-->" + row["sup_no"].ToString());
                                        //反馈
                                        string feedback = ForamtJosnSupplier(dataSetSup);
                                        ws.SynchVIPAccept(feedback, mrow["vc_GUID"].ToString());
                                    }
                                }
                                else
                                {
                                    Program.MyLogP.WriteLog(0, " 未查询到供应商信息");
                                    ws.SynchVIPAccept("NO_DATA", mrow["vc_GUID"].ToString());
                                }
                            }

                            //会员查询
                            if (mrow["vc_cmd"].ToString().IndexOf("QUERY_VIP") >= 0)
                            {
                                Program.MyLogP.WriteLog(0, " 会员查询请求");
                                string cmdText = "";

                                SqlConnection MyConnectionSup = new SqlConnection();
                                MyConnectionSup = dbClass.dbConnect("", ref cmdText);

                                // Looks the member up by vip_bytxt1 and replies with
                                // ForamtJosnVIP, or with NO_DATA when there is no match.
                                SqlDataAdapter sqlDataAdapterSup = new SqlDataAdapter("select * from u_mem_msg where vip_bytxt1=@vip_bytxt1", MyConnectionSup);
                                sqlDataAdapterSup.SelectCommand.Parameters.AddWithValue("@vip_bytxt1", mrow["vc_send"].ToString());
                                DataSet dataSetSup = new DataSet();
                                sqlDataAdapterSup.Fill(dataSetSup);

                                if (dataSetSup.Tables[0].Rows.Count > 0)
                                {
                                    foreach (DataRow row in dataSetSup.Tables[0].Rows)
                                    {
                                        Program.MyLogP.WriteLog(0, " 会员登陆-->" + row["vip_name"].ToString());
                                        //反馈
                                        string feedback = ForamtJosnVIP(dataSetSup);
                                        ws.SynchVIPAccept(feedback, mrow["vc_GUID"].ToString());
                                    }
                                }
                                else
                                {
                                    Program.MyLogP.WriteLog(0, " 未查询到会员信息");
                                    ws.SynchVIPAccept("NO_DATA", mrow["vc_GUID"].ToString());
                                }

                            }

                            //会员登陆
                            if (mrow["vc_cmd"].ToString().IndexOf("LOGIN_MEMBER") >= 0)//不需要登陆
                            {
                                // Binding checks the phone number and password with ExistsMember
                                // before UpdateMemberWX, then replies OK or NO_DATA.
                                Program.MyLogP.WriteLog(0, " 线下会员绑定微信请求");
                                JObject vipForm = (JObject)JsonConvert.DeserializeObject(mrow["vc_send"].ToString());
                                string weixinid = ((JValue)vipForm["weixin"]).ToString();//微信ID
                                string username = ((JValue)vipForm["user"]).ToString();//手机号码
                                string passwordmd5 = ((JValue)vipForm["password"]).ToString();//密码

                                if (dbControl.ExistsMember(username, passwordmd5))
                                {
                                    dbControl.UpdateMemberWX(weixinid, username, passwordmd5);
                                    ws.SynchVIPAccept("OK", mrow["vc_GUID"].ToString());
                                }
                                else
                                {
                                    ws.SynchVIPAccept("NO_DATA", mrow["vc_GUID"].ToString());
                                }

                            }

                            //会员注册
                            if (mrow["vc_cmd"].ToString().IndexOf("REGIST_VIP") >= 0)
                            {
                                Program.MyLogP.WriteLog(0, " 会员注册请求");
                                JObject vipForm = (JObject)JsonConvert.DeserializeObject(mrow["vc_send"].ToString());
                                string weixin_id = ((JValue)vipForm["weixin_id"]).ToString();//微信ID
                                string name = ((JValue)vipForm["name"]).ToString();//真实姓名
                                string sex = ((JValue)vipForm["sex"]).ToString();//性别
                                string password = ((JValue)vipForm["password"]).ToString();//密码
                                string phone = ((JValue)vipForm["phone"]).ToString();//手机号
                                string address = ((JValue)vipForm["address"]).ToString();//地址
                                string mnemonic_code = "";

                                // The name is copied into unmanaged ANSI memory, passed to getpy
                                // with selector 3 and read back from the same buffer. The buffer
                                // is always freed, and the string read back becomes the member's
                                // mnemonic code.
                                IntPtr handle = Marshal.StringToHGlobalAnsi(name);
                                getpy(handle, 3);
                                mnemonic_code = Marshal.PtrToStringAnsi(handle);
                                Marshal.FreeHGlobal(handle);

                                // Registers only when Exists finds no member for this weixin ID;
                                // otherwise the reply is ALREADY_REGIST.
                                if (!dbControl.Exists(weixin_id))
                                {
                                    string viptype = "";
                                    string viptype_no = "";
                                    DataTable temp=null;
                                    // The member type comes from the parameter wei_shop_memtype,
                                    // which holds a type name that is then mapped to viptype_no.
                                    // If either lookup returns no row, the member is added with an
                                    // empty type number.
                                    dbClass.dbGetQuery(Program.DB_DBNAME, "select param_data from u_xt_param Where param_id ='wei_shop_memtype'", ref temp);
                                    if(temp.Rows.Count>0)
                                    {
                                        viptype = temp.Rows[0][0].ToString();

                                        DataTable temp2 = null;
                                        dbClass.dbGetQuery(Program.DB_DBNAME, "select viptype_no from u_mem_type_msg Where viptype_name ='" + viptype.Replace("'", "''") + "'", ref temp2);
                                        if(temp2.Rows.Count>0)
                                        {
                                            viptype_no = temp2.Rows[0][0].ToString();
                                        }
                                    }



                                    dbControl.AddMember(weixin_id, name, mnemonic_code, sex, password, phone, address, viptype_no);
                                    ws.SynchVIPAccept("REGIST_SUCCESS", mrow["vc_GUID"].ToString());
                                }
                                else
                                {
                                    ws.SynchVIPAccept("ALREADY_REGIST", mrow["vc_GUID"].ToString());
                                    Program.MyLogP.WriteLog(0, " 该微信号已经注册！");
                                }

                            }

                            //会员充值
                            if (mrow["vc_cmd"].ToString().IndexOf("RECHARGE_VIP") >= 0)//不需要登陆
                            {
                                Program.MyLogP.WriteLog(0, " 会员充值请求");
                                JObject vipForm = (JObject)JsonConvert.DeserializeObject(mrow["vc_send"].ToString());
                                string vip_no = ((JValue)vipForm["vip_no"]).ToString();//会员编号
                                string amount = ((JValue)vipForm["amount"]).ToString();//金额
                                Program.MyLogP.WriteLog(0, " 会员编号：" + vip_no + " 充值：" + amount + "元");
                                // A recharge calls MemberPayAdd with codes "21" and "51" and then
                                // AddRecharge. decimal.Parse throws on a malformed amount, ending
                                // the batch before any reply is sent.
                                dbControl.MemberPayAdd(vip_no, decimal.Parse(amount), "21", "微信充值", "Recharge", "51");

                                dbControl.AddRecharge(vip_no, decimal.Parse(amount));
                                ws.SynchVIPAccept("RECHARGE_SUCCESS", mrow["vc_GUID"].ToString());
                            }

                            //会员扣款（会员线上消费）
                            if (mrow["vc_cmd"].ToString().IndexOf("MemberPay") >= 0)//不需要登陆
                            {
                                Program.MyLogP.WriteLog(0, " 会员扣款请求");
                                JObject vipForm = (JObject)JsonConvert.DeserializeObject(mrow["vc_send"].ToString());
                                string vip_no = ((JValue)vipForm["vip_no"]).ToString();//会员编号
                                string amount = ((JValue)vipForm["amount"]).ToString();//金额
                                Program.MyLogP.WriteLog(0, " 会员编号：" + vip_no + " 扣款：" + amount + "元");

                                // A charge calls MemberPayAdd with codes "31" and "10", and its
                                // return value is compared as a string.
                                string ReturnValue = dbControl.MemberPayAdd(vip_no, decimal.Parse(amount), "31", "会员线上消费", "consumption", "10").ToString();
                                string returnString = "";
                                // A return value other than "1" is reported as zfjk "true" and
                                // exactly "1" as zfjk "false". Both replies carry the five
                                // balances read after the charge.
                                if (ReturnValue != "1")
                                {
                                    // getMemberMoney always returns five '|'-separated parts, so
                                    // indexes 0 to 4 exist even when balances are empty.
                                    string[] money_Cost = (getMemberMoney(vip_no)).Split('|');
                                    returnString = "{\"d_ye\":\"" + money_Cost[0] + "\",\"d_zsye\":\"" + money_Cost[1] + "\",\"d_flye\":\"" + money_Cost[2] + "\",\"d_lqye\":\"" + money_Cost[3] + "\",\"d_hyjf\":\"" + money_Cost[4] + "\",\"zfjk\":\"true\"}";
                                }
                                else
                                {
                                    string[] money_Cost = (getMemberMoney(vip_no)).Split('|');
                                    returnString = "{\"d_ye\":\"" + money_Cost[0] + "\",\"d_zsye\":\"" + money_Cost[1] + "\",\"d_flye\":\"" + money_Cost[2] + "\",\"d_lqye\":\"" + money_Cost[3] + "\",\"d_hyjf\":\"" + money_Cost[4] + "\",\"zfjk\":\"false\"}";
                                }

                                ws.SynchVIPAccept(returnString, mrow["vc_GUID"].ToString());
                            }

                            //会员修改
                            if (mrow["vc_cmd"].ToString().IndexOf("UPDATAUSER_VIP") >= 0)//不需要登陆
                            {
                                Program.MyLogP.WriteLog(0, " 会员修改");
                                JObject vipForm = (JObject)JsonConvert.DeserializeObject(mrow["vc_send"].ToString());
                                string phone = ((JValue)vipForm["phone"]).ToString();//电话
                                string address = ((JValue)vipForm["text"]).ToString();//地址
                                string vip_no = ((JValue)vipForm["vip_no"]).ToString();//会员编号

                                // Updates the phone and the address, the latter taken from the
                                // payload key "text", for the given member number, and always
                                // replies UPDATAUSER_SUCCESS.
                                dbControl.UpdateMember(vip_no, phone, address);
                                ws.SynchVIPAccept("UPDATAUSER_SUCCESS", mrow["vc_GUID"].ToString());
                            }

                            //查询库存
                            if (mrow["vc_cmd"].ToString().IndexOf("QUERY_STOCK") >= 0)//不需要登陆
                            {
                                Program.MyLogP.WriteLog(0, " 查询库存");
                                DataTable temp = null;
                                JObject vipForm = (JObject)JsonConvert.DeserializeObject(mrow["vc_send"].ToString());
                                string sup_no = ((JValue)vipForm["sup_no"]).ToString();//供应商编号
                                string branch_no = ((JValue)vipForm["branch_no"]).ToString();//分店编号

                                // Runs the stored procedure p_rep_branch_stock with the branch and
                                // supplier numbers.
                                string sp_name = "p_rep_branch_stock";
                                string cmdText = dbClass.dbStoredProcedure(Program.DB_DBNAME, sp_name, ref temp, branch_no, sup_no);

                                // Reads u_temp_branch_stock joined to v_goods_msg on item_no,
                                // limited to unit_type 0 and ordered by item_subno.
                                string strSQL = "SELECT b.branch_no,  b.stock_qty as stock_qty,a.item_sale_price,a.item_in_price,a.counter_no,a.item_sup_no, a.item_unit_no,a.item_size,a.item_brand,a.item_name,a.item_class,a.item_barcode,a.item_subno,a.item_no, b.storage FROM u_temp_branch_stock b JOIN v_goods_msg a  ON a.item_no = b.item_no AND a.unit_type =0 ORDER BY a.item_subno";
                                cmdText = dbClass.dbGetQuery(Program.DB_DBNAME, strSQL, ref temp);

 
                                // 组建JSON数据返回
                                string josnString = "";
                                // 将库存表进行栏目合并
                                temp = UniteDataTableColumns(temp, "barcode_name", "item_barcode", "item_name");
                                // The table gets a computed barcode_name column before
                                // serialization, so every row carries the HTML link text built by
                                // UniteDataTableColumns.
                                josnString += JsonHelper.GetJson<DataTable>(temp);
                                ws.SynchVIPAccept(josnString, mrow["vc_GUID"].ToString());
                            }

                            //查询仓库编号
                            if (mrow["vc_cmd"].ToString().IndexOf("QUERY_DEPOT") >= 0)//不需要登陆
                            {
                                Program.MyLogP.WriteLog(0, " 查询仓库编号");
                                DataTable temp = null;

                                string strSQL = "";
                                // Returns only branches whose number is exactly four characters.
                                strSQL = "SELECT branch_no,branch_name FROM u_branch_msg WHERE len(branch_no) = 4 ";
                                string cmdText = dbClass.dbGetQuery(Program.DB_DBNAME, strSQL, ref temp);



                                // 组建JSON数据返回
                                string josnString = "";
                                josnString += JsonHelper.GetJson<DataTable>(temp);
                                ws.SynchVIPAccept(josnString, mrow["vc_GUID"].ToString());
                            }

                            //删除配货单
                            if (mrow["vc_cmd"].ToString().IndexOf("DELETE_DELIVERY") >= 0)//不需要登陆
                            {
                                // The delivery number comes from sheet_no in the payload, with
                                // quotes doubled. Details are deleted before the header in a
                                // single batch.
                                JObject vipForm = (JObject)JsonConvert.DeserializeObject(mrow["vc_send"].ToString());
                                Program.MyLogP.WriteLog(0, " 删除配货单 " + vipForm["sheet_no"]);
                                //删除 配送单
                                string sheet_no = Convert.ToString(vipForm["sheet_no"]).Replace("'", "''");
                                // The reply is the dbExecuteSql result string itself, which the
                                // code elsewhere treats as empty on success.
                                string strSQL = "delete from u_cg_order_enum where sheet_no='" + sheet_no + "';delete from u_cg_order_main where sheet_no='" + sheet_no + "' ";
                                string cmdText = dbClass.dbExecuteSql(Program.DB_DBNAME, strSQL);
                                ws.SynchVIPAccept(cmdText, mrow["vc_GUID"].ToString());
                            }


                            //新增采购单
                            if (mrow["vc_cmd"].ToString().IndexOf("INSERT_STOCK") >= 0)//不需要登陆
                            {
                                Program.MyLogP.WriteLog(0, " 增加采购单");

                                // 检测是否存在订单，如果存在则删除
                                string guid = mrow["vc_GUID"].ToString().Replace("'", "''");
                                // Clears any existing purchase order whose sheet_no equals this
                                // command's GUID before a new one is written.
                                string strSQL_del = "delete from u_cg_order_enum where sheet_no='" + guid + "';delete from u_cg_order_main where sheet_no='" + guid + "' ";
                                string cmdText_del = dbClass.dbExecuteSql(Program.DB_DBNAME, strSQL_del);

                                // 检验数据删除是否成功
                                if (cmdText_del != "")
                                {
                                    // A non-empty result counts as failure. The return leaves
                                    // ThreadSynchVIP itself, so the remaining commands in this
                                    // batch wait for the next pass.
                                    Program.MyLogP.WriteLog(0, " 增加采购单失败!原因：" + cmdText_del);
                                    // No reply is sent on this path.
                                    return;
                                }                                

                                
                                //递加产生新的订单编号
                                DataTable dt = null;
                                string strSQLs = "";
                                string nTime = DateTime.Now.ToString("yyMMdd");
                                // Same daily-counter scheme as sales orders, under module PO. For
                                // a stored value of 7 the order becomes "PO00" + yyMMdd + "0008".
                                strSQLs = "SELECT sheet_value FROM u_xt_mode_flow Where module_code ='PO' And sheet_date ='" + nTime + "' ";
                                string cmdTextTemp = dbClass.dbGetQuery(Program.DB_DBNAME, strSQLs, ref dt);
                                string flowTempTemp = "";
                                foreach (DataRow item in dt.Rows)
                                {
                                    flowTempTemp = (int.Parse(item[0].ToString()) + 1).ToString();
                                }
                                // An empty counter means today has no row yet, so one is inserted
                                // with value 1.
                                if (flowTempTemp == "")
                                {
                                    strSQLs = "INSERT INTO u_xt_mode_flow ( module_code , sheet_date , sheet_value ) Values ( 'PO' ,'" + nTime + "', 1 ) ";
                                    flowTempTemp = "1";
                                }
                                else
                                {
                                    strSQLs = "update u_xt_mode_flow SET sheet_value =" + flowTempTemp + " Where module_code ='PO' And sheet_date ='" + nTime + "' ";
                                }
                                cmdTextTemp = dbClass.dbExecuteSql(Program.DB_DBNAME, strSQLs);

                                // Left-padded to four digits like the sales counter; values past
                                // 9999 are kept whole.
                                flowTempTemp = flowTempTemp.PadLeft(4, '0');
                                string orderNo = "PO00" + nTime + flowTempTemp;//生成的新单号

                                // The branch and supplier fallbacks are overwritten from vc_send.
                                // The amount fallback survives only when the footer array is
                                // empty.
                                string branch_no = "0001";
                                string sup_no = "0002";
                                string send_amout = "111.00";
                                string addval = "00";
                                JObject accept_JO = (JObject)JsonConvert.DeserializeObject(mrow["vc_accept"].ToString());
                                JObject send_JO = (JObject)JsonConvert.DeserializeObject(mrow["vc_send"].ToString());
                                JArray accept_JA_footer = JArray.Parse(accept_JO["footer"].ToString());
                                sup_no = send_JO["sup_no"].ToString();
                                branch_no = send_JO["branch_no"].ToString();
                                //总金额
                                foreach (JObject so in accept_JA_footer)
                                {
                                    // With several footer objects the last send_amout wins.
                                    send_amout = so["send_amout"].ToString();
                                }
                                //新订单主表记录
                                string colMaster = orderNo + "," + branch_no + "," + sup_no + "," + send_amout + "," + addval;
                                // The header is passed as one comma-joined string: order number,
                                // branch, supplier, amount, "00".
                                dbControl.StockMainAdd(colMaster);

                                //总账编写完成


                                //新订单的明细表创建

                                string colChild = "";

                                // Detail line numbers start at 1 and rise once per JSON row.
                                int i = 1;
                                string item_subno = "";
                                string item_name = "";
                                string stock_qty = "";//保存之前的库存，在审核的时候做验证
                                string item_size = "";
                                string item_no = "";
                                string item_barcode = "";
                                string item_unit_no = "";
                                string all_qty = "";
                                string item_vip_price = "";
                                string send_qty = "";
                                string item_in_price = "";
                                string item_sale_price = "";
                                string return_qty = "";//退货数
                                string free_qty = "";//赠送数
                                string free_amout = "";//赠送额
                                string item_amout = "";//总金额
                                string send_price = "";//含税单价
                                string row_send_amout = "";//含税金额
                                string stock_qty_all = "";//这是分店所有库存在审核的时候做验证
                                // Details come from the rows array of vc_accept, with one
                                // StockEnumAdd per entry.
                                JArray row = JArray.Parse(accept_JO["rows"].ToString());
                                foreach (JObject so in row)
                                {

                                    item_no = so["item_no"].ToString();
                                    item_barcode = so["item_barcode"].ToString();
                                    item_unit_no = so["item_unit_no"].ToString();
                                    // Several columns are fixed: all_qty 1, vip price 0, send_qty
                                    // 1 and return_qty 1. The JSON send_qty goes into both
                                    // free_qty and stock_qty_all, and item_in_price is used for
                                    // both price columns.
                                    all_qty = "1";
                                    item_vip_price = "0";
                                    send_qty = "1";
                                    item_in_price = so["item_in_price"].ToString();
                                    item_sale_price = so["item_in_price"].ToString();
                                    item_subno = so["item_subno"].ToString();
                                    item_name = so["item_name"].ToString();
                                    stock_qty = so["stock_qty"].ToString();
                                    item_size = so["item_size"].ToString();
                                    return_qty = "1";
                                    free_qty = so["send_qty"].ToString();
                                    free_amout = "0";
                                    item_amout = so["send_amout"].ToString();
                                    send_price = "0";
                                    row_send_amout = "0";
                                    stock_qty_all = so["send_qty"].ToString();

                                    // The detail fields are passed in this fixed comma-joined
                                    // order, starting with the order number and line number.
                                    colChild = orderNo + "," + i + "," + item_no + "," + item_barcode + "," + item_unit_no + "," + all_qty + "," + item_vip_price + "," + send_qty + "," + item_in_price + "," + item_sale_price + "," + return_qty + "," + free_qty + "," + free_amout + "," + item_amout + "," + send_price + "," + row_send_amout + "," + stock_qty_all;
                                    dbControl.StockEnumAdd(colChild);

                                    i += 1;

                                }

                                // Replies with the original vc_accept text, then tells the server
                                // which local order number belongs to this GUID.
                                ws.SynchVIPAccept(mrow["vc_accept"].ToString(), mrow["vc_GUID"].ToString());
                                //同步采购单ID
                                ws.SynchUpdateID(mrow["vc_GUID"].ToString(), orderNo);
                            }

                        }
                    }
                }

            }
            catch (Exception ee)
            {
                Program.MyLogP.WriteLog(0, ee.ToString());
            }

        }

        /// <summary>
        /// Checks purchase orders the server lists as waiting for audit against the local order
        /// tables. Where local quantities differ or lines are missing, it sends back corrected rows
        /// and totals, and it confirms the audit when the local header's app_sign is "1".
        /// </summary>
        private void ThreadSynchStock()
        {
            try 
            {//执行审核采购单
                DataSet ds = new DataSet();
                AddCookie(ref ws);
                // Each row carries vc_GUID, the local sheet_no, and vc_accept, the JSON with rows
                // and footer arrays as the server last saw them.
                ws.SynchWaitAuditStock(ref ds);

                if (ds!=null)
                {
                    if (ds.Tables[0].Rows.Count > 0)
                    {

                        foreach (DataRow mrows in ds.Tables[0].Rows)//订单主表记录
                        {
                            //获取当前审核单的状态
                            string strCmd = "";
                            // When no local header matches, dt has no rows and nothing is sent for
                            // this order.
                            strCmd = "SELECT app_sign FROM u_cg_order_main Where sheet_no ='" + mrows["vc_GUID"].ToString().Replace("'", "''") + "' ";
                            DataTable dt = null;
                            DataTable dts = null;
                            string cmdText = dbClass.dbGetQuery(Program.DB_DBNAME, strCmd, ref dt);
                            string sendText = "";
                            string flowTemp = "";
                            string footerText = "";

                            // Runs once per matching header, normally once since sheet_no is
                            // expected to be unique.
                            foreach (DataRow mrow in dt.Rows)
                            {
                                strCmd = "SELECT * FROM u_cg_order_enum Where sheet_no ='" + mrows["vc_GUID"].ToString().Replace("'", "''") + "' ";
                                cmdText = dbClass.dbGetQuery(Program.DB_DBNAME, strCmd, ref dts);


                                JObject accept_JO = (JObject)JsonConvert.DeserializeObject(mrows["vc_accept"].ToString());

                                JArray accept_JA_rows = JArray.Parse(accept_JO["rows"].ToString());
                                JArray accept_JA_footer = JArray.Parse(accept_JO["footer"].ToString());


                                string index_updateRow = "";
                                string index_haveRows = "";
                                decimal send_amout_footer = 0;


                                // Walks every local detail line and searches the JSON rows for the
                                // same item_no.
                                foreach (DataRow dr in dts.Rows)
                                {
                                    string item_no = "";
                                    string send_qty = "";
                                    int num = 0;
                                    // num is the index of the JSON row. Every match appends it to
                                    // index_haveRows, so the list ends up naming the JSON rows
                                    // that still exist locally.
                                    foreach (JObject so in accept_JA_rows)
                                    {
                                        item_no = so["item_no"].ToString();
                                        if (item_no == dr["item_no"].ToString())
                                        {
                                            // For example, JSON rows A, B and C with local lines
                                            // only for A and C give haveRows "0,2".
                                            index_haveRows += num + ",";
                                            send_qty = so["send_qty"].ToString();
                                            // Both quantities are rounded to two decimals before
                                            // comparing, so 4.001 and 4.00 count as equal.
                                            decimal send_qty_decimal = decimal.Round(decimal.Parse(send_qty), 2);
                                            decimal sub_qty_decimal = decimal.Round(decimal.Parse(dr["sub_qty"].ToString()), 2);
                                            decimal send_amout_decimal = 0;
                                            // A changed quantity overwrites send_qty and
                                            // send_amout in the JSON row and records the index in
                                            // updateRow. For example, A at price 2.00 with local
                                            // sub_qty 4 against JSON 5 gets send_qty 4 and
                                            // send_amout 8.00.
                                            if (send_qty_decimal != sub_qty_decimal)
                                            {
                                                so["send_qty"] = sub_qty_decimal.ToString();
                                                index_updateRow += num + ",";
                                                // Line amount = in-price rounded to two decimals ×
                                                // local quantity. It is added to the footer total
                                                // whether or not the line changed.
                                                send_amout_decimal = decimal.Round(decimal.Parse(so["item_in_price"].ToString()), 2) * sub_qty_decimal;
                                                so["send_amout"] = send_amout_decimal.ToString();
                                                send_amout_footer = send_amout_footer + send_amout_decimal;

                                            }
                                            else
                                            {
                                                // An unchanged line still counts toward the footer
                                                // total, so the total covers every line found
                                                // locally.
                                                send_amout_decimal = decimal.Round(decimal.Parse(so["item_in_price"].ToString()), 2) * sub_qty_decimal;
                                                send_amout_footer = send_amout_footer + send_amout_decimal;
                                            }
                                        }
                                        num++;

                                    }
                                    // Snapshot of the rows array after this pass's edits; the last
                                    // snapshot is what gets sent.
                                    flowTemp = accept_JA_rows.ToString();
                                }

                                //修改后接收到的字符串
                                if (index_updateRow != "" && dts.Rows.Count == accept_JA_rows.Count && mrow["app_sign"].ToString() != "1")
                                {
                                    // Case 1, not yet approved: quantities changed and the line
                                    // count is equal. The footer gains updateRow, haveRows and the
                                    // recomputed send_amout, and the body
                                    // {"rows":[...],"footer":[...]} is sent with status "6".
                                    Program.MyLogP.WriteLog(0, " 采购数量修改");
                                    index_updateRow = index_updateRow.TrimEnd(',');//[0,1,2] ，去掉最后的符号                            


                                    //修改明细表的返回数据
                                    foreach (JObject so in accept_JA_footer)
                                    {
                                        so.Add("updateRow", index_updateRow);
                                    }

                                    //修改总账表的返回数据
                                    index_haveRows = index_haveRows.TrimEnd(',');//[0,1,2] ，去掉最后的符号
                                    foreach (JObject so in accept_JA_footer)
                                    {
                                        so.Add("haveRows", index_haveRows);
                                        so["send_amout"] = send_amout_footer.ToString();
                                    }
                                    // Replacing "[" prefixes the array text with its key, turning
                                    // [...] into "rows":[...]. The footer text is treated the same
                                    // way below.
                                    flowTemp = flowTemp.Replace("[", "\"rows\":[");
                                    sendText += "{";
                                    sendText = sendText + flowTemp + ",";
                                    footerText = accept_JA_footer.ToString().Replace("[", "\"footer\":[");
                                    sendText += footerText;
                                    sendText += "}";
                                    // The status argument is "6" in every variant of this call.
                                    ws.SynchAuditStockUpdate(sendText, mrows["vc_GUID"].ToString(), "6");

                                }

                                //修改后接收到的字符串
                                if (index_updateRow == "" && dts.Rows.Count != accept_JA_rows.Count && mrow["app_sign"].ToString() != "1")
                                {
                                    // Case 2, not yet approved: no quantity changed but local
                                    // lines are missing. updateRow is sent empty and haveRows
                                    // lists the surviving JSON indexes.
                                    Program.MyLogP.WriteLog(0, " 采购数量删除了部分");
                                    index_updateRow = index_updateRow.TrimEnd(',');//[0,1,2] ，去掉最后的符号                            


                                    //修改明细表的返回数据
                                    foreach (JObject so in accept_JA_footer)
                                    {
                                        so.Add("updateRow", index_updateRow);
                                    }

                                    //修改总账表的返回数据
                                    index_haveRows = index_haveRows.TrimEnd(',');//[0,1,2] ，去掉最后的符号
                                    foreach (JObject so in accept_JA_footer)
                                    {
                                        so.Add("haveRows", index_haveRows);
                                        so["send_amout"] = send_amout_footer.ToString();
                                    }
                                    flowTemp = flowTemp.Replace("[", "\"rows\":[");
                                    sendText += "{";
                                    sendText = sendText + flowTemp + ",";
                                    footerText = accept_JA_footer.ToString().Replace("[", "\"footer\":[");
                                    sendText += footerText;
                                    sendText += "}";
                                    ws.SynchAuditStockUpdate(sendText, mrows["vc_GUID"].ToString(), "6");

                                }

                                //修改后接收到的字符串
                                if (index_updateRow != "" && dts.Rows.Count != accept_JA_rows.Count && mrow["app_sign"].ToString() != "1")
                                {
                                    // Case 3, not yet approved: quantities changed and lines are
                                    // missing; the same update is sent.
                                    Program.MyLogP.WriteLog(0, " 采购数量删除了部分 采购数量修改");
                                    index_updateRow = index_updateRow.TrimEnd(',');//[0,1,2] ，去掉最后的符号                            


                                    //修改明细表的返回数据
                                    foreach (JObject so in accept_JA_footer)
                                    {
                                        so.Add("updateRow", index_updateRow);
                                    }

                                    //修改总账表的返回数据
                                    index_haveRows = index_haveRows.TrimEnd(',');//[0,1,2] ，去掉最后的符号
                                    foreach (JObject so in accept_JA_footer)
                                    {
                                        so.Add("haveRows", index_haveRows);
                                        so["send_amout"] = send_amout_footer.ToString();
                                    }
                                    flowTemp = flowTemp.Replace("[", "\"rows\":[");
                                    sendText += "{";
                                    sendText = sendText + flowTemp + ",";
                                    footerText = accept_JA_footer.ToString().Replace("[", "\"footer\":[");
                                    sendText += footerText;
                                    sendText += "}";
                                    ws.SynchAuditStockUpdate(sendText, mrows["vc_GUID"].ToString(), "6");

                                }

                                // For an approved order (app_sign "1") the same three cases send
                                // their updates first, then the audit is confirmed in every case.
                                if (mrow["app_sign"].ToString() == "1")
                                {

                                    // The three branches inside are mutually exclusive, so at most
                                    // one update goes out before the confirmation.
                                    if (index_updateRow != "" && dts.Rows.Count == accept_JA_rows.Count)
                                    {
                                        Program.MyLogP.WriteLog(0, " 采购数量修改");
                                        index_updateRow = index_updateRow.TrimEnd(',');//[0,1,2] ，去掉最后的符号                            


                                        //修改明细表的返回数据
                                        foreach (JObject so in accept_JA_footer)
                                        {
                                            so.Add("updateRow", index_updateRow);
                                        }

                                        //修改总账表的返回数据
                                        index_haveRows = index_haveRows.TrimEnd(',');//[0,1,2] ，去掉最后的符号
                                        foreach (JObject so in accept_JA_footer)
                                        {
                                            so.Add("haveRows", index_haveRows);
                                            so["send_amout"] = send_amout_footer.ToString();
                                        }
                                        flowTemp = flowTemp.Replace("[", "\"rows\":[");
                                        sendText += "{";
                                        sendText = sendText + flowTemp + ",";
                                        footerText = accept_JA_footer.ToString().Replace("[", "\"footer\":[");
                                        sendText += footerText;
                                        sendText += "}";
                                        ws.SynchAuditStockUpdate(sendText, mrows["vc_GUID"].ToString(), "6");
                                    }

                                    //修改后接收到的字符串
                                    if (index_updateRow == "" && dts.Rows.Count != accept_JA_rows.Count)
                                    {
                                        Program.MyLogP.WriteLog(0, " 采购数量删除了部分");
                                        index_updateRow = index_updateRow.TrimEnd(',');//[0,1,2] ，去掉最后的符号                            


                                        //修改明细表的返回数据
                                        foreach (JObject so in accept_JA_footer)
                                        {
                                            so.Add("updateRow", index_updateRow);
                                        }

                                        //修改总账表的返回数据
                                        index_haveRows = index_haveRows.TrimEnd(',');//[0,1,2] ，去掉最后的符号
                                        foreach (JObject so in accept_JA_footer)
                                        {
                                            so.Add("haveRows", index_haveRows);
                                            so["send_amout"] = send_amout_footer.ToString();
                                        }
                                        flowTemp = flowTemp.Replace("[", "\"rows\":[");
                                        sendText += "{";
                                        sendText = sendText + flowTemp + ",";
                                        footerText = accept_JA_footer.ToString().Replace("[", "\"footer\":[");
                                        sendText += footerText;
                                        sendText += "}";
                                        ws.SynchAuditStockUpdate(sendText, mrows["vc_GUID"].ToString(), "6");

                                    }

                                    //修改后接收到的字符串
                                    if (index_updateRow != "" && dts.Rows.Count != accept_JA_rows.Count)
                                    {
                                        Program.MyLogP.WriteLog(0, " 采购数量删除了部分 采购数量修改");
                                        index_updateRow = index_updateRow.TrimEnd(',');//[0,1,2] ，去掉最后的符号                            


                                        //修改明细表的返回数据
                                        foreach (JObject so in accept_JA_footer)
                                        {
                                            so.Add("updateRow", index_updateRow);
                                        }

                                        //修改总账表的返回数据
                                        index_haveRows = index_haveRows.TrimEnd(',');//[0,1,2] ，去掉最后的符号
                                        foreach (JObject so in accept_JA_footer)
                                        {
                                            so.Add("haveRows", index_haveRows);
                                            so["send_amout"] = send_amout_footer.ToString();
                                        }
                                        flowTemp = flowTemp.Replace("[", "\"rows\":[");
                                        sendText += "{";
                                        sendText = sendText + flowTemp + ",";
                                        footerText = accept_JA_footer.ToString().Replace("[", "\"footer\":[");
                                        sendText += footerText;
                                        sendText += "}";
                                        ws.SynchAuditStockUpdate(sendText, mrows["vc_GUID"].ToString(), "6");

                                    }

                                    // Reached for every approved order, whether or not an update
                                    // was sent. The confirmation carries the original vc_accept
                                    // text, not the edited JSON.
                                    Program.MyLogP.WriteLog(0, " 审核通过采购单");
                                    ws.SynchAuditStockOK(mrows["vc_accept"].ToString(), mrows["vc_GUID"].ToString());//sheet_no
                                    
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Program.MyLogP.WriteLog(0, " 审核采购单出错：" + ex.Message);
            }

        }

        /// <summary>
        /// Adds a computed string column to dt and returns the same table; nothing is copied.
        /// </summary>
        public static DataTable UniteDataTableColumns(DataTable dt, string newColumnName, string ColumnName1, string ColumnName2)
        {
            #region 合并表格
            string joinStr = "";

            // With item_barcode and item_name, the expression is '<a
            // onclick=ockb(this)>'+item_barcode+'<br>'+item_name+'</a>', evaluated per row by
            // DataColumn expression rules.
            joinStr = string.Format("'<a onclick=ockb(this)>'+{0}+'<br>'+{1}+'</a>'", ColumnName1, ColumnName2);
            Type dtype = System.Type.GetType("System.String");
            // MappingType.Attribute makes the column an XML attribute when the table is written as
            // XML. JSON serialization still sees it as an ordinary column.
            DataColumn d = new DataColumn(newColumnName, dtype, joinStr, MappingType.Attribute);
            dt.Columns.Add(d);
            #endregion
            return dt;
        }

        /// <summary>
        /// Returns a member's five balances as "d_ye|d_zsye|d_flye|d_lqye|d_hyjf", using the same
        /// money_type split as ForamtJosnVIP.
        /// </summary>
        private string getMemberMoney(string vip_no)
        {
            // 组建会员卡属性
            string cmdText = "";
            string josnString = "";
            SqlDataAdapter adapter = new SqlDataAdapter(@"
            SELECT 
            d_ye = (select sum(value_amt - use_amt)  FROM u_mem_money WHERE money_type ='4' And vip_no=@vip_no ),
            d_zsye = (select sum(value_amt - use_amt)  FROM u_mem_money WHERE money_type ='2' And vip_no=@vip_no ),
            d_flye = (select sum(value_amt - use_amt)  FROM u_mem_money WHERE money_type ='1' And vip_no=@vip_no ),
            d_lqye = (select sum(value_amt - use_amt)  FROM u_mem_money WHERE money_type ='3' And vip_no=@vip_no ),
            d_hyjf = (select sum(value_amt - use_amt)  FROM u_mem_money WHERE money_type ='5' And vip_no=@vip_no )
            ", dbClass.dbConnect(Program.DB_DBNAME, ref cmdText));
            // A null member number is sent as an empty string, which matches no money rows.
            adapter.SelectCommand.Parameters.AddWithValue("@vip_no", vip_no ?? "");
            DataSet dr_MO = new DataSet();
            adapter.Fill(dr_MO);
            // The query always yields one row. A money type with no rows gives a DBNull that
            // prints as an empty part, so the result always has five parts, for example
            // "12.50||||".
            foreach (DataRow dr in dr_MO.Tables[0].Rows)
            {
                josnString += dr["d_ye"].ToString();
                josnString += "|" + dr["d_zsye"].ToString();
                josnString += "|" + dr["d_flye"].ToString();
                josnString += "|" + dr["d_lqye"].ToString();
                josnString += "|" + dr["d_hyjf"].ToString();
            }
            return josnString;
        }


        /// <summary>
        /// Reports this host as the logged-in client, every 20 passes of the sync loop. Failures
        /// are only logged.
        /// </summary>
        private void ThreadTrime()
        {
            try
            {
                // Uses the cookie container ws already holds from the last AddCookie.
                ws.InsetLoginTrim(Program.SY_SCOMPANYNO,Program.SY_PSD,Dns.GetHostName());
            }
            catch (Exception ex)
            {
                Program.MyLogP.WriteLog(0, " 同步登录时间出错：" + ex.Message);
            }
        }

        /// <summary>
        /// 检验是否测试用户
        /// </summary>
        private void IsTestLogin()
        {
            // Unlike the other jobs, this call has no try/catch, so an exception here propagates
            // out of the sync loop and ends the thread.
            bool isLoginTest = ws.IsLoginTest(Program.SY_SCOMPANYNO, Program.SY_PSD);
            if(!isLoginTest)
            {
                // A false result stops the sync loop at its next check and disables config and
                // upload, so the user has to restart.
                this.ISRUNING = false;
                Program.MyLogP.WriteLog(0, " 当前测试用户，每隔30分钟程序将自动退出,需手动再次启动程序");
                Program.MyLogP.WriteLog(0, " 请关闭程序，再次启动");
                Program.MyLogP.WriteLog(0, " --------------------------------------------");
                this.button2.Enabled = false;
                this.button3.Enabled = false;
            }
        }

        /// <summary>
        /// 获取已发货的订单等待同步
        /// </summary>
        private void getOrderId()
        {
            // Sends approved wholesale orders with a non-empty memo and app_date that are not yet
            // marked received, oldest first, then advances SynchronizationTime.
            try
            {
                DataTable dt = null;
                // After the first successful send, only orders approved later than the watermark
                // are selected.
                if (this.SynchronizationTime != null)
                {
                    string getOrderIdText = dbClass.dbGetQuery(Program.DB_DBNAME, "select sheet_no,app_date from dbo.u_pf_order_main where app_sign='1'  and memo not like '%确认收货%' and memo<>'' and  app_date<>'' and app_date>'" + this.SynchronizationTime + "' order by app_date", ref dt);
                }
                else
                {
                    string getOrderIdText = dbClass.dbGetQuery(Program.DB_DBNAME, "select sheet_no,app_date from dbo.u_pf_order_main where app_sign='1'  and memo not like '%确认收货%' and memo<>'' and  app_date<>'' order by app_date", ref dt);
                }

                // An empty result leaves the watermark unchanged.
                if (dt.Rows.Count > 0)
                {
                    // Rows are ordered by app_date, so the last row is the newest. For example,
                    // rows dated 10:00 and 10:05 move the watermark to 10:05.
                    DateTime strDateTime = Convert.ToDateTime(dt.Rows[dt.Rows.Count-1]["app_date"]);
                    Program.MyLogP.WriteLog(0, " 开始同步已发货订单");
                    string returnConten = ws.SynchronizationOrder(dt);
                    // Stored with milliseconds in a sortable form, so the next string comparison
                    // against app_date stays ordered. The watermark moves forward even when the
                    // server reply reports a problem.
                    this.SynchronizationTime = strDateTime.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    Program.MyLogP.WriteLog(0, " 同步已发货订单结束：" + returnConten);
                }
            }
            catch (Exception ex)
            {
                Program.MyLogP.WriteLog(0, " 同步已发货订单出错：" + ex.Message);
            }

        }
        /// <summary>
        /// 同步订单状态
        /// </summary>
        private void SynchOrderStatus() 
        {
            // Fetches orders the server lists as received, appends ";确认收货" to each local memo and
            // confirms each one back. The appended text is what getOrderId excludes, so marked
            // orders leave the shipped feed.
            try
            {
                DataSet ds = null;
                string retunContent = "";
                // ds is passed null and filled by the call; a null result throws and is caught
                // below.
                ws.SynchOrderStatus(ref ds);
                if(ds.Tables[0].Rows.Count>0)
                {
                    Program.MyLogP.WriteLog(0, " 开始同步已收货订单共" + ds.Tables[0].Rows.Count+"条");
                    for(int i=0;i<ds.Tables[0].Rows.Count;i++)
                    {
                        // Runs one update per order; only the successful ones are confirmed to the
                        // server.
                        retunContent = dbClass.dbExecuteSql(Program.DB_DBNAME, "update u_pf_order_main set memo=memo+';确认收货' where sheet_no='" + ds.Tables[0].Rows[i]["vc_id"].ToString().Replace("'", "''") + "'");

                        // An empty result string counts as success, the same rule used for
                        // dbExecuteSql elsewhere.
                        if(retunContent=="")
                        {
                            ws.SynchOrderOK(ds.Tables[0].Rows[i]["vc_id"].ToString());
                        }

                    }
                    // The final log reflects only the last order's update. An earlier failure
                    // followed by a success still logs completion.
                    if(retunContent=="")
                    {
                        Program.MyLogP.WriteLog(0, " 同步完成");
                    }
                    else
                    {
                        Program.MyLogP.WriteLog(0, " 同步出错:" + retunContent);
                    }
                }
            }
            catch(Exception ex)
            {
                Program.MyLogP.WriteLog(0, " 同步审核订单出错：" + ex.Message);
            }
        }
    }
    
}
