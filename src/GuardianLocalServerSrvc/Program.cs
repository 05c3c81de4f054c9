using System.ServiceProcess;

namespace GuardianLocalServerSrvc
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new GuardianLocalServerSvrc()
            };
            // Blocks until the service stops; it only runs when started by the Service Control
            // Manager.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
