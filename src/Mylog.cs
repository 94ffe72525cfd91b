using System;

namespace WeiShopClient
{
    class Mylog
    {

        public delegate void tempChange(object sender, EventArgs e);       
        private tempChange _OntempChange;

        public event tempChange OntempChange
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { _OntempChange += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { _OntempChange -= value; }
        }

        public string Temp { get {
            return LogString; 
        }
            set {
                bool changed = LogString != value;
                LogString = value;
                if (changed && _OntempChange != null)
                {
                    //触发事件
                    _OntempChange(this, new EventArgs());
                }
            }
        }
        public string LogString="";
        public void WriteLog(int handl, string message)
        {
            Temp = DateTime.Now.ToLongTimeString().ToString() + ";" + handl + message + Environment.NewLine + LogString;
            //如果不小于18000; 则保留最新的9000字
            if (Program.MyLogP.LogString.Length >= 18000)
            {
                Temp = LogString.Substring(0, 9000);
            }

           
        }

    }
}
