/*
 * Exposes a remote application-server service to COM clients by forwarding each call over one WCF
 * client channel held in com. The COM-side object arguments are converted to the object[] shapes
 * the contract expects. Set_Appserver must run first to build that channel and store the endpoint.
 * ProgramLogin then records its input so the private InicializaServer can rebuild the channel and
 * log in again with the same data. Several methods react to a CommunicationException by
 * reconnecting that way and resending once, while others only report it. Faults, timeouts and
 * other errors become COMException, many carrying the exception type name followed by the fixed
 * text in Message.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using Midas;
using KactusDiscovery;

namespace KBpRotbeBD
{
	/// <summary>
	/// Members COM clients reach besides IAppServer. Each object-typed input here is cast to, or
	/// wrapped in, the object[] the service contract expects before it is sent.
	/// </summary>
	[ComVisible(true)]
	[Guid("BE51C7E9-8417-42A7-A830-AC80771875F5")]
	public interface IKBpRotbe
	{ 
		void Set_Appserver(string server, string service);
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
	/// AutoDual publishes a class interface with all public members, so COM clients can also reach
	/// the IAppServer methods and Dispose through this ProgId.
	/// </summary>
	[ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual), Guid("5712518A-7B45-4A2C-960F-D9C2A8ED656F"), ProgId("KBpRotbeBD.KBpRotbe")]
	public class KBpRotbe : IKBpRotbe, IAppServer, IDisposable
	{
		/// <summary>
		/// Current client channel. It is null until the first Set_Appserver call and is replaced
		/// each time Set_Appserver runs, including the call made inside InicializaServer.
		/// </summary>
		ServiceReference.IAppServerService com;

        /// <summary>
        /// Input of the most recent ProgramLogin, replayed by InicializaServer to log in again on a
        /// new channel. It is null if ProgramLogin has not run yet.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// These two receive the outputs of that replayed login. Only g_Txterror is read, as the
        /// exception text when the re-login returns nonzero.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Endpoint from the last Set_Appserver call, reused when InicializaServer rebuilds the
        /// channel.
        /// </summary>
        private string g_server;
        private string g_service;

        /// <summary>
        /// Fixed text that many handlers below append to the exception type name for timeouts and
        /// for communication errors they do not retry.
        /// </summary>
        private String Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Creates no channel, so Set_Appserver must be called before anything else. Otherwise com
        /// is null, and a call fails with a NullReferenceException that the general handler wraps
        /// in a COMException.
        /// </summary>
        public KBpRotbe(){}

        /// <summary>
        /// Rebuilds the channel from the saved endpoint and repeats the last login with the saved
        /// input. A nonzero login result throws a COMException holding the returned error text. For
        /// example, a timed-out login returns -1 with the timeout message, and that message becomes
        /// the exception text. ProgramLogin never calls back here, so a failed re-login cannot loop
        /// into another retry.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_server, g_service);
            if (this.ProgramLogin(g_data_in, out g_data_out, out g_Txterror) != 0)
                throw new COMException(g_Txterror);
        }

         public void Set_Appserver(string server, string service)
        {
            g_server = server;
            g_service = service;
                  
            // Every call replaces the channel and aborts the previous one, which may be faulted.
            if (com != null)
                ((IClientChannel)com).Abort();
            // The wrapper is built from the two endpoint values. Its Channel must also implement
            // IClientChannel, because Abort, State and Close are reached through that cast.
            com = new ServiceWrapper<ServiceReference.IAppServerService>(server, service).Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

		/// <summary>
		/// Sends a delta of changes. A null reply becomes DBNull.Value, so the COM caller sees a
		/// null Variant rather than an empty one.
		/// </summary>
		public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
		{
			object result;
			try
			{
                result= com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (result == null)
                    return DBNull.Value;

                return result;
			}
			catch (FaultException ex)
			{
				// FaultException derives from CommunicationException, so this handler has to stay
				// first. The service did reply with a fault, so no reconnect is tried and only the
				// fault's message is passed on.
				throw new COMException(ex.Message);
			}
            catch (CommunicationException)
            {
                // The channel is rebuilt, the login is replayed and the same delta is sent once
                // more. An exception thrown inside this handler is not caught by the handlers that
                // follow. It therefore reaches the caller as thrown: a COMException from the
                // re-login, or the raw exception from the resend.
                InicializaServer();
                result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (result == null)
                    return DBNull.Value;

                return result;
            }
            catch (TimeoutException ex)
            {
                // The server may have applied the delta before the timeout, so it is not sent again.
                InicializaServer();
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                // Any other error puts its type name directly in front of its message, with no
                // separator.
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
		}
		
		public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
		{
            // A null CommandText is sent as an empty string.
            if (CommandText == null)
                CommandText = "";

            // DBNull becomes an empty string and is then wrapped below, so the service receives a
            // one-element array holding "".
            if (Params is DBNull)
                Params = "";

            // Only a real object[] passes through unchanged. Any other value, including a single
            // scalar, is wrapped as a one-element array.
            object[] parametros = Params is object[] ? (object[])Params : new object[] { Params };

			object result;
			try
			{
                result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref parametros, ref OwnerData);
                // On each successful path the caller's Params comes back as an empty string.
                Params = "";
				return result;
			}
			catch (FaultException ex)
			{
				throw new COMException(ex.Message);
			}
            catch (CommunicationException)
            {
                // Same reconnect and single resend as in AS_ApplyUpdates.
                InicializaServer();
                result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref parametros, ref OwnerData);
                Params = "";
                return result;
            }
            catch (TimeoutException)
            {
                // Unlike AS_ApplyUpdates and EjecutarSQL, a timed-out read is sent again once on
                // the fresh channel instead of being reported.
                InicializaServer();
                result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref parametros, ref OwnerData);
                Params = "";
                return result;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
		}
		
		public object AS_DataRequest(string ProviderName, object Data)
		{
            object[] paramDataRequest;

            // Data must be DBNull or an object[]. The cast runs before the try, so any other type
            // raises InvalidCastException unwrapped, and a null Data is passed on as null.
            if (!(Data is DBNull))
                paramDataRequest = (object[])Data;
            else
                paramDataRequest = new object[] { "" };

			try
			{
				return com.AS_DataRequest(ProviderName, paramDataRequest);
			}
			catch (FaultException ex)
			{
				throw new COMException(ex.Message);
			}
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, paramDataRequest);
            }
            catch (TimeoutException ex)
            {
                // A timeout is reported without rebuilding the channel.
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
		}
		
		/// <summary>
		/// Reconnects and resends once on a communication failure but only reports a timeout.
		/// AS_GetParams and AS_RowRequest below follow the same pattern.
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
				return com.AS_RowRequest(ProviderName,  Row,  RequestType, ref  OwnerData);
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
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
		}
		
		/// <summary>
		/// Nothing is retried here. A communication error passes on only its own message, without
		/// the type name or Message.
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

		public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
		{
            try
            {
                // The input is stored before the call, even if the call then fails, so
                // InicializaServer can replay it later.
                g_data_in = p_data_in;

                object[] paramProgramLoginOut;

                // p_data_in must be an object[]. Any other type fails the cast and comes back as a
                // COMException holding only the cast message.
                int result = com.ProgramLogin((object[])p_data_in, out paramProgramLoginOut, out p_txtError);
                p_data_out = paramProgramLoginOut;

                return result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                if (((IClientChannel)com).State != CommunicationState.Opened)
                    throw new COMException(ex.Message);

                throw new COMException(ex.Message);
            }
            catch (TimeoutException ex)
            {
                // Unlike the other methods, a timeout is not thrown. It returns -1, with 0 in
                // p_data_out and the timeout text in p_txtError.
                p_data_out = 0;
                p_txtError = ex.Message;
                return -1;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.Message);
            }
		}

		public int Generic(object pDataIN, out object pDataOUT)
		{
            object[] paramGeneric;

            // DBNull becomes a one-element array holding an empty string. Any other non-array
            // value fails the cast before the try and escapes as InvalidCastException.
            if (pDataIN is DBNull)
            {
                paramGeneric = new object[] { "" };
            }
            else
            {
                paramGeneric = (object[])pDataIN;
            }
			
            try
			{
                object[] paramGenericOut;
                int result = com.Generic(paramGeneric, out paramGenericOut);
                pDataOUT = paramGenericOut;

				return result;
			}
			catch (FaultException ex)
			{
				throw new COMException(ex.Message);
			}
            catch (CommunicationException ex)
            {
                // No reconnect here: a communication error is reported just like a timeout, with
                // the type name and Message.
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

		/// <summary>
		/// Returns the server's date and time. This method and those after it put two spaces
		/// between the type name and the text, for example the TimeoutException type name, two
		/// spaces, then Message.
		/// </summary>
		public DateTime BuscarFechaServidor()
		{
			try
			{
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
                throw new COMException(ex.GetType().FullName + "  " +Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
    }

		/// <summary>
		/// No value is returned, and every failure is reported without a retry.
		/// </summary>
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
                object[] paramBuscarPathProgramaArregloOut;

                // The cast sits inside the try, so a non-array pArrPrograma comes back as a
                // COMException beginning with InvalidCastException's type name. The same holds for
                // GenerarRMT and AsignaEmpresa.
                com.BuscarPathProgramaArreglo((object[])pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out paramBuscarPathProgramaArregloOut);
                pDataOUT = paramBuscarPathProgramaArregloOut;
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
                // The service's integer result is passed back unchanged.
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
 
		public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
		{
            object[] paramEjecutarSQLOut;

            try
            {
                int result = com.EjecutarSQL((object[])pDataIN, out paramEjecutarSQLOut, out pStError);
                pDataOUT = paramEjecutarSQLOut;

                return result;
            }
			catch (FaultException ex)
			{
				throw new COMException(ex.Message);
			}
            catch (CommunicationException)
            {
                // A communication failure rebuilds the channel, logs in again and resends the same
                // input once. pDataOUT and pStError then come from the resent call.
                InicializaServer();

                int result = com.EjecutarSQL((object[])pDataIN, out paramEjecutarSQLOut, out pStError);
                pDataOUT = paramEjecutarSQLOut;

                return result;
            }
            catch (TimeoutException ex)
            {
                // The server may have run the statement before the timeout, so it is not sent again.
                InicializaServer();
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
		}

        /// <summary>
        /// A faulted channel must be aborted, because Close on a faulted channel throws. Only the
        /// current channel is released here; Set_Appserver aborts the channels it replaces.
        /// </summary>
        public void Dispose()
        {
            // com is null if Set_Appserver never ran, and then there is nothing to release.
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
	}
}
