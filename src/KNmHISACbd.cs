/*
 * Exposes a remote service to COM clients: KNmHISAC implements the IAppServer data-provider
 * interface and IKNmHISAC, and forwards each data call to a sessionful WCF channel of type
 * IKNmHISACWCF. A client must call Set_Appserver first to open the channel, then ProgramLogin.
 * Both calls store their arguments in fields so that InicializaServer can later replay them and
 * rebuild the session. Each forwarding method converts COM variants to object[] where the service
 * needs it and maps exceptions to COMException. Some methods also reconnect and repeat the call
 * once after a communication failure or timeout. Dispose closes or aborts the channel.
 */
using KNmHISACBD.ServiceReference;
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;



namespace KNmHISACBD
{
    /// <summary>
    /// COM clients bind to this fixed Guid, so changing it or reordering these members breaks
    /// clients built against the interface. Parameters are typed object so COM variants pass
    /// through unchanged, and the class casts them to object[] before calling the service.
    /// </summary>
    [Guid("7387052C-CACF-426A-9E54-07E8F21DAAE4")]
    [ComVisible(true)]
    public interface IKNmHISAC
    {
        /// <summary>
        /// Must run before any other member, because it creates the channel that all of them use.
        /// </summary>
        void Set_Appserver(string servidor, string puerto);
        /// <summary>
        /// InicializaServer treats a returned 1 as a failed login and throws p_txtError.
        /// </summary>
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
        int EjecutarSPS(object pDataIn, out object pDataOut, out string pStError);
        int Procesar(object pDataIn, out object pDataOut, out string pStError);
        int Progreso(object pDataIn, out object pDataOut, out string pStError);
    }

    [ProgId("KNmHISACBD.KNmHISAC")]
    [Guid("12D63000-7F4F-4A25-93D2-BEA5E8869259")]
    [ClassInterface(ClassInterfaceType.AutoDual)] // Esta interfaz genera los métodos y propiedades que tendrá el objeto COM
    // ADVERTENCIA: El uso de ClassInterfaceType.AutoDual puede crear problemas como que la versión no se pueda cambiar.
    // Se recomienda ClassInterfaceType.None y luego proporcionar una interfaz explícita.Class
    [ComVisible(true)]
    public class KNmHISAC : Midas.IAppServer, IKNmHISAC, IDisposable
    {
        /// <summary>
        /// Shared channel proxy used by every forwarding method. Set_Appserver and Dispose cast it
        /// to IClientChannel to abort or close it. Until Set_Appserver runs it is null, so an early
        /// call ends in the general catch as a COMException wrapping a NullReferenceException.
        /// </summary>
        private IKNmHISACWCF com;
        /// <summary>
        /// On timeouts this text is appended directly after the exception type name, for example
        /// "System.TimeoutException" followed by it. Later methods insert two spaces between the
        /// two parts.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        //Datos de conexion e ingreso guardados para poder reconectar con el appserver
        string g_servidor;
        string g_puerto;
        object g_data_in;
        /// <summary>
        /// These two fields only receive the replayed login's outputs. g_Txterror becomes the
        /// COMException message when that login returns 1.
        /// </summary>
        object g_data_out;
        string g_Txterror;

        /// <summary>
        /// COM creation through the ProgId needs this public parameterless constructor. No channel
        /// exists until Set_Appserver is called.
        /// </summary>
        public KNmHISAC()
        {
        }


        /// <summary>
        /// Rebuilds the session after a lost link. It opens a new channel from the stored server
        /// and port, then logs in again with the stored input. It replays arguments saved by
        /// Set_Appserver and ProgramLogin, so both must have run first.
        /// </summary>
        private void InicializaServer()
        {
            // Aborts the current channel and replaces com, which is why the caller's retry runs on
            // a fresh proxy.
            Set_Appserver(g_servidor, g_puerto);
            // ProgramLogin reports a communication failure or timeout by returning 0, not 1. So
            // only a result of 1 from the service makes this throw.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }
        /// <summary>
        /// Each call aborts the channel in com, if any, and replaces it with a new one built from
        /// these two values.
        /// </summary>
        public void Set_Appserver(string servidor, string puerto)
        {
            // Stored before the channel is built, so InicializaServer can rebuild it against the
            // same endpoint.
            g_servidor = servidor;
            g_puerto = puerto;            
            // Abort drops the old session at once without exchanging messages with the server.
            // Only the first call finds com null.
            if (com != null)
            {
                ((IClientChannel)com).Abort();
            }
            // The wrapper's Channel becomes the proxy all other methods use. If building it
            // throws, the exception reaches the caller as is, and com still holds the aborted
            // channel.
            com = new KactusDiscovery.ServiceWrapper<IKNmHISACWCF>(servidor, puerto).Channel;
        }
        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Close is used only when the channel is not Faulted, because Close on a faulted WCF
        /// channel throws. Abort tears it down without any message exchange.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                }
                else
                {
                    ((IClientChannel)com).Close();
                }
            }
        }

