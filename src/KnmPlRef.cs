/*
 * Exposes a remote WCF service to COM callers through one class that implements both the
 * app-server provider interface and the IKNmPlRef operations, forwarding each call to a single
 * session channel held in com. Set_Appserver must run first to build that channel, and
 * ProgramLogin next, because together they store the host, port and login input that
 * InicializaServer replays. The forwarding methods turn service faults and unexpected errors into
 * COMException, the form in which an error reaches a COM caller. On CommunicationException, and
 * for some methods also on TimeoutException, a method rebuilds the channel, logs in again through
 * InicializaServer and repeats the call once. The remaining methods report the inactivity message
 * instead.
 */
using System; 
using System.Runtime.InteropServices; 


using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace KNmPlRefBD
{
    /// <summary>
    /// The AutoDual class interface, fixed Guid and ProgId let COM clients create the class by name
    /// and bind to it early or late. Clients registered against these identifiers no longer find
    /// the class if either one changes.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("70F377BF-6DBD-4FBB-8A54-D29C9E0D8A76")]
    [ProgId("KNmPlRefBD.KNmPlRef")]
    public class KNmPlRef : IKNmPlRef, Midas.IAppServer, IDisposable //AppServer
    {
        /// <summary>
        /// Channel proxy for the session-mode contract. It stays null until Set_Appserver runs, so
        /// a call made before that ends in a NullReferenceException, which the general catch wraps
        /// as a COMException.
        /// </summary>
        private KNmPlRefBD.ServiceReference.IKNmPlRefWCF com;
        /// <summary>
        /// Last login input and output. g_data_in is what InicializaServer resends, and g_data_out
        /// holding an int (0) marks a login that could not reach the service.
        /// </summary>
        private object g_data_in, g_data_out;
        /// <summary>
        /// Error text from the last replayed login, used as the message of the COMException that
        /// InicializaServer throws.
        /// </summary>
        private string g_Txterror;
        /// <summary>
        /// Endpoint from the last Set_Appserver call, kept so a reconnect can rebuild a channel to
        /// the same place.
        /// </summary>
        private string g_host, g_puerto;
        /// <summary>
        /// Sent to the COM caller, after the exception type name, when a call times out or the
        /// channel breaks in a method that does not retry.
        /// </summary>
        private string MensajeInactividad = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Leaves com null, so the caller has to call Set_Appserver and then ProgramLogin before
        /// any other member.
        /// </summary>
        public KNmPlRef()
        {
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object data;
            // FaultException derives from CommunicationException, so its catch has to stay first.
            // Otherwise server-side faults would set off a reconnect and retry instead of being
            // reported.
            try
            {
                data = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result becomes DBNull.Value, so the COM caller gets a null variant rather
                // than an empty one.
                if (data == null)
                    return System.DBNull.Value;
                return data;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // Rebuilds the channel, logs in again and repeats the update once. An exception
                // from this retry leaves the method unwrapped, because sibling catch clauses don't
                // cover code inside a catch.
                InicializaServer();
                data = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (data == null)
                    return System.DBNull.Value;
                return data;
            }
            catch (TimeoutException)
            {
                // Unlike most operations here, a timeout also reconnects and retries instead of
                // reporting the inactivity message.
                InicializaServer();
                data = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (data == null)
                    return System.DBNull.Value;
                return data;
            }
            catch (Exception ex)
            {
                // The type name is prepended with no separator, so an InvalidCastException with
                // message "x" arrives as "System.InvalidCastExceptionx".
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // The service gets an empty command text rather than null.
            if (CommandText == null)
                CommandText = "";

            // A DBNull parameter set becomes an empty string, which the next step then wraps in a
            // one-element array.
            if (Params is System.DBNull)
                Params = "";

            // The contract needs an object[]. An array passes through as is and any other value is
            // wrapped, so DBNull ends up as [""] and a scalar 5 as [5].
            object[] Parametros;
            if (!(Params is System.DBNull) && Params is object[])
                Parametros = (object[])Params;
            else
            {
                Parametros = new object[1];
                Parametros[0] = Params;
            }
            object data;
            try
            {
                // Parametros is passed by ref, so values the service writes back land in
                // Parametros, not in Params. The service's parameter values therefore don't reach
                // the COM caller.
                data = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Parametros, ref OwnerData);
                Params = ""; //para evitar el problema de access violation en el C++
                return data;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // The same reconnect-and-retry path as AS_ApplyUpdates, resending the same
                // Parametros array.
                InicializaServer();
                data = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Parametros, ref OwnerData);
                Params = ""; //para evitar el problema de access violation en el C++
                return data;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                data = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Parametros, ref OwnerData);
                Params = ""; //para evitar el problema de access violation en el C++
                return data;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            // Data has to be DBNull or an object[]. The cast sits outside the try, so any other
            // type raises InvalidCastException directly instead of a COMException.
            object[] arrdata;
            if (!(Data is System.DBNull))
                arrdata = (object[])Data;
            else
            {
                // DBNull is sent as a one-element array holding an empty string.
                arrdata = new object[1];
                arrdata[0] = "";
            }

            try
            {
                return com.AS_DataRequest(ProviderName, arrdata);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // A broken channel is rebuilt and the request repeated once. A timeout is not
                // retried and reports the inactivity message.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, arrdata);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Follows the AS_DataRequest pattern: a single retry on CommunicationException and the
        /// inactivity message on timeout.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// OwnerData goes to the service by ref and comes back, on the retry as well.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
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
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Never reconnects. A communication failure is reported with its own message, and a
        /// timeout with the inactivity message.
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
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Stored before the call, so InicializaServer keeps this input even when the login
                // fails or the cast below throws.
                g_data_in = p_data_in;
                object[] arr_p_data_out;
                // p_data_in has to be an object[]. Any other type causes an InvalidCastException,
                // which reaches the last catch and becomes a COMException carrying only its
                // message.
                object[] pin = (object[])p_data_in;

                // The result code is passed through unchanged, and InicializaServer reads 1 as
                // failure.
                int res = com.ProgramLogin(pin, out arr_p_data_out, out p_txtError);
                p_data_out = arr_p_data_out;
                 
                return res;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // Communication failures and timeouts do not throw. They return 0 with the message
                // in p_txtError and set p_data_out to 0. InicializaServer treats that data 0, like a
                // result of 1, as a failed login.
                p_data_out = 0; p_txtError = ex.Message;
                return 0;
            }
            catch (TimeoutException ex)
            {
                // A timeout returns 0 with data 0 exactly like a communication failure, so a
                // replayed login in InicializaServer raises the timeout text.
                p_data_out = 0; p_txtError = ex.Message;
                return 0;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.Message);
            }
        }

        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] pin;
            // DBNull is sent as [""], as in AS_DataRequest. Any other value that is not an array
            // raises InvalidCastException outside the try.
            if (pDataIN is System.DBNull)
            {
                pin = new object[1];
                pin[0] = "";
            }
            else
                pin = (object[])pDataIN;

            try
            {
                object[] pDataOut_;

                int res = com.Generic(pin, out pDataOut_);
                pDataOUT = pDataOut_;

                return res;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // No retry here: a broken channel is reported with the inactivity message, the
                // same as a timeout.
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
                catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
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
                // Returns the service's date and time as received. Failures are reported with two
                // spaces between the type name and the text, as in the methods that follow.
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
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
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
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
                object[] pDataOut_;
                // The program list has to be an object[]. The cast is inside the try, so a wrong
                // type becomes a COMException naming InvalidCastException.
                object[] arrprog = (object[])pArrPrograma;

                com.BuscarPathProgramaArreglo(arrprog, pStParams, pStTipUsua, pStCodUsua, out pDataOut_);
                pDataOUT = pDataOut_;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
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
                object[] pin = (object[])pDataIN;
                // The service's result code is returned unchanged. A communication failure raises
                // the inactivity message rather than retrying.
                int res = com.GenerarRMT(pin);
                return res;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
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
                // The company data has to be an object[]. Nothing comes back, so success shows
                // only as the absence of an exception.
                object[] pin = (object[])pDataIN;
                com.AsignaEmpresa(pin);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            object[] pdataout;
            int res;
            try
            {
                // pStError and pDataOUT come from the service, while res carries its result code
                // unchanged.
                object[] pin= (object[])pDataIN;
                res = com.EjecutarSQL(pin, out pdataout, out pStError);
                pDataOUT = pdataout;
                return res;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // Reconnects and repeats the SQL once. The input is cast again because pin from
                // the try block is out of scope here.
                InicializaServer();
                object[] pin= (object[])pDataIN;
                res = com.EjecutarSQL(pin, out pdataout, out pStError);
                pDataOUT = pdataout; 

                return res;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object[] pin= (object[])pDataIN;
                res = com.EjecutarSQL(pin, out pdataout, out pStError);
                pDataOUT = pdataout; 

                return res;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        } 

        #region  Metodos de Configuracion de Appserver

        /// <summary>
        /// Rebuilds the channel from the last Set_Appserver arguments, then repeats the last login.
        /// The order matters because the login has to go over the new channel. ProgramLogin
        /// returning 1, or data 0 when the service could not be reached, is treated as failure and
        /// raised with its error text.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_host, g_puerto);
            // g_data_out is an int only when ProgramLogin caught a communication or timeout error
            // and set it to 0. Any other result passes, including 0 with an array or a null data
            // array.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1 || g_data_out is int)
                throw new COMException(g_Txterror);
        }

        /// <summary>
        /// Stores both arguments for InicializaServer and replaces com with a new channel. Any
        /// earlier channel is aborted first.
        /// </summary>
        public void Set_Appserver(string host, string puerto)
        {
            // Stored before the old channel is aborted and the new one built, so a failed build
            // still leaves the endpoint for the next reconnect.
            g_host = host;
            g_puerto = puerto;
            // Abort drops the old session immediately without the close handshake, which a broken
            // channel could not complete.
            if (com != null)
                ((IClientChannel)com).Abort();

            // The wrapper's Channel property provides the proxy that implements the contract. The
            // host and port strings are passed through as given.
            com = new ValreviaDiscovery.ServiceWrapper<KNmPlRefBD.ServiceReference.IKNmPlRefWCF>(host, puerto).Channel;
        }

        void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// A faulted channel has to be aborted, because calling Close on it throws. Any other state
        /// is closed normally, and aborted when Close fails.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                // The proxy is cast because State, Close and Abort are available only through
                // IClientChannel.
                IClientChannel channel = (IClientChannel)com;
                if (channel.State == CommunicationState.Faulted)
                {
                    channel.Abort();
                }
                else
                {
                    try
                    {
                        // Close ends the session normally. Communication and timeout errors from
                        // it are caught below, so Dispose does not throw for those.
                        channel.Close();
                    }
                    catch (CommunicationException)
                    {
                        channel.Abort();
                    }
                    catch (TimeoutException)
                    {
                        channel.Abort();
                    }
                }
            }
        }
        #endregion
    }
}
