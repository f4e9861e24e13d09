/*
 * Prepares the process environment, then runs CVService as the only service in this process.
 */
using System;
using System.ServiceProcess;
using Microsoft.Win32;

namespace CVService
{
    static class Program
    {
        static void Main()
        {
            var path = AppDomain.CurrentDomain.BaseDirectory;
            // This makes the relative model paths resolve beside the executable.
            System.IO.Directory.SetCurrentDirectory(path);
            // Putting the executable's folder first on PATH lets libraries stored beside it be
            // found.
            System.Environment.SetEnvironmentVariable("PATH", path + ";" + System.Environment.GetEnvironmentVariable("PATH"));
            ServiceBase.Run(new ServiceBase[] { new CVService() });
        }
    }
}
