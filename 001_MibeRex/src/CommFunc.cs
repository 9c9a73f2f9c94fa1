using System;
using AS;
using Microsoft.Win32.TaskScheduler;


namespace MibeRex
{
    public class T_CONNECTION_CS
    {
        public String strLocalName;
        public String strRemoteName;
        public String strUserName;
    }

    public class T_PRINTER_CS
    {
        public String szSect;
        public String szName;
        public String szManufacture;
        public String szModel;
        public String szBusid;
        public String szStatus;
    }

    public class CommFunction
    {
    }
}
