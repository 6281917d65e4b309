/*
 * Calls load on three processors in turn, then sleeps forever so the process never exits.
 */
using System.Threading;

class Program
{
    static void Main()
    {
        new BLL.LocalApp.ICMR().load();
        new DataServer.LocalApp.LabReportGeneration().load();
        new EmailProcess_JalvaNia().load();
        Thread.Sleep(Timeout.Infinite);
    }
}
