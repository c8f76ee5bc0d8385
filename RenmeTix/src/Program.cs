/*
 * Entry point that hands the single export service to the service control manager to run.
 */
using System.ServiceProcess;

namespace RenmeTix
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun = new ServiceBase[] 
			{ 
				new Auto_Export_File() 
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
