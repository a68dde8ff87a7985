// Stand-in del servidor de aplicaciones: aloja el servicio IKNmHISACWCF sobre net.tcp para que
// KNmHISAC tenga con quién hablar. No es el servidor real; ver Servicio.cs.
using KNmHISACBD.ServiceReference;
using System;
using System.ServiceModel;
using System.Threading;

namespace AppServer
{
    public static class Program
    {
        /// <summary>
        /// Abre el servicio en net.tcp://localhost:{puerto}/IKNmHISACWCF. La base de datos se crea
        /// la primera vez y se conserva mientras viva el proceso.
        /// </summary>
        public static ServiceHost Abrir(int puerto)
        {
            ServicioKNmHISAC.CrearBaseDatos();
            ServiceHost host = new ServiceHost(typeof(ServicioKNmHISAC));
            host.AddServiceEndpoint(typeof(IKNmHISACWCF), new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:" + puerto + "/IKNmHISACWCF");
            host.Open();
            return host;
        }

        static void Main(string[] args)
        {
            ServiceHost host = Abrir(args.Length > 0 ? int.Parse(args[0]) : 8090);
            Console.WriteLine("Servidor de aplicaciones en " + host.Description.Endpoints[0].Address);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
