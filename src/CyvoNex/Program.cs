namespace CyvoNex
{
    static class Program
    {
        /// <summary>
        /// Service entry point: mono-service (or the Windows service manager) runs it.
        /// </summary>
        static void Main()
        {
            // Run blocks until the service stops.
            System.ServiceProcess.ServiceBase.Run(new CyvoNex());
        }
    }
}
