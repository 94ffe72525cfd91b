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
                // Handlers run before LogString is assigned, so a handler reading Temp still gets
                // the previous text.
                if (LogString != value)
                {
                    //触发事件
                    _OntempChange(this, new EventArgs());
                }
                LogString = value;
            }
        }
        public string LogString="";
        public void WriteLog(int handl, string message)
        {
            Temp = DateTime.Now.ToLongTimeString().ToString() + ";" + handl + message + Environment.NewLine + LogString;
            // This is a second assignment through Temp, so listeners are told twice for each
            // WriteLog call.
            Temp += " ";
            //如果不小于18000; 则切割掉9000字
            if (Program.MyLogP.LogString.Length >= 18000)
            {
                // This assigns the field directly and skips Temp, so removing the first 9000
                // characters tells no listener.
                LogString = LogString.Substring(9000);
            }

           
        }

    }
}
