/*
 * Declares the WCF service contract that the COM wrapper calls through its channel, with one
 * operation per remote call, each bound to an explicit action and reply action. The contract
 * requires a session, so each new channel starts a new server session; after rebuilding a channel,
 * the wrapper's InicializaServer logs in again. Most operations carry ServiceKnownType(object[]),
 * which lets parameters and results typed as object hold object arrays.
 */
namespace KBpRotbeBD.ServiceReference {
    
    
    /// <summary>
    /// ConfigurationName is the contract name that endpoint configuration must refer to. The action
    /// strings below must match the server's exactly, or the server cannot dispatch the call.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [global::System.ServiceModel.ServiceContractAttribute(Namespace="http://kactus", ConfigurationName="ServiceReference.IKBpRotbeWCF", SessionMode=global::System.ServiceModel.SessionMode.Required)]
    public interface IAppServerService {
        
        /// <summary>
        /// ErrorCount and the updated OwnerData come back in the reply message. The wrapper maps a
        /// null result to DBNull.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRotbeWCF/AS_ApplyUpdates", ReplyAction="http://kactus/IKBpRotbeWCF/AS_ApplyUpdatesResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);
        
        /// <summary>
        /// Params is a typed object[] here, while the COM side passes a plain object; the wrapper
        /// wraps any non-array value before calling.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRotbeWCF/AS_GetRecords", ReplyAction="http://kactus/IKBpRotbeWCF/AS_GetRecordsResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData);
        
        /// <summary>
        /// Data is a typed object[]; the wrapper sends a one-element array holding an empty string
        /// when the COM caller passes DBNull.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRotbeWCF/AS_DataRequest", ReplyAction="http://kactus/IKBpRotbeWCF/AS_DataRequestResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_DataRequest(string ProviderName, object[] Data);
        
        /// <summary>
        /// Takes no arguments and, unlike the other object-returning operations, declares no known
        /// type.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRotbeWCF/AS_GetProviderNames", ReplyAction="http://kactus/IKBpRotbeWCF/AS_GetProviderNamesResponse")]
        object AS_GetProviderNames();
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRotbeWCF/AS_GetParams", ReplyAction="http://kactus/IKBpRotbeWCF/AS_GetParamsResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_GetParams(string ProviderName, ref object OwnerData);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRotbeWCF/AS_RowRequest", ReplyAction="http://kactus/IKBpRotbeWCF/AS_RowRequestResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRotbeWCF/AS_Execute", ReplyAction="http://kactus/IKBpRotbeWCF/AS_ExecuteResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);
        
        /// <summary>
        /// A nonzero result means the login failed, with the reason in pStError. The wrapper's
        /// InicializaServer throws on any nonzero value.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRotbeWCF/ProgramLogin", ReplyAction="http://kactus/IKBpRotbeWCF/ProgramLoginResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRotbeWCF/Generic", ReplyAction="http://kactus/IKBpRotbeWCF/GenericResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        int Generic(object[] pDataIN, out object[] pDataOUT);
        
        /// <summary>
        /// Returns a DateTime, which needs no known type.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRotbeWCF/BuscarFechaServidor", ReplyAction="http://kactus/IKBpRotbeWCF/BuscarFechaServidorResponse")]
        System.DateTime BuscarFechaServidor();
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRotbeWCF/ActualizarSalidas", ReplyAction="http://kactus/IKBpRotbeWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg);
        
        /// <summary>
        /// Returns nothing directly; the result arrives only through the out array pDataOUT.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRotbeWCF/BuscarPathProgramaArreglo", ReplyAction="http://kactus/IKBpRotbeWCF/BuscarPathProgramaArregloResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRotbeWCF/GenerarRMT", ReplyAction="http://kactus/IKBpRotbeWCF/GenerarRMTResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        int GenerarRMT(object[] pDataIN);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRotbeWCF/AsignaEmpresa", ReplyAction="http://kactus/IKBpRotbeWCF/AsignaEmpresaResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        void AsignaEmpresa(object[] pDataIN);
        
        /// <summary>
        /// Same shape as ProgramLogin: an integer status, an output array and an error string. The
        /// wrapper resends this operation after a communication failure but not after a timeout.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKBpRotbeWCF/EjecutarSQL", ReplyAction="http://kactus/IKBpRotbeWCF/EjecutarSQLResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);
    }
}
