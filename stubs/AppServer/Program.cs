// Stand-in for the WCF application service that KGnMgMen talks to, which can't be had here: it
// serves the IKGnMgMenWCF contract over net.tcp from an in-memory SQLite database seeded from seed.sql.
namespace AppServer
{
    using System;
    using System.Threading;

    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            AppServerHost host = new AppServerHost();
            host.Start(port);
            Console.WriteLine("Application server stand-in listening on net.tcp://127.0.0.1:" + port + "/KGnMgMenWCF (Enter or Ctrl+C stops it)");
            // Without a console to read (started in the background), run until the process is stopped.
            if (Console.ReadLine() == null)
            {
                Thread.Sleep(Timeout.Infinite);
            }
            host.Stop();
        }
    }
}
