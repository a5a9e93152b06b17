// Stand-in for the app server: starts ServidorApp on 127.0.0.1:PORT, with the user and password
// that ProgramLogin accepts, and runs until it is stopped.
using System;
using System.Threading;

namespace AppServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            ServidorApp servidor = new ServidorApp(int.Parse(args[0]), args[1], args[2]);
            servidor.Iniciar();
            Console.WriteLine("Servidor de aplicaciones (stand-in) en net.tcp://127.0.0.1:" + servidor.Puerto + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
