/*
 * Starts ZalriNex as a Windows service; ServiceBase.Run blocks until the service stops.
 */
using System.ServiceProcess;

namespace PrivaLor
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new ZalriNex());
        }
    }
}
