/*
 * Entry point that hands the service to the service control manager.
 */
using System.ServiceProcess;

namespace CymeLor
{
    public static class Program
    {
        public static void Main()
        {
            ServiceBase.Run(new CymeLorService());
        }
    }
}
