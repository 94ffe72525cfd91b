using System;

namespace WeiShopClient
{
    class Mylog
    {

        public delegate void tempChange(object sender, EventArgs e);       
        /// <summary>
        /// Raised by the Temp setter only when the text changes, so one WriteLog call can fire it
        /// twice: once to add, once to trim.
        /// </summary>
        public event tempChange OntempChange;

        public string Temp { get {
            return LogString; 
        }
            set {
                bool changed = LogString != value;
                LogString = value;
                if (changed && OntempChange != null)
                {
                    //触发事件
                    OntempChange(this, new EventArgs());
                }
            }
        }
        public string LogString="";
        public void WriteLog(int handl, string message)
        {
            // Newest entry goes first; handl 3 with message "ok" gives "<time>;3ok" ahead of the
            // older text.
            Temp = DateTime.Now.ToLongTimeString() + ";" + handl + message + Environment.NewLine + LogString;
            //如果不小于18000; 则保留最新的9000字
            if (Program.MyLogP.LogString.Length >= 18000)
            {
                // Entries are prepended, so the first 9000 characters are the newest.
                Temp = LogString.Substring(0, 9000);
            }

           
        }

    }
}
