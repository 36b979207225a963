/*
 * Bridges COM callers to a sessionful WCF service: the class exposes the provider-style AS_ calls
 * and the gateway calls to COM, forwards each one over the same channel field, and turns WCF
 * failures into COMException. Set_Appserver must run first, because it creates that channel and
 * records the address; ProgramLogin records the login input. Together these let InicializaServer
 * rebuild the channel and replay the login when some calls hit a CommunicationException, after
 * which those calls retry once. Array-shaped COM arguments arrive as object and are cast, or
 * wrapped, into object[] before being sent.
 */
namespace KGnMgMenBD
{
    using System;
    using System.Runtime.InteropServices;
    using Midas;
    using System.ServiceModel;
    using KactusDiscovery;
    using KGnMgMenBD.ServiceReference;

    [Guid("888B71AB-1E29-4CFA-B272-3885DA4802C4")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    [ProgId("KGnMgMenBD.KGnMgMen")]
    public class KGnMgMen : IAppGateway, IAppServer, IDisposable
    {
        /// <summary>
        /// Channel proxy shared by every forwarding method; it stays null until Set_Appserver runs,
        /// and Set_Appserver and Dispose cast it to IClientChannel to manage its lifetime.
        /// </summary>
        private IKGnMgMenWCF com;
        /// <summary>
        /// Spanish notice that the idle time was exceeded and the user must log in again; it
        /// follows the exception type name when a timeout or lost connection is reported, e.g.
        /// "System.TimeoutException" directly followed by this text, or with two spaces between in
        /// the later methods.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// g_data_in keeps the last ProgramLogin input so InicializaServer can replay the login;
        /// g_data_out and g_Txterror only receive that replayed login's outputs.
        /// </summary>
        object g_data_in, g_data_out;
        /// <summary>
        /// g_hostAndPort and g_serviceName keep the Set_Appserver arguments so the channel can be
        /// recreated with the same values.
        /// </summary>
        string g_Txterror, g_hostAndPort, g_serviceName;

        //'Retorna datos a la aplicación en Client-server
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            // FaultException must be caught before CommunicationException because it derives from
            // it; in the other order a fault raised by the service would trigger a reconnect and
            // retry instead of being reported. The same order holds in every method here.
            try
            {
                Object j = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result becomes DBNull.Value, so the COM caller receives a Null variant
                // rather than an empty one.
                return (j == null) ? DBNull.Value : j;
            }
            catch (FaultException ex)
            {
                // Just throw the exception back up
                throw new COMException(ex.Message);
            }
            catch (CommunicationException exc)
            {
                // Recrear el ServIntermedio en caso de que se haya caido o que la red este inestable.
                InicializaServer();
                // The retry runs outside any try, so if it fails too, the caller gets the WCF
                // exception itself rather than a COMException. ErrorCount and OwnerData come from
                // this second call.
                object ret = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                return (ret == null) ? DBNull.Value : ret;
            }
            catch (TimeoutException exc)
            {
                // Timeouts reconnect but are not retried, because the server may already have
                // applied the delta.
                InicializaServer();
                throw new COMException(exc.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                // The text is the type name followed directly by the message with no separator,
                // e.g. "System.InvalidCastException" and then the message.
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Normalises COM inputs before forwarding: a null CommandText becomes "", and a DBNull
        /// Params becomes "", which is then wrapped so the service always receives an object array.
        /// Example: Params = DBNull gives p = { "" }; Params = { 1, "x" } is sent as is.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if (CommandText == null)
            {
                CommandText = "";
            }
            if (Params is DBNull)
            {
                Params = "";
            }

            Object[] p;
            // Any value that is not an array, such as "", becomes p[0].
            if (Params is object[])
            {
                p = (object[])Params;
            }
            else
            {
                p = new Object[1];
                p[0] = Params;
            }

            try
            {
                Object rec = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref p, ref OwnerData);
                // The caller's Params is reset to "" on return; the array the service sends back
                // through p is not copied into it.
                Params = "";
                return (rec);
            }
            catch (FaultException ex)
            {
                // Just throw the exception back up
                throw new COMException(ex.Message);
            }
            catch (CommunicationException exc)
            {
                // Recrear el Servidor Intermedio en caso de que se haya caido o que la red este inestable.
                InicializaServer();
                Object rec = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref p, ref OwnerData);
                Params = "";
                return (rec);
            }
            catch (TimeoutException exc)
            {
                // Unlike the other methods, a timeout here also reconnects and retries once, the
                // same as a lost connection.
                InicializaServer();
                Object rec = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref p, ref OwnerData);
                Params = "";
                return (rec);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// DBNull becomes a one-element array holding "". Any other value is cast to object[]
        /// before the try, so a non-array value reaches the caller as InvalidCastException rather
        /// than COMException, and null is forwarded as a null array.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            Object[] p;
            if (!(Data is DBNull))
            {
                p = (Object[])Data;
            }
            else
            {
                p = new Object[1];
                p[0] = "";
            }

            try
            {
                return com.AS_DataRequest(ProviderName, p);
            }
            catch (FaultException ex)
            {
                // Just throw the exception back up
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // Recrear el Servidor Intermedio en caso de que se haya caido o que la red este inestable.
                InicializaServer();
                // The retry after reconnecting is not guarded, so a second failure escapes
                // unwrapped.
                return com.AS_DataRequest(ProviderName, p);
            }
            catch (TimeoutException ex)
            {
                // Here a timeout is reported without reconnecting or retrying.
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Takes no input; a lost connection reconnects, replays the login and asks again once.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException ex)
            {
                // Just throw the exception back up
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // Recrear el Servidor Intermedio en caso de que se haya caido o que la red este inestable.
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
                // OwnerData is passed by reference, so the value sent back by the service replaces
                // the caller's.
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {
                // Just throw the exception back up
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // Recrear el Servidor Intermedio en caso de que se haya caido o que la red este inestable.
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
            // rec is assigned on every path that reaches the return, because all other paths
            // throw.
            object rec;

            try
            {
                // Same pattern as the other AS_ calls: a lost connection reconnects and retries
                // once, and OwnerData holds whatever the call that succeeded sent back.
                rec = com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {
                // Just throw the exception back up
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // Recrear el Servidor Intermedio en caso de que se haya caido o que la red este inestable.
                InicializaServer();
                rec = com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }

            return rec;
        }

        /// <summary>
        /// No failure here reconnects: a lost connection is reported with its message only. On
        /// success, Params and OwnerData hold what the service returned by reference.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {

            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                // Just throw the exception back up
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

        
        //'-------------------
        //'Modulo de seguridad
        //'-------------------

        #region IAppGateway Members

        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            
            try
            {
                // The input is stored before the cast and the call, so InicializaServer can replay
                // it even when this attempt fails.
                g_data_in = p_data_in;
                // The cast is inside the try, so a non-array input reaches the catch-all and
                // becomes a COMException carrying only its message.
                object[] dataframe = (object[])p_data_in;

                object[] dataframeout;
                int a = com.ProgramLogin(dataframe, out dataframeout, out p_txtError);

                p_data_out = dataframeout;
                return a;
            }
            catch (FaultException ex)
            {
                // Just throw the exception back up
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // Communication and timeout failures do not throw: the method returns 0, sets
                // p_data_out to a boxed 0 and puts the exception message in p_txtError.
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
        //'---------------------------
        //'Fin Modulo de seguridad
        //'---------------------------

        #endregion

        #region IAppGateway Members

        public int Generic(object pDataIN, out object pDataOUT)
        {
            // DBNull becomes { "" }; any other value is cast before the try, so a non-array value
            // escapes as InvalidCastException.
            Object[] p;
            if (pDataIN is DBNull)
            {
                p = new Object[1];
                p[0] = "";
            }
            else
            {
                p = (object[])pDataIN;
            }


            try
            {
                object[] pvr_DataOUT;

                int resultado = com.Generic(p, out pvr_DataOUT);

                pDataOUT = pvr_DataOUT;

                return resultado;
            }
            catch (FaultException ex)
            {
                // Just throw the exception back up
                throw new COMException(ex.Message);
            }
            catch (CommunicationException exc)
            {
                // Generic never reconnects: a lost connection and a timeout both report the type
                // name followed by the inactivity notice.
                throw new COMException(exc.GetType().FullName + Message);
            }
            catch (TimeoutException exc)
            {
                throw new COMException(exc.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        #endregion

        #region IAppGateway Members


        /// <summary>
        /// This call and the next four (ActualizarSalidas, BuscarPathProgramaArreglo, GenerarRMT,
        /// AsignaEmpresa) never reconnect. Each non-fault failure becomes a COMException whose text
        /// puts two spaces between the type name and the notice or message.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                // Just throw the exception back up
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

        #endregion

        #region IAppGateway Members


        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                // Just throw the exception back up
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

        #endregion

        #region IAppGateway Members


        public void Set_Appserver(string hostAndPort, string serviceName)
        {
            // The arguments are stored first so InicializaServer can call back here with the same
            // values.
            g_hostAndPort = hostAndPort;
            g_serviceName = serviceName;
            // Each call builds a fresh channel and aborts the previous one.
            if (com != null)
            {
                ((IClientChannel)com).Abort();
            }
            // Abort rather than Close ends the old channel without throwing, whatever its state,
            // including Faulted. The wrapper's Channel becomes the proxy that every forwarding
            // method uses.
            com = new ServiceWrapper<IKGnMgMenWCF>(hostAndPort, serviceName).Channel;
        }


        //'Reestablecer conexión del Mg
        private void InicializaServer()
        {
            Set_Appserver(g_hostAndPort, g_serviceName);
            // Throws only when the replayed login returns 1. Any other status, including the 0
            // that ProgramLogin returns after a communication or timeout failure, lets the caller
            // go on to its retry.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
                throw new COMException(g_Txterror);
        }
        #endregion

        #region IAppGateway Members


        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // The cast is inside the try, so a non-array value becomes a COMException such as
                // "System.InvalidCastException  " followed by its message.
                object[] dataIN = (object[])pArrPrograma;
                object[] pvr_DataOUT;
                com.BuscarPathProgramaArreglo(dataIN, pStParams, pStTipUsua, pStCodUsua, out pvr_DataOUT);
                pDataOUT = pvr_DataOUT;
            }
            catch (FaultException ex)
            {
                // Just throw the exception back up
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

        #endregion

        #region IAppGateway Members


        public int GenerarRMT(object pDataIN)
        {
            try
            {
                // A non-array pDataIN fails this cast and is reported through the catch-all.
                object[] p = (object[])pDataIN;
                return com.GenerarRMT(p);
            }
            catch (FaultException ex)
            {
                // Just throw the exception back up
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
        #endregion

        #region IAppGateway Members


        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // Cast inside the try, as in GenerarRMT.
                object[] dataframe = (object[])pDataIN;
                com.AsignaEmpresa(dataframe);
            }
            catch (FaultException ex)
            {
                // Just throw the exception back up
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

        #endregion

        #region IDisposable Members


        public void Dispose()
        {

            // Nothing to release if Set_Appserver never ran.
            if (com != null)
            {
                // A Faulted channel is aborted because Close on a faulted WCF channel throws; in
                // any other state Close ends the session in order.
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

        #endregion

        #region IAppGateway Members


        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                // The status, the output array and the error text all come from the service;
                // pStError is only assigned when a call returns normally.
                object[] p = (object[])pDataIN;
                object[] pvr_DataOUT;
                int resultado = com.EjecutarSQL(p, out pvr_DataOUT, out pStError);
                pDataOUT = pvr_DataOUT;
                return resultado;
            }
            catch (FaultException ex)
            {
                // Just throw the exception back up
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // Recrear el Servidor Intermedio en caso de que se haya caido o que la red este inestable.
                InicializaServer();
                // The input is cast again because p from the try block is out of scope in the
                // catch; the retry is unguarded, like the other reconnecting methods.
                object[] p = (object[])pDataIN;
                object[] pvr_DataOUT;
                int resultado = com.EjecutarSQL(p, out pvr_DataOUT, out pStError);
                pDataOUT = pvr_DataOUT;
                return resultado;
            }
            catch (TimeoutException ex)
            {
                // Like AS_ApplyUpdates, a timeout reconnects but is not retried, because the server
                // may already have run the statement.
                InicializaServer();
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        #endregion

    }
}
