/*
 * Holds the application's settings in static fields, which GetParamter.getPara fills and FormSet
 * and dbClass read. Main starts the Windows Forms message loop on FormMain.
 */
using System;
using System.Windows.Forms;

namespace WeiShopClient
{
    static class Program
    {
        /// <summary>
        /// Shared logger; dbClass.GetSingle writes database errors to it.
        /// </summary>
        public static Mylog MyLogP = new Mylog();

        public static string SY_PATH;
        public static string SY_DOMAIN;
        public static string SY_SCOMPANYNO;
        public static string SY_PSD;

        public static string DB_SERVER_IP;
        public static string DB_DBNAME;
        public static string DB_DBUSER;
        public static string DB_DBPASSWORD;
        public static string DB_TABLE_NAME;

        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FormMain());
        }
    }
}
