/*
 * Entry point: hands a Service1 instance to the service controller via ServiceBase.Run.
 */
using System.ServiceProcess;

namespace VSS_Service
{
    public enum StreamType
    {
        Local,
        FTP
    }

    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new Service1() });
        }
    }
}
