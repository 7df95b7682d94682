namespace TalveRio.ServiceReference1 {
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://webservice.talverio.example/", ConfigurationName="ServiceReference1.TalveRioWebService")]
    public interface TalveRioWebService {
        
        // CODEGEN: Generating message contract since member addFileBlock is not RPC compatible.
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(attrib))]
        [System.ServiceModel.OperationContractAttribute(Action="http://webservice.talverio.example/TalveRioWebService/addFileBlockRequest", ReplyAction="http://webservice.talverio.example/TalveRioWebService/addFileBlockResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        TalveRio.ServiceReference1.addFileBlockResponse addFileBlock(TalveRio.ServiceReference1.addFileBlockRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://webservice.talverio.example/TalveRioWebService/addFileBlockRequest", ReplyAction="http://webservice.talverio.example/TalveRioWebService/addFileBlockResponse")]
        System.Threading.Tasks.Task<TalveRio.ServiceReference1.addFileBlockResponse> addFileBlockAsync(TalveRio.ServiceReference1.addFileBlockRequest request);

        // CODEGEN: Generating message contract since member closeFile is not RPC compatible.
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(attrib))]
        [System.ServiceModel.OperationContractAttribute(Action="http://webservice.talverio.example/TalveRioWebService/closeFileRequest", ReplyAction="http://webservice.talverio.example/TalveRioWebService/closeFileResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        TalveRio.ServiceReference1.closeFileResponse closeFile(TalveRio.ServiceReference1.closeFileRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://webservice.talverio.example/TalveRioWebService/closeFileRequest", ReplyAction="http://webservice.talverio.example/TalveRioWebService/closeFileResponse")]
        System.Threading.Tasks.Task<TalveRio.ServiceReference1.closeFileResponse> closeFileAsync(TalveRio.ServiceReference1.closeFileRequest request);

        // CODEGEN: Generating message contract since member closeSession is not RPC compatible.
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(attrib))]
        [System.ServiceModel.OperationContractAttribute(Action="http://webservice.talverio.example/TalveRioWebService/closeSessionRequest", ReplyAction="http://webservice.talverio.example/TalveRioWebService/closeSessionResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        TalveRio.ServiceReference1.closeSessionResponse closeSession(TalveRio.ServiceReference1.closeSessionRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://webservice.talverio.example/TalveRioWebService/closeSessionRequest", ReplyAction="http://webservice.talverio.example/TalveRioWebService/closeSessionResponse")]
        System.Threading.Tasks.Task<TalveRio.ServiceReference1.closeSessionResponse> closeSessionAsync(TalveRio.ServiceReference1.closeSessionRequest request);

        // CODEGEN: Generating message contract since member createFile is not RPC compatible.
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(attrib))]
        [System.ServiceModel.OperationContractAttribute(Action="http://webservice.talverio.example/TalveRioWebService/createFileRequest", ReplyAction="http://webservice.talverio.example/TalveRioWebService/createFileResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        TalveRio.ServiceReference1.createFileResponse createFile(TalveRio.ServiceReference1.createFileRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://webservice.talverio.example/TalveRioWebService/createFileRequest", ReplyAction="http://webservice.talverio.example/TalveRioWebService/createFileResponse")]
        System.Threading.Tasks.Task<TalveRio.ServiceReference1.createFileResponse> createFileAsync(TalveRio.ServiceReference1.createFileRequest request);

        // CODEGEN: Generating message contract since member createPatient is not RPC compatible.
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(attrib))]
        [System.ServiceModel.OperationContractAttribute(Action="http://webservice.talverio.example/TalveRioWebService/createPatientRequest", ReplyAction="http://webservice.talverio.example/TalveRioWebService/createPatientResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        TalveRio.ServiceReference1.createPatientResponse createPatient(TalveRio.ServiceReference1.createPatientRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://webservice.talverio.example/TalveRioWebService/createPatientRequest", ReplyAction="http://webservice.talverio.example/TalveRioWebService/createPatientResponse")]
        System.Threading.Tasks.Task<TalveRio.ServiceReference1.createPatientResponse> createPatientAsync(TalveRio.ServiceReference1.createPatientRequest request);

        // CODEGEN: Generating message contract since member createSession is not RPC compatible.
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(attrib))]
        [System.ServiceModel.OperationContractAttribute(Action="http://webservice.talverio.example/TalveRioWebService/createSessionRequest", ReplyAction="http://webservice.talverio.example/TalveRioWebService/createSessionResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        TalveRio.ServiceReference1.createSessionResponse createSession(TalveRio.ServiceReference1.createSessionRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://webservice.talverio.example/TalveRioWebService/createSessionRequest", ReplyAction="http://webservice.talverio.example/TalveRioWebService/createSessionResponse")]
        System.Threading.Tasks.Task<TalveRio.ServiceReference1.createSessionResponse> createSessionAsync(TalveRio.ServiceReference1.createSessionRequest request);

        // CODEGEN: Generating message contract since member deleteFile is not RPC compatible.
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(attrib))]
        [System.ServiceModel.OperationContractAttribute(Action="http://webservice.talverio.example/TalveRioWebService/deleteFileRequest", ReplyAction="http://webservice.talverio.example/TalveRioWebService/deleteFileResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        TalveRio.ServiceReference1.deleteFileResponse deleteFile(TalveRio.ServiceReference1.deleteFileRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://webservice.talverio.example/TalveRioWebService/deleteFileRequest", ReplyAction="http://webservice.talverio.example/TalveRioWebService/deleteFileResponse")]
        System.Threading.Tasks.Task<TalveRio.ServiceReference1.deleteFileResponse> deleteFileAsync(TalveRio.ServiceReference1.deleteFileRequest request);

        // CODEGEN: Generating message contract since member deleteUserFiles is not RPC compatible.
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(attrib))]
        [System.ServiceModel.OperationContractAttribute(Action="http://webservice.talverio.example/TalveRioWebService/deleteUserFilesRequest", ReplyAction="http://webservice.talverio.example/TalveRioWebService/deleteUserFilesResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        TalveRio.ServiceReference1.deleteUserFilesResponse deleteUserFiles(TalveRio.ServiceReference1.deleteUserFilesRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://webservice.talverio.example/TalveRioWebService/deleteUserFilesRequest", ReplyAction="http://webservice.talverio.example/TalveRioWebService/deleteUserFilesResponse")]
        System.Threading.Tasks.Task<TalveRio.ServiceReference1.deleteUserFilesResponse> deleteUserFilesAsync(TalveRio.ServiceReference1.deleteUserFilesRequest request);

        // CODEGEN: Generating message contract since member getDiagnosisForFile is not RPC compatible.
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(attrib))]
        [System.ServiceModel.OperationContractAttribute(Action="http://webservice.talverio.example/TalveRioWebService/getDiagnosisForFileRequest", ReplyAction="http://webservice.talverio.example/TalveRioWebService/getDiagnosisForFileResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        TalveRio.ServiceReference1.getDiagnosisForFileResponse getDiagnosisForFile(TalveRio.ServiceReference1.getDiagnosisForFileRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://webservice.talverio.example/TalveRioWebService/getDiagnosisForFileRequest", ReplyAction="http://webservice.talverio.example/TalveRioWebService/getDiagnosisForFileResponse")]
        System.Threading.Tasks.Task<TalveRio.ServiceReference1.getDiagnosisForFileResponse> getDiagnosisForFileAsync(TalveRio.ServiceReference1.getDiagnosisForFileRequest request);

        // CODEGEN: Generating message contract since member getFileData is not RPC compatible.
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(attrib))]
        [System.ServiceModel.OperationContractAttribute(Action="http://webservice.talverio.example/TalveRioWebService/getFileDataRequest", ReplyAction="http://webservice.talverio.example/TalveRioWebService/getFileDataResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        TalveRio.ServiceReference1.getFileDataResponse getFileData(TalveRio.ServiceReference1.getFileDataRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://webservice.talverio.example/TalveRioWebService/getFileDataRequest", ReplyAction="http://webservice.talverio.example/TalveRioWebService/getFileDataResponse")]
        System.Threading.Tasks.Task<TalveRio.ServiceReference1.getFileDataResponse> getFileDataAsync(TalveRio.ServiceReference1.getFileDataRequest request);

        // CODEGEN: Generating message contract since member getFileDataBlock is not RPC compatible.
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(attrib))]
        [System.ServiceModel.OperationContractAttribute(Action="http://webservice.talverio.example/TalveRioWebService/getFileDataBlockRequest", ReplyAction="http://webservice.talverio.example/TalveRioWebService/getFileDataBlockResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        TalveRio.ServiceReference1.getFileDataBlockResponse getFileDataBlock(TalveRio.ServiceReference1.getFileDataBlockRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://webservice.talverio.example/TalveRioWebService/getFileDataBlockRequest", ReplyAction="http://webservice.talverio.example/TalveRioWebService/getFileDataBlockResponse")]
        System.Threading.Tasks.Task<TalveRio.ServiceReference1.getFileDataBlockResponse> getFileDataBlockAsync(TalveRio.ServiceReference1.getFileDataBlockRequest request);

        // CODEGEN: Generating message contract since member getFileId is not RPC compatible.
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(attrib))]
        [System.ServiceModel.OperationContractAttribute(Action="http://webservice.talverio.example/TalveRioWebService/getFileIdRequest", ReplyAction="http://webservice.talverio.example/TalveRioWebService/getFileIdResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        TalveRio.ServiceReference1.getFileIdResponse getFileId(TalveRio.ServiceReference1.getFileIdRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://webservice.talverio.example/TalveRioWebService/getFileIdRequest", ReplyAction="http://webservice.talverio.example/TalveRioWebService/getFileIdResponse")]
        System.Threading.Tasks.Task<TalveRio.ServiceReference1.getFileIdResponse> getFileIdAsync(TalveRio.ServiceReference1.getFileIdRequest request);

        // CODEGEN: Generating message contract since member getFileLength is not RPC compatible.
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(attrib))]
        [System.ServiceModel.OperationContractAttribute(Action="http://webservice.talverio.example/TalveRioWebService/getFileLengthRequest", ReplyAction="http://webservice.talverio.example/TalveRioWebService/getFileLengthResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        TalveRio.ServiceReference1.getFileLengthResponse getFileLength(TalveRio.ServiceReference1.getFileLengthRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://webservice.talverio.example/TalveRioWebService/getFileLengthRequest", ReplyAction="http://webservice.talverio.example/TalveRioWebService/getFileLengthResponse")]
        System.Threading.Tasks.Task<TalveRio.ServiceReference1.getFileLengthResponse> getFileLengthAsync(TalveRio.ServiceReference1.getFileLengthRequest request);

        // CODEGEN: Generating message contract since member getFileList is not RPC compatible.
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(attrib))]
        [System.ServiceModel.OperationContractAttribute(Action="http://webservice.talverio.example/TalveRioWebService/getFileListRequest", ReplyAction="http://webservice.talverio.example/TalveRioWebService/getFileListResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        TalveRio.ServiceReference1.getFileListResponse getFileList(TalveRio.ServiceReference1.getFileListRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://webservice.talverio.example/TalveRioWebService/getFileListRequest", ReplyAction="http://webservice.talverio.example/TalveRioWebService/getFileListResponse")]
        System.Threading.Tasks.Task<TalveRio.ServiceReference1.getFileListResponse> getFileListAsync(TalveRio.ServiceReference1.getFileListRequest request);

        // CODEGEN: Generating message contract since member hello is not RPC compatible.
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(attrib))]
        [System.ServiceModel.OperationContractAttribute(Action="http://webservice.talverio.example/TalveRioWebService/helloRequest", ReplyAction="http://webservice.talverio.example/TalveRioWebService/helloResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        TalveRio.ServiceReference1.helloResponse hello(TalveRio.ServiceReference1.helloRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://webservice.talverio.example/TalveRioWebService/helloRequest", ReplyAction="http://webservice.talverio.example/TalveRioWebService/helloResponse")]
        System.Threading.Tasks.Task<TalveRio.ServiceReference1.helloResponse> helloAsync(TalveRio.ServiceReference1.helloRequest request);
    }
}
