namespace KNmPlRefBD.ServiceReference {
    using System;
    using System.ServiceModel;
    
    
    [System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(Namespace="http://valrevia", ConfigurationName="ServiceReference.IKNmPlRefWCF", SessionMode=SessionMode.Required)]
    public interface IKNmPlRefWCF {
        
        [OperationContract(Action="http://valrevia/IKNmPlRefWCF/AS_ApplyUpdates", ReplyAction="http://valrevia/IKNmPlRefWCF/AS_ApplyUpdatesResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);
        
        [OperationContract(Action="http://valrevia/IKNmPlRefWCF/AS_GetRecords", ReplyAction="http://valrevia/IKNmPlRefWCF/AS_GetRecordsResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData);
        
        [OperationContract(Action="http://valrevia/IKNmPlRefWCF/AS_DataRequest", ReplyAction="http://valrevia/IKNmPlRefWCF/AS_DataRequestResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_DataRequest(string ProviderName, object[] Data);
        
        [OperationContract(Action="http://valrevia/IKNmPlRefWCF/AS_GetProviderNames", ReplyAction="http://valrevia/IKNmPlRefWCF/AS_GetProviderNamesResponse")]
        object AS_GetProviderNames();
        
        [OperationContract(Action="http://valrevia/IKNmPlRefWCF/AS_GetParams", ReplyAction="http://valrevia/IKNmPlRefWCF/AS_GetParamsResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_GetParams(string ProviderName, ref object OwnerData);
        
        [OperationContract(Action="http://valrevia/IKNmPlRefWCF/AS_RowRequest", ReplyAction="http://valrevia/IKNmPlRefWCF/AS_RowRequestResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);
        
        [OperationContract(Action="http://valrevia/IKNmPlRefWCF/AS_Execute", ReplyAction="http://valrevia/IKNmPlRefWCF/AS_ExecuteResponse")]
        [ServiceKnownType(typeof(object[]))]
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);
        
        [OperationContract(Action="http://valrevia/IKNmPlRefWCF/ProgramLogin", ReplyAction="http://valrevia/IKNmPlRefWCF/ProgramLoginResponse")]
        [ServiceKnownType(typeof(object[]))]
        System.Int32 ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError);
        
        [OperationContract(Action="http://valrevia/IKNmPlRefWCF/Generic", ReplyAction="http://valrevia/IKNmPlRefWCF/GenericResponse")]
        [ServiceKnownType(typeof(object[]))]
        System.Int32 Generic(object[] pDataIN, out object[] pDataOUT);
        
        [OperationContract(Action="http://valrevia/IKNmPlRefWCF/BuscarFechaServidor", ReplyAction="http://valrevia/IKNmPlRefWCF/BuscarFechaServidorResponse")]
        System.DateTime BuscarFechaServidor();
        
        [OperationContract(Action="http://valrevia/IKNmPlRefWCF/ActualizarSalidas", ReplyAction="http://valrevia/IKNmPlRefWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg);
        
        [OperationContract(Action="http://valrevia/IKNmPlRefWCF/BuscarPathProgramaArreglo", ReplyAction="http://valrevia/IKNmPlRefWCF/BuscarPathProgramaArregloRespo" +
            "nse")]
        [ServiceKnownType(typeof(object[]))]
        void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT);
        
        [OperationContract(Action="http://valrevia/IKNmPlRefWCF/GenerarRMT", ReplyAction="http://valrevia/IKNmPlRefWCF/GenerarRMTResponse")]
        [ServiceKnownType(typeof(object[]))]
        System.Int32 GenerarRMT(object[] pDataIN);
        
        [OperationContract(Action="http://valrevia/IKNmPlRefWCF/AsignaEmpresa", ReplyAction="http://valrevia/IKNmPlRefWCF/AsignaEmpresaResponse")]
        [ServiceKnownType(typeof(object[]))]
        void AsignaEmpresa(object[] pDataIN);
        
        [OperationContract(Action="http://valrevia/IKNmPlRefWCF/EjecutarSQL", ReplyAction="http://valrevia/IKNmPlRefWCF/EjecutarSQLResponse")]
        [ServiceKnownType(typeof(object[]))]
        System.Int32 EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);
    }
}
