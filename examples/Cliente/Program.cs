// Ejemplo: hace la parte del cliente COM de escritorio, que crea KNmHISAC y lo llama por sus
// interfaces IKNmHISAC y Midas.IAppServer.
using KNmHISACBD;
using System;

namespace Cliente
{
    static class Program
    {
        static int Main(string[] args)
        {
            // Needs server, port, user and password, and a fifth argument replaces the default
            // query. Returns 2 on too few arguments, 1 on a rejected login and 0 otherwise.
            if (args.Length < 4)
            {
                Console.WriteLine("Uso: Cliente.exe servidor puerto usuario clave [sentencia]");
                return 2;
            }
            KNmHISAC objeto = new KNmHISAC();
            // Both variables refer to the one object, which is disposed once on each exit path.
            IKNmHISAC hisac = objeto;
            Midas.IAppServer appServer = objeto;

            hisac.Set_Appserver(args[0], args[1]);
            object pDataOUT;
            string pStError;
            // A return of 1 means the login was rejected, and pStError then carries the reason.
            if (hisac.ProgramLogin(new object[] { args[2], args[3] }, out pDataOUT, out pStError) == 1)
            {
                Console.WriteLine(pStError);
                objeto.Dispose();
                return 1;
            }
            Console.WriteLine("Fecha del servidor: " + hisac.BuscarFechaServidor());

            // Provider names arrive as one newline-separated string, and only the first is read
            // below.
            string[] proveedores = ((string)appServer.AS_GetProviderNames()).Split('\n');
            Console.WriteLine("Proveedores: " + string.Join(", ", proveedores));

            int registros;
            object parametros = DBNull.Value;
            object ownerData = null;
            object datos = appServer.AS_GetRecords(proveedores[0], -1, out registros, 0, "", ref parametros, ref ownerData);
            Console.WriteLine("Registros de " + proveedores[0] + " (" + registros + "):");
            Console.WriteLine(datos);

            string sentencia = args.Length > 4 ? args[4] : "SELECT codigo, nombre, empresa FROM EMPLEADOS ORDER BY codigo";
            int resultado = hisac.EjecutarSQL(new object[] { sentencia }, out pDataOUT, out pStError);
            Console.WriteLine("EjecutarSQL: " + resultado);
            // pDataOUT is flat: the column names first, then each row's values in order.
            Console.WriteLine(string.Join(" | ", (object[])pDataOUT));
            if (pStError != "")
                Console.WriteLine("Error: " + pStError);

            objeto.Dispose();
            return 0;
        }
    }
}
