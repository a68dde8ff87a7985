/*
 * Exercises KNmHISAC the way its client does, against the AppServer host opened in-process on a
 * free loopback port. xUnit builds a new instance per test, so each test opens its own host and
 * closes it in Dispose. Every host reuses one static port and one in-memory database that lives
 * for the whole process, so parallel runs are disabled. Conectar and SQL wrap login and
 * EjecutarSQL with their success checks. CaerEnlace drops the link, so the tests can check which
 * calls reconnect and log in again and which throw the idle-time message.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KNmHISACBD.Tests
{
    /// <summary>
    /// KNmHISAC como lo usa su cliente, contra el stand-in del servidor de aplicaciones alojado en
    /// este proceso.
    /// </summary>
    public class KNmHISACTests : IDisposable
    {
        /// <summary>
        /// Text expected in the COMException from calls that do not retry after the link drops.
        /// </summary>
        const string Inactividad = "El tiempo de inactividad ha sido superado";
        /// <summary>
        /// Set once per process, so every host opened by any instance or by CaerEnlace binds this
        /// same port.
        /// </summary>
        static readonly int g_puerto = PuertoLibre();
        /// <summary>
        /// The database is created only on the first Abrir, so rows written by one test remain
        /// visible to later tests.
        /// </summary>
        ServiceHost g_host = AppServer.Program.Abrir(g_puerto);
        object g_owner = null;

        static int PuertoLibre()
        {
            // Port 0 lets the OS choose a free port, and the listener is stopped so the host can
            // bind that port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return puerto;
        }

        public void Dispose()
        {
            g_host.Close();
        }

        KNmHISAC Conectar(string usuario = "admin", string clave = "admin123")
        {
            KNmHISAC hisac = new KNmHISAC();
            hisac.Set_Appserver("localhost", g_puerto.ToString());
            object pDataOUT;
            string pStError;
            // A rejected login fails the calling test here, before it runs its own checks.
            Assert.Equal(0, hisac.ProgramLogin(new object[] { usuario, clave }, out pDataOUT, out pStError));
            return hisac;
        }

        /// <summary>Cae el enlace: cierra el servicio y lo abre de nuevo en el mismo puerto.</summary>
        void CaerEnlace()
        {
            // Closing the host breaks open channels, and the session (logged-in user, company)
            // goes with it, because the service holds that state per session instance.
            g_host.Close();
            g_host = AppServer.Program.Abrir(g_puerto);
        }

        /// <summary>
        /// Checks the return value (rows for a query, affected rows otherwise) and an empty error,
        /// then unwraps pDataOUT.
        /// </summary>
        static object[] SQL(KNmHISAC hisac, int esperado, params object[] pDataIN)
        {
            object pDataOUT;
            string pStError;
            Assert.Equal(esperado, hisac.EjecutarSQL(pDataIN, out pDataOUT, out pStError));
            Assert.Equal("", pStError);
            return (object[])pDataOUT;
        }

        [Fact]
        public void ProgramLogin_AceptaClaveBuenaYRechazaMala()
        {
            KNmHISAC hisac = new KNmHISAC();
            hisac.Set_Appserver("localhost", g_puerto.ToString());
            object pDataOUT;
            string pStError;
            Assert.Equal(0, hisac.ProgramLogin(new object[] { "admin", "admin123" }, out pDataOUT, out pStError));
            // On success pDataOUT is the matched user row: code, then name.
            Assert.Equal(new object[] { "admin", "Administrador" }, (object[])pDataOUT);
            Assert.Equal("", pStError);
            Assert.Equal(1, hisac.ProgramLogin(new object[] { "admin", "mala" }, out pDataOUT, out pStError));
            Assert.Empty((object[])pDataOUT);
            Assert.Equal("Usuario o clave no válidos", pStError);
            hisac.Dispose();
        }

        [Fact]
        public void BuscarFechaServidor_DaElRelojDelServidor()
        {
            KNmHISAC hisac = Conectar();
            Assert.InRange(hisac.BuscarFechaServidor(), DateTime.Now.AddSeconds(-5), DateTime.Now.AddSeconds(5));
            hisac.Dispose();
        }

        [Fact]
        public void AsignaEmpresa_LlegaALasConsultasComoEmpresa()
        {
            KNmHISAC hisac = Conectar();
            hisac.AsignaEmpresa(new object[] { "02" });
            // @empresa is bound from the company set by AsignaEmpresa, and SQLite integers come
            // back as long, hence 4L and 5L after the column name.
            Assert.Equal(new object[] { "codigo", 4L, 5L }, SQL(hisac, 2, "SELECT codigo FROM EMPLEADOS WHERE empresa = @empresa ORDER BY codigo"));
            hisac.Dispose();
        }

        [Fact]
        public void EjecutarSQL_ConsultaYActualiza()
        {
            KNmHISAC hisac = Conectar();
            Assert.Equal(new object[] { "codigo", "nombre", 1L, "Ana Gómez", 2L, "Luis Pérez" },
                SQL(hisac, 2, "SELECT codigo, nombre FROM EMPLEADOS WHERE codigo <= @p1 ORDER BY codigo", 2));
            // A statement with no result columns returns the affected count (3 rows of company 01)
            // and an empty pDataOUT.
            Assert.Empty(SQL(hisac, 3, "UPDATE EMPLEADOS SET nombre = nombre WHERE empresa = @p1", "01"));
            hisac.Dispose();
        }

        [Fact]
        public void EjecutarSPS_EjecutaElProcedimiento()
        {
            KNmHISAC hisac = Conectar();
            hisac.AsignaEmpresa(new object[] { "01" });
            object pDataOut;
            string pStError;
            // pDataIn[0] names the stored statement and later elements bind from @p1 on (here 2 as
            // @p1), with the company above as @empresa.
            Assert.Equal(2, hisac.EjecutarSPS(new object[] { "EMPLEADOS_EMPRESA", 2 }, out pDataOut, out pStError));
            Assert.Equal(new object[] { "codigo", "nombre", 2L, "Luis Pérez", 3L, "Marta Ruiz" }, (object[])pDataOut);
            hisac.Dispose();
        }

        [Fact]
        public void Generic_EjecutaElProcedimientoYAceptaDBNull()
        {
            KNmHISAC hisac = Conectar();
            hisac.AsignaEmpresa(new object[] { "02" });
            object pDataOUT;
            Assert.Equal(2, hisac.Generic(new object[] { "EMPLEADOS_EMPRESA", 1 }, out pDataOUT));
            Assert.Equal(new object[] { "codigo", "nombre", 4L, "Jorge Díaz", 5L, "Sofía León" }, (object[])pDataOUT);
            // DBNull.Value in place of the array is expected to give -1 and an empty array rather
            // than throw.
            Assert.Equal(-1, hisac.Generic(DBNull.Value, out pDataOUT));
            Assert.Empty((object[])pDataOUT);
            hisac.Dispose();
        }

        [Fact]
        public void ProcesarYProgreso_LleganAlCienPorCiento()
        {
            KNmHISAC hisac = Conectar();
            object pDataOut;
            string pStError;
            // The second statement fails on a missing table, but the worker records the message
            // and still counts the statement, so progress can reach 100.
            int numero = hisac.Procesar(new object[] { "UPDATE EMPLEADOS SET nombre = nombre", "SELECT * FROM NOEXISTE" }, out pDataOut, out pStError);
            Assert.Equal(new object[] { numero }, (object[])pDataOut);
            int avance = 0;
            // Polls up to 100 times, 50 ms apart (about 5 s), because Procesar returns before its
            // statements run on another thread.
            for (int i = 0; i < 100 && avance < 100; i++, Thread.Sleep(50))
                avance = hisac.Progreso(new object[] { numero }, out pDataOut, out pStError);
            Assert.Equal(100, avance);
            object[] estado = (object[])pDataOut;
            // estado is {done, total, last error}, and both counts are 2 here.
            Assert.Equal(new object[] { 2, 2 }, new[] { estado[0], estado[1] });
            Assert.Contains("NOEXISTE", (string)estado[2]);
            hisac.Dispose();
        }

        [Fact]
        public void ActualizarSalidasYGenerarRMT_GuardanFilasDelUsuario()
        {
            KNmHISAC hisac = Conectar();
            hisac.ActualizarSalidas("NOMINA");
            int total = hisac.GenerarRMT(new object[] { "A", 7 });
            Assert.Equal(new object[] { "programa", "usuario", "NOMINA", "admin" }, SQL(hisac, 1, "SELECT programa, usuario FROM SALIDAS"));
            // GenerarRMT returns the RMT row count, which must match COUNT(*) read back as long.
            Assert.Equal(new object[] { "COUNT(*)", (long)total }, SQL(hisac, 1, "SELECT COUNT(*) FROM RMT"));
            // GenerarRMT stores pDataIN joined with '|', so {"A", 7} is saved as "A|7".
            Assert.Equal(new object[] { "usuario", "admin" }, SQL(hisac, 1, "SELECT usuario FROM RMT WHERE datos = @p1", "A|7"));
            hisac.Dispose();
        }

        [Fact]
        public void BuscarPathProgramaArreglo_DaLaRutaDeCadaPrograma()
        {
            KNmHISAC hisac = Conectar();
            object pDataOUT;
            hisac.BuscarPathProgramaArreglo(new object[] { "NOMINA", "NOEXISTE", "HISTO" }, "/e", "U", "admin", out pDataOUT);
            // Each code maps to its path, a space and pStParams; an unknown code leaves "" in its
            // slot.
            Assert.Equal(new object[] { @"C:\Kactus\NmNomina.exe /e", "", @"C:\Kactus\NmHistoria.exe /e" }, (object[])pDataOUT);
            hisac.Dispose();
        }

        [Fact]
        public void AS_GetProviderNames_DaLasTablas()
        {
            KNmHISAC hisac = Conectar();
            Assert.Equal("EMPLEADOS\nPROCEDIMIENTOS\nPROGRAMAS\nRMT\nSALIDAS\nUSUARIOS", hisac.AS_GetProviderNames());
            hisac.Dispose();
        }

        [Fact]
        public void AS_GetRecords_ConvierteLosParametros()
        {
            KNmHISAC hisac = Conectar();
            int recsOut;
            object parametros = DBNull.Value;
            // Count 2 trims the reply to two rows, and null CommandText reads the whole table. The
            // reply is a packet with the header line first, and a DBNull.Value parametros is
            // expected back as "".
            Assert.Equal("codigo\tnombre\tempresa\n1\tAna Gómez\t01\n2\tLuis Pérez\t01", hisac.AS_GetRecords("EMPLEADOS", 2, out recsOut, 0, null, ref parametros, ref g_owner));
            Assert.Equal(2, recsOut);
            Assert.Equal("", parametros);
            // A single value is expected to bind as @p1, and an array as @p1, @p2 in order.
            parametros = 4;
            Assert.Equal("nombre\nJorge Díaz", hisac.AS_GetRecords("EMPLEADOS", -1, out recsOut, 0, "SELECT nombre FROM EMPLEADOS WHERE codigo = @p1", ref parametros, ref g_owner));
            parametros = new object[] { "02", 5 };
            Assert.Equal("nombre\nSofía León", hisac.AS_GetRecords("EMPLEADOS", -1, out recsOut, 0, "SELECT nombre FROM EMPLEADOS WHERE empresa = @p1 AND codigo = @p2", ref parametros, ref g_owner));
            hisac.Dispose();
        }

        [Fact]
        public void AS_GetParams_DaLasColumnas()
        {
            KNmHISAC hisac = Conectar();
            Assert.Equal("codigo\tnombre\tempresa", hisac.AS_GetParams("EMPLEADOS", ref g_owner));
            Assert.Equal("codigo\truta", hisac.AS_GetParams("PROGRAMAS", ref g_owner));
            hisac.Dispose();
        }

        [Fact]
        public void AS_DataRequest_DaLasFilasDeLaClave()
        {
            KNmHISAC hisac = Conectar();
            // The key is the table's first column, so {3} selects codigo 3, while DBNull.Value
            // matches nothing and leaves only the header.
            Assert.Equal("codigo\tnombre\tempresa\n3\tMarta Ruiz\t01", hisac.AS_DataRequest("EMPLEADOS", new object[] { 3 }));
            Assert.Equal("codigo\tnombre\tempresa", hisac.AS_DataRequest("EMPLEADOS", DBNull.Value));
            hisac.Dispose();
        }

        [Fact]
        public void AS_RowRequest_DaLasFilasQueCoinciden()
        {
            KNmHISAC hisac = Conectar();
            // Row is a packet whose first line names the columns to match and whose second line
            // gives their values.
            Assert.Equal("codigo\tnombre\tempresa\n5\tSofía León\t02", hisac.AS_RowRequest("EMPLEADOS", "empresa\tnombre\n02\tSofía León", 0, ref g_owner));
            hisac.Dispose();
        }

        [Fact]
        public void AS_ApplyUpdates_DaDBNullSinErroresYCuentaLosErrores()
        {
            KNmHISAC hisac = Conectar();
            int errores;
            // A batch with no failures is expected back as DBNull.Value and zero errors.
            Assert.Equal(DBNull.Value, hisac.AS_ApplyUpdates("EMPLEADOS", "codigo\tnombre\tempresa\n6\tEva Ríos\t03\n7\tIván Sanz\t03", -1, out errores, ref g_owner));
            Assert.Equal(0, errores);
            // The repeated code 6 is expected to fail on its own while code 8 is still inserted,
            // giving a string result and one error.
            Assert.IsType<string>(hisac.AS_ApplyUpdates("EMPLEADOS", "codigo\tnombre\tempresa\n6\tRepetido\t03\n8\tPaula Mora\t03", -1, out errores, ref g_owner));
            Assert.Equal(1, errores);
            Assert.Equal(new object[] { "nombre", "Eva Ríos", "Iván Sanz", "Paula Mora" }, SQL(hisac, 3, "SELECT nombre FROM EMPLEADOS WHERE empresa = '03' ORDER BY codigo"));
            // Deletes the company 03 rows so codes 6 to 8 do not clash with later inserts in this
            // process.
            SQL(hisac, 3, "DELETE FROM EMPLEADOS WHERE empresa = '03'");
            hisac.Dispose();
        }

        [Fact]
        public void AS_Execute_DevuelveLasFilasAfectadasEnParams()
        {
            KNmHISAC hisac = Conectar();
            object parametros = "02";
            hisac.AS_Execute("EMPLEADOS", "UPDATE EMPLEADOS SET nombre = nombre WHERE empresa = @p1", ref parametros, ref g_owner);
            // The affected row count comes back in Params, replacing the value passed in.
            Assert.Equal(2, parametros);
            hisac.Dispose();
        }

        [Fact]
        public void Dispose_CierraElCanal()
        {
            KNmHISAC hisac = Conectar();
            hisac.Dispose();
            Assert.Throws<COMException>(() => hisac.BuscarFechaServidor());
        }

        [Fact]
        public void ErrorDelServidor_LlegaComoCOMExceptionConSuMensaje()
        {
            KNmHISAC hisac = new KNmHISAC();
            hisac.Set_Appserver("localhost", g_puerto.ToString());
            object pDataOUT;
            string pStError;
            Assert.Equal("Sesión no iniciada", Assert.Throws<COMException>(() => hisac.EjecutarSQL(new object[] { "SELECT 1" }, out pDataOUT, out pStError)).Message);
            hisac.Dispose();
        }

        [Fact]
        public void EnlaceCaido_EjecutarSQLYAS_GetRecordsReconectanYRepitenElIngreso()
        {
            KNmHISAC hisac = Conectar();
            CaerEnlace();
            // After the drop, EjecutarSQL is expected to reconnect, repeat the login and still
            // return the row.
            Assert.Equal(new object[] { "codigo", 1L }, SQL(hisac, 1, "SELECT codigo FROM EMPLEADOS WHERE codigo = @p1", 1));
            CaerEnlace();
            int recsOut;
            object parametros = DBNull.Value;
            // Count 1 keeps only the first row of the ordered query.
            Assert.Equal("codigo\truta\nHISTO\tC:\\Kactus\\NmHistoria.exe", hisac.AS_GetRecords("PROGRAMAS", 1, out recsOut, 0, "SELECT * FROM PROGRAMAS ORDER BY codigo", ref parametros, ref g_owner));
            hisac.Dispose();
        }

        [Fact]
        public void EnlaceCaido_AS_ExecuteEjecutarSPSYAS_ApplyUpdatesNoReintentan()
        {
            object pDataOut;
            string pStError;
            int errores;
            object parametros = "01";
            Action<KNmHISAC>[] llamadas =
            {
                hisac => hisac.AS_Execute("EMPLEADOS", "UPDATE EMPLEADOS SET nombre = nombre WHERE empresa = @p1", ref parametros, ref g_owner),
                hisac => hisac.EjecutarSPS(new object[] { "EMPLEADOS_EMPRESA", 1 }, out pDataOut, out pStError),
                hisac => hisac.AS_ApplyUpdates("EMPLEADOS", "codigo\tnombre\tempresa\n9\tEva Ríos\t04", -1, out errores, ref g_owner),
            };
            // Each call gets a freshly connected object and its own drop, so the calls do not
            // affect one another.
            foreach (Action<KNmHISAC> llamada in llamadas)
            {
                KNmHISAC hisac = Conectar();
                CaerEnlace();
                Assert.Contains(Inactividad, Assert.Throws<COMException>(() => llamada(hisac)).Message);
                hisac.Dispose();
            }
        }

        [Fact]
        public void EnlaceCaido_ProcesarDevuelveCeroYElError()
        {
            KNmHISAC hisac = Conectar();
            CaerEnlace();
            object pDataOut;
            string pStError;
            // Procesar does not throw after a drop: it returns 0, puts 0 in pDataOut and fills
            // pStError.
            Assert.Equal(0, hisac.Procesar(new object[] { "SELECT 1" }, out pDataOut, out pStError));
            Assert.Equal(0, pDataOut);
            Assert.NotEqual("", pStError);
            hisac.Dispose();
        }

        [Fact]
        public void EnlaceCaido_IngresoRepetidoFallidoDaCOMException()
        {
            KNmHISAC hisac = Conectar("consulta", "consulta1");
            // Changing this user's password makes the repeated login after the drop fail, and its
            // message must surface as the COMException.
            SQL(hisac, 1, "UPDATE USUARIOS SET clave = @p1 WHERE codigo = @p2", "cambiada", "consulta");
            CaerEnlace();
            object pDataOUT;
            string pStError;
            Assert.Equal("Usuario o clave no válidos", Assert.Throws<COMException>(() => hisac.EjecutarSQL(new object[] { "SELECT 1" }, out pDataOUT, out pStError)).Message);
            hisac.Dispose();
        }
    }
}
