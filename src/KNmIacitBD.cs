/*
 * Exposes a COM-visible class that forwards each call from a COM client to a sessionful WCF
 * service through the channel proxy held in `com`. Set_Appserver must run first to build that
 * channel from a server and service name. ProgramLogin stores its login payload in g_data_in, so
 * InicializaServer can later rebuild the channel and log in again with the same data. The methods
 * convert COM values such as DBNull into the object arrays the contract expects, and report WCF
 * faults and other errors to the caller as COMException. Some methods reconnect and repeat the
 * call once after a communication or IO error; the rest only report it.
 */
using System;

using System.ServiceModel;

using System.Runtime.InteropServices;


using KNmIacitBD.ServiceReference;
using KactusDiscovery;

namespace KNmIacitBD
{
    /// <summary>
    /// Fixed Guid under which COM callers see these methods; KNmIacit below implements them
    /// together with its AS_ methods.
    /// </summary>
    [ComVisible(true), Guid("1FD4BF2E-F3B8-4648-B9DE-6C48A9F8366A")]
    public interface IKNmIacit
    {
        void Set_Appserver(string pStServidor, string pStServicio);

        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);

    }

    /// <summary>
    /// AutoDual makes the class interface dual, so COM callers can bind late through the ProgId or
    /// early through the class interface.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true), ProgId("KNmIacitBD.KNmIacit"), Guid("0BD2865C-1CE6-44B7-9A3B-AFE47750D62A")]
    public class KNmIacit : IKNmIacit, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Channel to the service, created by Set_Appserver and replaced on each call to it; it
        /// stays null until then, and any call made before that fails and is reported as a
        /// COMException.
        /// </summary>
        ServiceReference.IKNmIacitWCF com;

        /// <summary>
        /// Appended to the exception type name when a timeout or communication error is reported as
        /// a lost session.
        /// </summary>
        private string MensajeInactividad = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Last payload passed to ProgramLogin, kept so InicializaServer can repeat the same login
        /// on a new channel.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// g_data_out and g_Txterror only receive the output of that repeated login; g_Txterror
        /// becomes the COMException text if the login fails.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;

        /// <summary>
        /// Server and service from the last Set_Appserver, reused by InicializaServer to open a
        /// replacement channel.
        /// </summary>
        private string g_servidor;
        private string g_servicio;

        public KNmIacit()
        {
        }


        /// <summary>
        /// Opens a new channel and logs in again. The order matters: ProgramLogin sends through
        /// `com`, so the new channel must exist first, and because the contract requires sessions,
        /// the new channel starts a session that has no login yet.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_servidor, g_servicio);
            // A result of 1 counts as failure. This includes the communication and timeout errors
            // that ProgramLogin turns into 1 instead of throwing.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }

        }

        public void Set_Appserver(string pStServidor, string pStServicio)
        {
            g_servidor = pStServidor;
            g_servicio = pStServicio;
            com = new ServiceWrapper<IKNmIacitWCF>(pStServidor, pStServicio).Channel;
        }


        private void OnChannelFaulted(object sender, EventArgs e)
        {
             
        }

        /// <summary>
        /// Releases the channel. Closing a faulted WCF channel throws, so a faulted one is aborted
        /// instead.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                IClientChannel canal = (IClientChannel)com;

                if (canal.State == CommunicationState.Faulted)
                {
                    canal.Abort();
                    return;
                }

                canal.Close();
            }
        }

        /// <summary>
        /// Repeats the call once after reconnecting on a communication or IO error, but on a
        /// timeout it reconnects without repeating and reports the inactivity message.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object retorno;
            try
            {
                retorno = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                // A null result is returned as DBNull.Value, which COM interop passes as a Null
                // variant rather than an Empty one.
                if (retorno == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return retorno;
                }

            }
            catch (FaultException fault)
            {

                // Service faults keep only their message, with no type name prefix.
                throw new COMException(fault.Message);

            }
            catch (Exception ex) when (ex is System.ServiceModel.CommunicationException || ex is System.IO.IOException)
            {
                // The channel is rebuilt and logged in again with the stored payload before the
                // single repeat. An exception from the repeated call propagates unchanged, because
                // the other catch clauses do not cover code inside a catch block.
                InicializaServer();

                retorno = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                if (retorno == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return retorno;
                }
            }
            catch (TimeoutException exc)
            {
                InicializaServer();

                // The type name and message are joined with no separator, giving text such as
                // "System.TimeoutExceptionEl tiempo de inactividad…".
                throw new COMException(exc.GetType().FullName + MensajeInactividad);

            }
            catch (Exception exc)
            {

                throw new COMException(exc.GetType().FullName + exc.Message);
            }
        }

        /// <summary>
        /// Normalizes the COM arguments before the call. It repeats the call once after
        /// reconnecting on a communication, IO or timeout error.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if (CommandText == null) CommandText = "";
            // A DBNull Params becomes "" and then falls to the else branch. It is sent as the
            // one-element array [""].
            if (Params is DBNull) Params = "";

            object[] parms;

            if (Params is object[] && !(Params is DBNull))
            {
                // An object array passed in, for example {1, "A"}, is sent as it is.
                parms = (object[])Params;
            }
            else
            {

                parms = new object[1];
                parms[0] = Params;
            }

            object retorno;

            try
            {

                retorno = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref parms, ref OwnerData);


                // Changes the service makes to the ref array are not copied back, so the caller
                // always receives "" in Params after a successful call.
                Params = "";
                return retorno;

            }
            catch (FaultException fault)
            {

                throw new COMException(fault.Message);

            }
            catch (Exception ex) when (ex is System.ServiceModel.CommunicationException || ex is System.IO.IOException)
            {
                InicializaServer();
                retorno = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref parms, ref OwnerData);

                Params = "";
                return retorno;
            }

            catch (TimeoutException)
            {
                // Unlike AS_ApplyUpdates, a timeout here is retried instead of reported.
                InicializaServer();
                retorno = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref parms, ref OwnerData);

                Params = "";
                return retorno;

            }
            catch (Exception exc)
            {

                throw new COMException(exc.GetType().FullName + exc.Message);
            }

        }

        /// <summary>
        /// Reconnects and repeats the call once on a communication or IO error. Timeouts are only
        /// reported.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] parms;

            if (!(Data is DBNull))
            {
                // The cast runs outside the try block, so a Data that is not an object array
                // raises InvalidCastException straight to the caller instead of a COMException.
                parms = (object[])Data;

            }
            else
            {

                parms = new object[1];
                // DBNull is sent as the one-element array [""].
                parms[0] = "";
            }

            try
            {
                return com.AS_DataRequest(ProviderName, parms);
            }
            catch (FaultException fault)
            {

                throw new COMException(fault.Message);

            }
            catch (Exception ex) when (ex is System.ServiceModel.CommunicationException || ex is System.IO.IOException)
            {
                InicializaServer();

                return com.AS_DataRequest(ProviderName, parms);
            }
            catch (TimeoutException exc)
            {

                throw new COMException(exc.GetType().FullName + MensajeInactividad);
            }
            catch (Exception exc)
            {

                throw new COMException(exc.GetType().FullName + exc.Message);
            }
        }

        /// <summary>
        /// Follows the same pattern: one repeat after reconnecting on a communication or IO error,
        /// and a timeout reported as inactivity.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException fault)
            {

                throw new COMException(fault.Message);

            }
            catch (Exception ex) when (ex is System.ServiceModel.CommunicationException || ex is System.IO.IOException)
            {
                InicializaServer();

                return com.AS_GetProviderNames();
            }
            catch (TimeoutException exc)
            {

                throw new COMException(exc.GetType().FullName + MensajeInactividad);
            }
            catch (Exception exc)
            {

                throw new COMException(exc.GetType().FullName + exc.Message);
            }
        }

        /// <summary>
        /// Follows the same reconnect-and-repeat pattern as AS_GetProviderNames. OwnerData is
        /// passed by ref to both attempts.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException fault)
            {

                throw new COMException(fault.Message);

            }
            catch (Exception ex) when (ex is System.ServiceModel.CommunicationException || ex is System.IO.IOException)
            {
                InicializaServer();

                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException exc)
            {

                throw new COMException(exc.GetType().FullName + MensajeInactividad);
            }
            catch (Exception exc)
            {

                throw new COMException(exc.GetType().FullName + exc.Message);
            }
        }

        /// <summary>
        /// Follows the same reconnect-and-repeat pattern. Row is forwarded without conversion.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException fault)
            {

                throw new COMException(fault.Message);

            }
            catch (Exception ex) when (ex is System.ServiceModel.CommunicationException || ex is System.IO.IOException)
            {
                InicializaServer();

                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException exc)
            {

                throw new COMException(exc.GetType().FullName + MensajeInactividad);
            }
            catch (Exception exc)
            {

                throw new COMException(exc.GetType().FullName + exc.Message);
            }
        }

        /// <summary>
        /// Never reconnects. A communication error is reported with only its own message, and a
        /// timeout with the inactivity message.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException fault)
            {

                throw new COMException(fault.Message);

            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (TimeoutException exc)
            {

                throw new COMException(exc.GetType().FullName + MensajeInactividad);
            }
            catch (Exception exc)
            {

                throw new COMException(exc.GetType().FullName + exc.Message);
            }
        }

        /// <summary>
        /// Logs in on the current channel. It returns the service result, or 1 with an error text
        /// when communication fails or times out, and InicializaServer relies on that.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // The payload is stored before the call, so even a login that fails will be the
                // one InicializaServer repeats.
                g_data_in = p_data_in;

                // The cast is inside the try block, so a payload that is not an object array
                // becomes a COMException carrying only the cast message.
                object[] pDataIN = (object[])p_data_in;

                object[] data_out;

                int i = com.ProgramLogin(pDataIN, out data_out, out p_txtError);

                p_data_out = data_out;

                return i;
            }
            catch (FaultException fault)
            {

                throw new COMException(fault.Message);

            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                // Output is set to boxed 0 instead of an array, so callers must check the return
                // value before reading p_data_out.
                p_data_out = 0;
                p_txtError = ex.Message;
                return 1;
            }
            catch (TimeoutException exc)
            {
                p_data_out = 0;
                p_txtError = exc.Message;
                return 1;

            }
            catch (Exception exc)
            {

                throw new COMException(exc.Message);
            }
        }

        /// <summary>
        /// Sends an argument array and returns the service's integer result and output array.
        /// Communication errors and timeouts are both reported as inactivity, with no reconnect.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {

            object[] pdata;


            if (pDataIN is DBNull)
            {
                // DBNull is sent as [""]. This happens before the try block, so a value that is
                // not an array throws InvalidCastException unwrapped.
                pdata = new object[1];
                pdata[0] = "";
            }
            else
            {
                pdata = (object[])pDataIN;
            }


            try
            {

                object[] pdata_out;

                int i = com.Generic(pdata, out pdata_out);

                pDataOUT = pdata_out;

                return i;
            }
            catch (FaultException fault)
            {

                throw new COMException(fault.Message);

            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + MensajeInactividad);
            }
            catch (TimeoutException exc)
            {

                throw new COMException(exc.GetType().FullName + MensajeInactividad);
            }
            catch (Exception exc)
            {

                throw new COMException(exc.GetType().FullName + exc.Message);
            }


        }

        /// <summary>
        /// Like the methods after it, this joins the type name and message with two spaces and
        /// never reconnects.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException fault)
            {

                throw new COMException(fault.Message);

            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException exc)
            {

                throw new COMException(exc.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception exc)
            {

                throw new COMException(exc.GetType().FullName + "  " + exc.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException fault)
            {

                throw new COMException(fault.Message);

            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException exc)
            {

                throw new COMException(exc.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception exc)
            {

                throw new COMException(exc.GetType().FullName + "  " + exc.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                 
                // The cast runs inside the try block, so a wrong argument type arrives as a
                // COMException prefixed with the exception type name.
                object[] pdata = (object[])pArrPrograma;

                object[] pdata_out ;

                com.BuscarPathProgramaArreglo(pdata, pStParams, pStTipUsua, pStCodUsua, out pdata_out);

                pDataOUT = pdata_out;
            }
            catch (FaultException fault)
            {

                throw new COMException(fault.Message);

            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException exc)
            {

                throw new COMException(exc.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception exc)
            {

                throw new COMException(exc.GetType().FullName + "  " + exc.Message);
            }

        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {

                // Casts and forwards in one step. The service's integer result is returned
                // unchanged.
                return com.GenerarRMT((object[])pDataIN);
            }
            catch (FaultException fault)
            {

                throw new COMException(fault.Message);

            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException exc)
            {

                throw new COMException(exc.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception exc)
            {

                throw new COMException(exc.GetType().FullName + "  " + exc.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // Only forwards the array. No result comes back to the caller.
                object[] pdata = (object[])pDataIN;

                com.AsignaEmpresa(pdata);
               
            }
            catch (FaultException fault)
            {

                throw new COMException(fault.Message);

            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException exc)
            {

                throw new COMException(exc.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception exc)
            {

                throw new COMException(exc.GetType().FullName + "  " + exc.Message);
            }
        }

        /// <summary>
        /// Reconnects and repeats once on a communication or IO error. A timeout reconnects, then
        /// reports inactivity without repeating.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            object[] pdata ;
            object[] pdata_out;

            int i ;

            try
            { 
                

                pdata = (object[])pDataIN;

                // i and pDataOUT are set on this path or the repeat path. Every other path throws,
                // which is why the return after the try statement compiles.
                i = com.EjecutarSQL(pdata, out pdata_out, out pStError);

                pDataOUT = pdata_out;

               
            }
            catch (FaultException fault)
            {

                throw new COMException(fault.Message);

            }
            catch (Exception ex) when (ex is System.ServiceModel.CommunicationException || ex is System.IO.IOException)
            {
                 
                InicializaServer();

                // The same input is cast again and sent on the new channel. A failure of this
                // second call propagates as its original exception type.
                pdata = (object[])pDataIN;

                i = com.EjecutarSQL(pdata, out pdata_out, out pStError);

                pDataOUT = pdata_out;


            }
            catch (TimeoutException exc)
            {

               
                 

                // The reconnect leaves a logged-in channel for the next call, although this call
                // still fails.
                InicializaServer();

                throw new COMException(exc.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (Exception exc)
            {

                throw new COMException(exc.GetType().FullName + "  " + exc.Message);
            }

            return i;

        }

    }
}
