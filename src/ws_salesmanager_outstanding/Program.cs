/*
 * Entry point: hands one Service1 instance to the Windows service control manager through
 * ServiceBase.Run.
 */
using System.ServiceProcess;

namespace ws_salesmanager_outstanding
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new Service1() 
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
