// Stand-in del servidor de aplicaciones: implementa IKNmHISACWCF sobre una base SQLite en memoria
// (datos.sql). Cada respuesta sale de la entrada y de los datos; no es el servidor real.
using KNmHISACBD.ServiceReference;
using Mono.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;

namespace AppServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class ServicioKNmHISAC : IKNmHISACWCF
    {
        class Proceso
        {
            public int hechas;
            public int total;
            public string error = "";
        }

        static SqliteConnection g_conexion;
        static readonly Dictionary<int, Proceso> g_procesos = new Dictionary<int, Proceso>();

        //Datos de la sesion
        string g_usuario;
        object g_empresa;

        public static void CrearBaseDatos()
        {
            lock (g_procesos)
            {
                if (g_conexion != null)
                    return;
                g_conexion = new SqliteConnection("Data Source=:memory:");
                g_conexion.Open();
                using (StreamReader sr = new StreamReader(typeof(ServicioKNmHISAC).Assembly.GetManifestResourceStream("datos.sql")))
                using (SqliteCommand cmd = new SqliteCommand(sr.ReadToEnd(), g_conexion))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Ejecuta la sentencia con valores[desde], valores[desde + 1], … como @p1, @p2, … y la
        /// empresa de la sesion como @empresa. Devuelve las filas; afectadas, las filas cambiadas.
        /// </summary>
        List<object[]> Leer(string sentencia, object[] valores, int desde, out string[] columnas, out int afectadas)
        {
            lock (g_conexion)
            {
                using (SqliteCommand cmd = new SqliteCommand(sentencia, g_conexion))
                {
                    for (int i = desde; valores != null && i < valores.Length; i++)
                        cmd.Parameters.AddWithValue("@p" + (i - desde + 1), valores[i] ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@empresa", g_empresa ?? DBNull.Value);
                    using (SqliteDataReader dr = cmd.ExecuteReader())
                    {
                        columnas = new string[dr.FieldCount];
                        for (int i = 0; i < columnas.Length; i++)
                            columnas[i] = dr.GetName(i);
                        List<object[]> filas = new List<object[]>();
                        while (dr.Read())
                        {
                            object[] fila = new object[columnas.Length];
                            for (int i = 0; i < fila.Length; i++)
                                fila[i] = dr.IsDBNull(i) ? null : dr.GetValue(i);
                            filas.Add(fila);
                        }
                        dr.Close();
                        afectadas = dr.RecordsAffected;
                        return filas;
                    }
                }
            }
        }

        List<object[]> Consultar(string sentencia, params object[] valores)
        {
            string[] columnas;
            int afectadas;
            return Leer(sentencia, valores, 0, out columnas, out afectadas);
        }

        void VerificarSesion()
        {
            if (g_usuario == null)
                throw new FaultException("Sesión no iniciada");
        }

        /// <summary>
        /// Resultado de EjecutarSQL: una consulta da su numero de filas y, en pDataOUT, sus columnas
        /// seguidas de sus valores fila por fila; otra sentencia, las filas afectadas.
        /// </summary>
        int Ejecutar(string sentencia, object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = new object[0];
            pStError = "";
            try
            {
                string[] columnas;
                int afectadas;
                List<object[]> filas = Leer(sentencia, pDataIN, 1, out columnas, out afectadas);
                if (columnas.Length == 0)
                    return afectadas;
                List<object> datos = new List<object>(columnas);
                foreach (object[] fila in filas)
                    datos.AddRange(fila);
                pDataOUT = datos.ToArray();
                return filas.Count;
            }
            catch (SqliteException ex)
            {
                pStError = ex.Message;
                return -1;
            }
        }

        #region Paquetes de datos (texto: columnas en la primera linea, una fila por linea, campos separados por tabulador)

        static string Paquete(string[] columnas, List<object[]> filas)
        {
            StringBuilder sb = new StringBuilder(string.Join("\t", columnas));
            foreach (object[] fila in filas)
                sb.Append("\n").Append(string.Join("\t", fila));
            return sb.ToString();
        }

        static string[][] LeerPaquete(object paquete)
        {
            return Convert.ToString(paquete).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split('\t')).ToArray();
        }

        string Tabla(string ProviderName)
        {
            if (Consultar("SELECT name FROM sqlite_master WHERE type = 'table' AND name = @p1", ProviderName).Count == 0)
                throw new FaultException("Proveedor no encontrado: " + ProviderName);
            return "\"" + ProviderName + "\"";
        }

        string[] Columnas(string tabla)
        {
            string[] columnas;
            int afectadas;
            Leer("SELECT * FROM " + tabla + " WHERE 0", null, 0, out columnas, out afectadas);
            return columnas;
        }

        static string Columna(string[] columnas, string columna)
        {
            if (!columnas.Contains(columna))
                throw new FaultException("Columna no encontrada: " + columna);
            return "\"" + columna + "\"";
        }

        string Seleccionar(string tabla, string[] campos, object[] valores)
        {
            string[] columnas = Columnas(tabla);
            string[] condiciones = campos.Select((c, i) => Columna(columnas, c) + " = @p" + (i + 1)).ToArray();
            int afectadas;
            List<object[]> filas = Leer("SELECT * FROM " + tabla + " WHERE " + string.Join(" AND ", condiciones), valores, 0, out columnas, out afectadas);
            return Paquete(columnas, filas);
        }

        #endregion

        #region IAppServer

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            VerificarSesion();
            string tabla = Tabla(ProviderName);
            string[][] paquete = LeerPaquete(Delta);
            string[] columnas = Columnas(tabla);
            string[] campos = paquete[0].Select(c => Columna(columnas, c)).ToArray();
            string sentencia = "INSERT INTO " + tabla + " (" + string.Join(", ", campos) + ") VALUES (" + string.Join(", ", campos.Select((c, i) => "@p" + (i + 1))) + ")";
            List<string> errores = new List<string>();
            for (int i = 1; i < paquete.Length; i++)
            {
                try
                {
                    Consultar(sentencia, paquete[i]);
                }
                catch (SqliteException ex)
                {
                    errores.Add(ex.Message);
                }
            }
            ErrorCount = errores.Count;
            return errores.Count == 0 ? null : string.Join("\n", errores);
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            VerificarSesion();
            string tabla = Tabla(ProviderName);
            string[] columnas;
            int afectadas;
            List<object[]> filas = Leer(string.IsNullOrEmpty(CommandText) ? "SELECT * FROM " + tabla : CommandText, Params, 0, out columnas, out afectadas);
            if (Count >= 0 && filas.Count > Count)
                filas.RemoveRange(Count, filas.Count - Count);
            RecsOut = filas.Count;
            return Paquete(columnas, filas);
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            VerificarSesion();
            string tabla = Tabla(ProviderName);
            return Seleccionar(tabla, new[] { Columnas(tabla)[0] }, Data);
        }

        public object AS_GetProviderNames()
        {
            VerificarSesion();
            return string.Join("\n", Consultar("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name").Select(f => f[0]));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            VerificarSesion();
            return string.Join("\t", Columnas(Tabla(ProviderName)));
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            VerificarSesion();
            string[][] paquete = LeerPaquete(Row);
            return Seleccionar(Tabla(ProviderName), paquete[0], paquete[1]);
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            VerificarSesion();
            Tabla(ProviderName);
            string[] columnas;
            int afectadas;
            Leer(CommandText, Params == null ? null : new[] { Params }, 0, out columnas, out afectadas);
            Params = afectadas;
        }

        #endregion

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            List<object[]> filas = Consultar("SELECT codigo, nombre FROM USUARIOS WHERE codigo = @p1 AND clave = @p2", pDataIN);
            if (filas.Count == 0)
            {
                pDataOUT = new object[0];
                pStError = "Usuario o clave no válidos";
                return 1;
            }
            g_usuario = (string)filas[0][0];
            pDataOUT = filas[0];
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            string pStError;
            return EjecutarSPS(pDataIN, out pDataOUT, out pStError);
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            VerificarSesion();
            Consultar("INSERT INTO SALIDAS (programa, usuario, fecha) VALUES (@p1, @p2, @p3)", pStCodProg, g_usuario, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            VerificarSesion();
            pDataOUT = new object[pArrPrograma.Length];
            for (int i = 0; i < pArrPrograma.Length; i++)
            {
                List<object[]> filas = Consultar("SELECT ruta FROM PROGRAMAS WHERE codigo = @p1", pArrPrograma[i]);
                pDataOUT[i] = filas.Count == 0 ? "" : filas[0][0] + (string.IsNullOrEmpty(pStParams) ? "" : " " + pStParams);
            }
        }

        public int GenerarRMT(object[] pDataIN)
        {
            VerificarSesion();
            Consultar("INSERT INTO RMT (usuario, datos) VALUES (@p1, @p2)", g_usuario, string.Join("|", pDataIN));
            return Convert.ToInt32(Consultar("SELECT COUNT(*) FROM RMT")[0][0]);
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            VerificarSesion();
            g_empresa = pDataIN[0];
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            VerificarSesion();
            return Ejecutar(Convert.ToString(pDataIN[0]), pDataIN, out pDataOUT, out pStError);
        }

        public int EjecutarSPS(object[] pDataIn, out object[] pDataOut, out string pStError)
        {
            VerificarSesion();
            List<object[]> filas = Consultar("SELECT sentencia FROM PROCEDIMIENTOS WHERE nombre = @p1", pDataIn[0]);
            if (filas.Count == 0)
            {
                pDataOut = new object[0];
                pStError = "Procedimiento no encontrado: " + pDataIn[0];
                return -1;
            }
            return Ejecutar((string)filas[0][0], pDataIn, out pDataOut, out pStError);
        }

        /// <summary>
        /// Ejecuta las sentencias una tras otra en otro hilo y devuelve el numero del proceso.
        /// </summary>
        public int Procesar(object[] pDataIn, out object[] pDataOut, out string pStError)
        {
            VerificarSesion();
            Proceso proceso = new Proceso { total = pDataIn.Length };
            int numero;
            lock (g_procesos)
            {
                numero = g_procesos.Count + 1;
                g_procesos.Add(numero, proceso);
            }
            ThreadPool.QueueUserWorkItem(estado =>
            {
                foreach (object sentencia in pDataIn)
                {
                    try
                    {
                        Consultar(Convert.ToString(sentencia));
                    }
                    catch (Exception ex)
                    {
                        proceso.error = ex.Message;
                    }
                    proceso.hechas++;
                }
            });
            pDataOut = new object[] { numero };
            pStError = "";
            return numero;
        }

        public int Progreso(object[] pDataIn, out object[] pDataOut, out string pStError)
        {
            VerificarSesion();
            Proceso proceso;
            lock (g_procesos)
                g_procesos.TryGetValue(Convert.ToInt32(pDataIn[0]), out proceso);
            if (proceso == null)
            {
                pDataOut = new object[0];
                pStError = "Proceso no encontrado: " + pDataIn[0];
                return -1;
            }
            pDataOut = new object[] { proceso.hechas, proceso.total, proceso.error };
            pStError = "";
            return proceso.total == 0 ? 100 : proceso.hechas * 100 / proceso.total;
        }
    }
}
