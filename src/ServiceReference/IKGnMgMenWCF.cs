/*
 * Declares the client-side WCF contract that KGnMgMen's channel implements: one request-reply
 * operation per forwarding method, each bound to a fixed Action and ReplyAction URI under the
 * contract namespace. SessionMode.Required makes the channel demand a binding that supports
 * sessions, so all calls through one channel share a session. Out and ref parameters come back in
 * the reply message, which is how ErrorCount, RecsOut, OwnerData and the output arrays reach the
 * gateway. Parameters typed as object rely on the known-type declarations to carry object arrays.
 */
namespace KGnMgMenBD.ServiceReference {
    using System;
    
    
    /// <summary>
    /// ConfigurationName is the name that endpoint configuration uses to match this contract.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [global::System.ServiceModel.ServiceContractAttribute(Namespace="http://kactus", ConfigurationName="ServiceReference.IKGnMgMenWCF", SessionMode=global::System.ServiceModel.SessionMode.Required)]
    public interface IKGnMgMenWCF {
        
        /// <summary>
        /// ServiceKnownType(object[]) lets the serializer accept an object[] where a parameter or
        /// result is declared as object, e.g. a Delta or OwnerData holding an array; without it
        /// such values would fail to serialize.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKGnMgMenWCF/AS_ApplyUpdates", ReplyAction="http://kactus/IKGnMgMenWCF/AS_ApplyUpdatesResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_ApplyUpdates(
                    string ProviderName, 
                    object Delta, 
                    int MaxErrors, 
                    out int ErrorCount, 
                    ref object OwnerData);

        /// <summary>
        /// Params is a typed ref object[] here, which is why the gateway wraps a non-array Params
        /// into a one-element array before calling.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKGnMgMenWCF/AS_GetRecords", ReplyAction="http://kactus/IKGnMgMenWCF/AS_GetRecordsResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_GetRecords(
                    string ProviderName, 
                    int Count, 
                    out int RecsOut, 
                    int Options, 
                    string CommandText, 
                    ref object[] Params, 
                    ref object OwnerData);
        
        /// <summary>
        /// Data has to be an object array; the gateway substitutes { "" } when the caller passes
        /// DBNull.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKGnMgMenWCF/AS_DataRequest", ReplyAction="http://kactus/IKGnMgMenWCF/AS_DataRequestResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_DataRequest(string ProviderName, object[] Data);

        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKGnMgMenWCF/AS_GetProviderNames", ReplyAction="http://kactus/IKGnMgMenWCF/AS_GetProviderNamesResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_GetProviderNames();

        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKGnMgMenWCF/AS_GetParams", ReplyAction="http://kactus/IKGnMgMenWCF/AS_GetParamsResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_GetParams(string ProviderName, ref object OwnerData);

        /// <summary>
        /// Row stays object, so the gateway passes it through without casting.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKGnMgMenWCF/AS_RowRequest", ReplyAction="http://kactus/IKGnMgMenWCF/AS_RowRequestResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_RowRequest(
                    string ProviderName, 
                    object Row, 
                    int RequestType, 
                    ref object OwnerData);
        
        /// <summary>
        /// Params is plain object here, unlike AS_GetRecords, so the gateway forwards it without
        /// wrapping.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKGnMgMenWCF/AS_Execute", ReplyAction="http://kactus/IKGnMgMenWCF/AS_ExecuteResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);
        
        /// <summary>
        /// The reply carries a status code, an output array and an error text; the gateway treats a
        /// status of 1 from a replayed login as failure.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKGnMgMenWCF/ProgramLogin", ReplyAction="http://kactus/IKGnMgMenWCF/ProgramLoginResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError);

        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKGnMgMenWCF/Generic", ReplyAction="http://kactus/IKGnMgMenWCF/GenericResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        int Generic(object[] pDataIN, out object[] pDataOUT);

        /// <summary>
        /// This and ActualizarSalidas have no object-typed data, and they are the only operations
        /// without a known-type attribute.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKGnMgMenWCF/BuscarFechaServidor", ReplyAction="http://kactus/IKGnMgMenWCF/BuscarFechaServidorResponse")]
        System.DateTime BuscarFechaServidor();

        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKGnMgMenWCF/ActualizarSalidas", ReplyAction="http://kactus/IKGnMgMenWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg);

        /// <summary>
        /// The program array goes out and a result array comes back in the reply.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKGnMgMenWCF/BuscarPathProgramaArreglo", ReplyAction="http://kactus/IKGnMgMenWCF/BuscarPathProgramaArregloResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        void BuscarPathProgramaArreglo(
                    object[] pArrPrograma, 
                    string pStParams, 
                    string pStTipUsua, 
                    string pStCodUsua, 
                    out object[] pDataOUT);

        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKGnMgMenWCF/GenerarRMT", ReplyAction="http://kactus/IKGnMgMenWCF/GenerarRMTResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        int GenerarRMT(object[] pDataIN);

        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKGnMgMenWCF/AsignaEmpresa", ReplyAction="http://kactus/IKGnMgMenWCF/AsignaEmpresaResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        void AsignaEmpresa(object[] pDataIN);

        /// <summary>
        /// Returns a status together with a result array and an error text, both as out values.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKGnMgMenWCF/EjecutarSQL", ReplyAction="http://kactus/IKGnMgMenWCF/EjecutarSQLResponse")]
        [global::System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);
    }
}