        #region Implementación de la interfaz IAppServer (de Midas): esta inplementacion es de metodos que estan definidos en la Interfaz de Delphi (Midas)

        /// <summary>
        /// Data-provider update. A null result becomes DBNull.Value so the COM caller gets an empty
        /// variant instead of nothing. On a dropped link it reconnects, logs in again and repeats
        /// the update once. A timeout is not retried, since the server may already have applied the
        /// update: it is reported as a COM error with the inactivity message.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                object Data = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);                                
                if (Data == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return Data;
                }
            }
            catch (FaultException ex)
            {
                // FaultException derives from CommunicationException, so this handler must stay
                // ahead of the next one. A fault reported by the server is passed on with its
                // message only and is never retried.
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // The retry runs outside the try. If the reconnect or the repeated call fails,
                // that exception reaches the caller unwrapped instead of as a COMException.
                InicializaServer();
                object Data = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);                                
                if (Data == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return Data;
                }
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                // Any other error, such as an invalid cast, keeps its full type name directly in
                // front of its message.
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Reads records through a provider. The service expects Params as object[], so the COM
        /// variant is normalised first. Unlike AS_ApplyUpdates, both a lost link and a timeout
        /// trigger one reconnect and retry.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // A null command is sent as an empty string.
            if (CommandText == null)
                CommandText = "";

            // DBNull becomes "" here and is then wrapped below, so the service receives [""].
            if (Params is DBNull)
                Params = "";

            object[] dataIN;
            // An array is passed as it is, and any other value becomes the only element of a new
            // array. For example, Params = 5 gives [5], and null gives [null] because null is not
            // object[].
            if (Params is object[] && !(Params is DBNull))
            { dataIN = (object[]) Params; }
            else
            {
                dataIN = new object[1];
                dataIN[0] = Params;
            }

            try
            {
                // Whatever the service writes back through ref dataIN is not copied to Params. The
                // retries below reuse the same dataIN.
                object Data = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref dataIN, ref OwnerData);                                

                //Siempre se pasa el ParamExterno como un vacios por defecto
                //>-------------------------------------------------------------------->
                Params = "";
                //<--------------------------------------------------------------------<

                return Data;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                InicializaServer();
                object Data = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref dataIN, ref OwnerData);                                

                //Siempre se pasa el ParamExterno como un vacios por defecto
                //>-------------------------------------------------------------------->
                Params = "";
                //<--------------------------------------------------------------------<

                return Data;
            }
            catch (TimeoutException ex)
            {
                // A timeout here gets the same reconnect and single retry as a lost link.
                InicializaServer();
                object Data = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref dataIN, ref OwnerData);                                

                //Siempre se pasa el ParamExterno como un vacios por defecto
                //>-------------------------------------------------------------------->
                Params = "";
                //<--------------------------------------------------------------------<

                return Data;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        #endregion

        /// <summary>
        /// A DBNull payload is sent as [""], and anything else is cast to object[]. The cast is
        /// outside the try, so a value that is neither an array nor DBNull throws
        /// InvalidCastException straight to the caller. A null passes through as a null array.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] dataIN;
            if (!(Data is DBNull))
            { dataIN = (object[])Data; }
            else
            {
                dataIN = new object[1];
                dataIN[0] = "";
            }
            try
            {
                return com.AS_DataRequest(ProviderName, dataIN);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // A lost link gets one reconnect and a repeat. A timeout is reported below and not
                // retried.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, dataIN);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetProviderNames()
        {            
            try
            {
                // Takes no arguments, so only the error mapping and the single reconnect on a lost
                // link apply.
                return com.AS_GetProviderNames();                
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                InicializaServer();
                return com.AS_GetProviderNames();                
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {            
            try
            {
                // OwnerData is passed by ref, so what the service returns in it reaches the COM
                // caller.
                return com.AS_GetParams(ProviderName, ref OwnerData);                
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);                
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {            
            try
            {
                // Row goes to the service as given, with no conversion to object[].
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);                
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);                
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Unlike the other IAppServer methods here, a lost link is not retried. It becomes a
        /// COMException with the bare message. Params and OwnerData come back by ref.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {            
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }        

        /// <summary>
        /// p_data_in is stored before the call, so InicializaServer replays the latest input even
        /// if this attempt fails. Any other error, including a p_data_in that is not an array,
        /// becomes a COMException with the message but no type name.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                g_data_in = p_data_in;
                object[] data_out;
                int resultado = com.ProgramLogin((object[])p_data_in, out data_out, out p_txtError);
                p_data_out = data_out;
                    
                return resultado;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // A lost link or a timeout is returned rather than thrown. p_data_out becomes the
                // boxed integer 0, p_txtError carries the exception message, and the result is 0.
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (TimeoutException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.Message);
            }
        }

        /// <summary>
        /// DBNull input becomes [""]. The cast in the else branch is outside the try, so a
        /// non-array value throws InvalidCastException unwrapped. Lost links and timeouts are not
        /// retried, and both report the inactivity text after the type name.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] dataIN;
            if (pDataIN is DBNull)
            {
                dataIN = new object[1];
                dataIN[0] = "";
            }
            else
                dataIN = (object[])pDataIN;

            try
            {
                object[] dataOUT;
                int resultado = com.Generic(dataIN, out dataOUT);
                pDataOUT = dataOUT;
                return resultado;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public DateTime BuscarFechaServidor()
        {
            try
            {
                // Returns the server's date and time. Faults give the bare message, and other
                // failures give the type name, two spaces, then the text. The remaining methods
                // format errors the same way.
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }

        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                // The code goes to the service as is, with no retry on any failure.
                com.ActualizarSalidas(pStCodProg);
               
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }

        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // pArrPrograma must be an object[]. Otherwise the cast fails inside the try and
                // surfaces as a COMException naming InvalidCastException. A null passes as a null
                // array.
                object[] arrayIN = (object[])pArrPrograma;
                object[] dataOUT;
                com.BuscarPathProgramaArreglo(arrayIN, pStParams, pStTipUsua, pStCodUsua, out dataOUT);
                // The service's array output is returned to COM through pDataOUT.
                pDataOUT = dataOUT;

                
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }

        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                // Returns the service's integer result unchanged. No failure triggers a reconnect.
                return com.GenerarRMT((object[])pDataIN);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // Follows the same cast rule as GenerarRMT, and returns no result.
                com.AsignaEmpresa((object[])pDataIN);
                
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Both a lost link and a timeout cause one reconnect and a repeat of the call with the
        /// same pDataIN.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] dataOUT;
                int resultado = com.EjecutarSQL((object[])pDataIN, out dataOUT, out pStError);
                pDataOUT = dataOUT;
                
                return resultado;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                InicializaServer();
                    
                object[] dataOUT;
                // This repeat runs outside any try, so its own failure, or a failure in
                // InicializaServer, reaches the caller unwrapped.
                int resultado = com.EjecutarSQL((object[])pDataIN, out dataOUT, out pStError);
                pDataOUT = dataOUT;
                return resultado;

            }
            catch (TimeoutException ex)
            {
                InicializaServer();
                object[] dataOUT;
                int resultado = com.EjecutarSQL((object[])pDataIN, out dataOUT, out pStError);
                pDataOUT = dataOUT;
                return resultado;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// No retry here: communication failures and timeouts end in a COMException carrying the
        /// inactivity text.
        /// </summary>
        public int EjecutarSPS(object pDataIn, out object pDataOut, out string pStError)
        {
            try
            {
                object[] dataOUT;
                int resultado = com.EjecutarSPS((object[])pDataIn, out dataOUT, out pStError);
                pDataOut = dataOUT;
                return resultado;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Like ProgramLogin, a lost link or timeout is returned rather than thrown. pDataOut
        /// becomes the boxed 0, pStError the exception message, and the result is 0.
        /// </summary>
        public int Procesar(object pDataIn, out object pDataOut, out string pStError)
        {
            try
            {
                object[] dataOUT = null;
                int resultado = com.Procesar((object[])pDataIn, out dataOUT, out pStError);
                pDataOut = dataOUT;
                return resultado;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                pDataOut = 0;
                pStError = ex.Message;
                return 0;
            }
            catch (TimeoutException ex)
            {
                pDataOut = 0;
                pStError = ex.Message;
                return 0;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Reconnects and repeats once on a lost link or timeout, as EjecutarSQL does. A failure
        /// during that repeat propagates unwrapped.
        /// </summary>
        public int Progreso(object pDataIn, out object pDataOut, out string pStError)
        {
            try
            {
                object[] dataOUT = null;
                int resultado = com.Progreso((object[])pDataIn, out dataOUT, out pStError);
                pDataOut = dataOUT;
                return resultado;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                InicializaServer();

                object[] dataOUT = null;
                int resultado = com.Progreso((object[])pDataIn, out dataOUT, out pStError);
                pDataOut = dataOUT;
                return resultado;
            }
            catch (TimeoutException ex)
            {
                InicializaServer();

                object[] dataOUT = null;
                int resultado = com.Progreso((object[])pDataIn, out dataOUT, out pStError);
                pDataOut = dataOUT;
                return resultado;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }
    }
}
