namespace TalveRio.ServiceReference1 {
    using System;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://cloud.service.example/")]
    public partial class fileAttrib : object, System.ComponentModel.INotifyPropertyChanged {
        
        private string nameField;
        
        private string valueField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
                this.RaisePropertyChanged("name");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
                this.RaisePropertyChanged("value");
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class TalveRioWebServiceClient : System.ServiceModel.ClientBase<TalveRioWebService>, TalveRioWebService {
        
        public TalveRioWebServiceClient() {
        }
        
        public TalveRioWebServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public TalveRioWebServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public TalveRioWebServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public TalveRioWebServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        createFileResponse TalveRioWebService.createFile(createFileRequest request) {
            return base.Channel.createFile(request);
        }
        
        public int createFile(string session_id, int file_type, System.DateTime start_datetime, string file_name, string device_id, string device_model, fileAttrib[] file_attrib) {
            createFileRequest inValue = new createFileRequest();
            inValue.session_id = session_id;
            inValue.file_type = file_type;
            inValue.start_datetime = start_datetime;
            inValue.file_name = file_name;
            inValue.device_id = device_id;
            inValue.device_model = device_model;
            inValue.file_attrib = file_attrib;
            createFileResponse retVal = ((TalveRioWebService)(this)).createFile(inValue);
            return retVal.@return;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<createFileResponse> TalveRioWebService.createFileAsync(createFileRequest request) {
            return base.Channel.createFileAsync(request);
        }
        
        public System.Threading.Tasks.Task<createFileResponse> createFileAsync(string session_id, int file_type, System.DateTime start_datetime, string file_name, string device_id, string device_model, fileAttrib[] file_attrib) {
            createFileRequest inValue = new createFileRequest();
            inValue.session_id = session_id;
            inValue.file_type = file_type;
            inValue.start_datetime = start_datetime;
            inValue.file_name = file_name;
            inValue.device_id = device_id;
            inValue.device_model = device_model;
            inValue.file_attrib = file_attrib;
            return ((TalveRioWebService)(this)).createFileAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        deleteFileResponse TalveRioWebService.deleteFile(deleteFileRequest request) {
            return base.Channel.deleteFile(request);
        }
        
        public int deleteFile(string session_id, int file_id) {
            deleteFileRequest inValue = new deleteFileRequest();
            inValue.session_id = session_id;
            inValue.file_id = file_id;
            deleteFileResponse retVal = ((TalveRioWebService)(this)).deleteFile(inValue);
            return retVal.@return;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<deleteFileResponse> TalveRioWebService.deleteFileAsync(deleteFileRequest request) {
            return base.Channel.deleteFileAsync(request);
        }
        
        public System.Threading.Tasks.Task<deleteFileResponse> deleteFileAsync(string session_id, int file_id) {
            deleteFileRequest inValue = new deleteFileRequest();
            inValue.session_id = session_id;
            inValue.file_id = file_id;
            return ((TalveRioWebService)(this)).deleteFileAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        createSessionResponse TalveRioWebService.createSession(createSessionRequest request) {
            return base.Channel.createSession(request);
        }
        
        public string createSession(string userId, string password, sessionAttrib[] session_attrib) {
            createSessionRequest inValue = new createSessionRequest();
            inValue.userId = userId;
            inValue.password = password;
            inValue.session_attrib = session_attrib;
            createSessionResponse retVal = ((TalveRioWebService)(this)).createSession(inValue);
            return retVal.@return;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<createSessionResponse> TalveRioWebService.createSessionAsync(createSessionRequest request) {
            return base.Channel.createSessionAsync(request);
        }
        
        public System.Threading.Tasks.Task<createSessionResponse> createSessionAsync(string userId, string password, sessionAttrib[] session_attrib) {
            createSessionRequest inValue = new createSessionRequest();
            inValue.userId = userId;
            inValue.password = password;
            inValue.session_attrib = session_attrib;
            return ((TalveRioWebService)(this)).createSessionAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getDiagnosisForFileResponse TalveRioWebService.getDiagnosisForFile(getDiagnosisForFileRequest request) {
            return base.Channel.getDiagnosisForFile(request);
        }
        
        public string getDiagnosisForFile(string session_id, int file_id) {
            getDiagnosisForFileRequest inValue = new getDiagnosisForFileRequest();
            inValue.session_id = session_id;
            inValue.file_id = file_id;
            getDiagnosisForFileResponse retVal = ((TalveRioWebService)(this)).getDiagnosisForFile(inValue);
            return retVal.@return;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getDiagnosisForFileResponse> TalveRioWebService.getDiagnosisForFileAsync(getDiagnosisForFileRequest request) {
            return base.Channel.getDiagnosisForFileAsync(request);
        }
        
        public System.Threading.Tasks.Task<getDiagnosisForFileResponse> getDiagnosisForFileAsync(string session_id, int file_id) {
            getDiagnosisForFileRequest inValue = new getDiagnosisForFileRequest();
            inValue.session_id = session_id;
            inValue.file_id = file_id;
            return ((TalveRioWebService)(this)).getDiagnosisForFileAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        closeSessionResponse TalveRioWebService.closeSession(closeSessionRequest request) {
            return base.Channel.closeSession(request);
        }
        
        public int closeSession(string session_id) {
            closeSessionRequest inValue = new closeSessionRequest();
            inValue.session_id = session_id;
            closeSessionResponse retVal = ((TalveRioWebService)(this)).closeSession(inValue);
            return retVal.@return;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<closeSessionResponse> TalveRioWebService.closeSessionAsync(closeSessionRequest request) {
            return base.Channel.closeSessionAsync(request);
        }
        
        public System.Threading.Tasks.Task<closeSessionResponse> closeSessionAsync(string session_id) {
            closeSessionRequest inValue = new closeSessionRequest();
            inValue.session_id = session_id;
            return ((TalveRioWebService)(this)).closeSessionAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        addFileBlockResponse TalveRioWebService.addFileBlock(addFileBlockRequest request) {
            return base.Channel.addFileBlock(request);
        }
        
        public int addFileBlock(string session_id, int file_id, int part_seq, byte[] data) {
            addFileBlockRequest inValue = new addFileBlockRequest();
            inValue.session_id = session_id;
            inValue.file_id = file_id;
            inValue.part_seq = part_seq;
            inValue.data = data;
            addFileBlockResponse retVal = ((TalveRioWebService)(this)).addFileBlock(inValue);
            return retVal.@return;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<addFileBlockResponse> TalveRioWebService.addFileBlockAsync(addFileBlockRequest request) {
            return base.Channel.addFileBlockAsync(request);
        }
        
        public System.Threading.Tasks.Task<addFileBlockResponse> addFileBlockAsync(string session_id, int file_id, int part_seq, byte[] data) {
            addFileBlockRequest inValue = new addFileBlockRequest();
            inValue.session_id = session_id;
            inValue.file_id = file_id;
            inValue.part_seq = part_seq;
            inValue.data = data;
            return ((TalveRioWebService)(this)).addFileBlockAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getFileDataBlockResponse TalveRioWebService.getFileDataBlock(getFileDataBlockRequest request) {
            return base.Channel.getFileDataBlock(request);
        }
        
        public byte[] getFileDataBlock(string arg0, int arg1, int arg2, int arg3) {
            getFileDataBlockRequest inValue = new getFileDataBlockRequest();
            inValue.arg0 = arg0;
            inValue.arg1 = arg1;
            inValue.arg2 = arg2;
            inValue.arg3 = arg3;
            getFileDataBlockResponse retVal = ((TalveRioWebService)(this)).getFileDataBlock(inValue);
            return retVal.@return;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getFileDataBlockResponse> TalveRioWebService.getFileDataBlockAsync(getFileDataBlockRequest request) {
            return base.Channel.getFileDataBlockAsync(request);
        }
        
        public System.Threading.Tasks.Task<getFileDataBlockResponse> getFileDataBlockAsync(string arg0, int arg1, int arg2, int arg3) {
            getFileDataBlockRequest inValue = new getFileDataBlockRequest();
            inValue.arg0 = arg0;
            inValue.arg1 = arg1;
            inValue.arg2 = arg2;
            inValue.arg3 = arg3;
            return ((TalveRioWebService)(this)).getFileDataBlockAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        helloResponse TalveRioWebService.hello(helloRequest request) {
            return base.Channel.hello(request);
        }
        
        public string hello(string name) {
            helloRequest inValue = new helloRequest();
            inValue.name = name;
            helloResponse retVal = ((TalveRioWebService)(this)).hello(inValue);
            return retVal.@return;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<helloResponse> TalveRioWebService.helloAsync(helloRequest request) {
            return base.Channel.helloAsync(request);
        }
        
        public System.Threading.Tasks.Task<helloResponse> helloAsync(string name) {
            helloRequest inValue = new helloRequest();
            inValue.name = name;
            return ((TalveRioWebService)(this)).helloAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getFileLengthResponse TalveRioWebService.getFileLength(getFileLengthRequest request) {
            return base.Channel.getFileLength(request);
        }
        
        public int getFileLength(string arg0, int arg1) {
            getFileLengthRequest inValue = new getFileLengthRequest();
            inValue.arg0 = arg0;
            inValue.arg1 = arg1;
            getFileLengthResponse retVal = ((TalveRioWebService)(this)).getFileLength(inValue);
            return retVal.@return;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getFileLengthResponse> TalveRioWebService.getFileLengthAsync(getFileLengthRequest request) {
            return base.Channel.getFileLengthAsync(request);
        }
        
        public System.Threading.Tasks.Task<getFileLengthResponse> getFileLengthAsync(string arg0, int arg1) {
            getFileLengthRequest inValue = new getFileLengthRequest();
            inValue.arg0 = arg0;
            inValue.arg1 = arg1;
            return ((TalveRioWebService)(this)).getFileLengthAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getFileListResponse TalveRioWebService.getFileList(getFileListRequest request) {
            return base.Channel.getFileList(request);
        }
        
        public string[] getFileList(string session_id, int file_type, System.DateTime start_date, System.DateTime end_date) {
            getFileListRequest inValue = new getFileListRequest();
            inValue.session_id = session_id;
            inValue.file_type = file_type;
            inValue.start_date = start_date;
            inValue.end_date = end_date;
            getFileListResponse retVal = ((TalveRioWebService)(this)).getFileList(inValue);
            return retVal.@return;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getFileListResponse> TalveRioWebService.getFileListAsync(getFileListRequest request) {
            return base.Channel.getFileListAsync(request);
        }
        
        public System.Threading.Tasks.Task<getFileListResponse> getFileListAsync(string session_id, int file_type, System.DateTime start_date, System.DateTime end_date) {
            getFileListRequest inValue = new getFileListRequest();
            inValue.session_id = session_id;
            inValue.file_type = file_type;
            inValue.start_date = start_date;
            inValue.end_date = end_date;
            return ((TalveRioWebService)(this)).getFileListAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getFileDataResponse TalveRioWebService.getFileData(getFileDataRequest request) {
            return base.Channel.getFileData(request);
        }
        
        public byte[] getFileData(string session_id, int file_id) {
            getFileDataRequest inValue = new getFileDataRequest();
            inValue.session_id = session_id;
            inValue.file_id = file_id;
            getFileDataResponse retVal = ((TalveRioWebService)(this)).getFileData(inValue);
            return retVal.@return;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getFileDataResponse> TalveRioWebService.getFileDataAsync(getFileDataRequest request) {
            return base.Channel.getFileDataAsync(request);
        }
        
        public System.Threading.Tasks.Task<getFileDataResponse> getFileDataAsync(string session_id, int file_id) {
            getFileDataRequest inValue = new getFileDataRequest();
            inValue.session_id = session_id;
            inValue.file_id = file_id;
            return ((TalveRioWebService)(this)).getFileDataAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        deleteUserFilesResponse TalveRioWebService.deleteUserFiles(deleteUserFilesRequest request) {
            return base.Channel.deleteUserFiles(request);
        }
        
        public int deleteUserFiles(string session_id) {
            deleteUserFilesRequest inValue = new deleteUserFilesRequest();
            inValue.session_id = session_id;
            deleteUserFilesResponse retVal = ((TalveRioWebService)(this)).deleteUserFiles(inValue);
            return retVal.@return;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<deleteUserFilesResponse> TalveRioWebService.deleteUserFilesAsync(deleteUserFilesRequest request) {
            return base.Channel.deleteUserFilesAsync(request);
        }
        
        public System.Threading.Tasks.Task<deleteUserFilesResponse> deleteUserFilesAsync(string session_id) {
            deleteUserFilesRequest inValue = new deleteUserFilesRequest();
            inValue.session_id = session_id;
            return ((TalveRioWebService)(this)).deleteUserFilesAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        getFileIdResponse TalveRioWebService.getFileId(getFileIdRequest request) {
            return base.Channel.getFileId(request);
        }
        
        public int getFileId(string session_id, string file_name) {
            getFileIdRequest inValue = new getFileIdRequest();
            inValue.session_id = session_id;
            inValue.file_name = file_name;
            getFileIdResponse retVal = ((TalveRioWebService)(this)).getFileId(inValue);
            return retVal.@return;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<getFileIdResponse> TalveRioWebService.getFileIdAsync(getFileIdRequest request) {
            return base.Channel.getFileIdAsync(request);
        }
        
        public System.Threading.Tasks.Task<getFileIdResponse> getFileIdAsync(string session_id, string file_name) {
            getFileIdRequest inValue = new getFileIdRequest();
            inValue.session_id = session_id;
            inValue.file_name = file_name;
            return ((TalveRioWebService)(this)).getFileIdAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        closeFileResponse TalveRioWebService.closeFile(closeFileRequest request) {
            return base.Channel.closeFile(request);
        }
        
        public int closeFile(string session_id, int file_id) {
            closeFileRequest inValue = new closeFileRequest();
            inValue.session_id = session_id;
            inValue.file_id = file_id;
            closeFileResponse retVal = ((TalveRioWebService)(this)).closeFile(inValue);
            return retVal.@return;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<closeFileResponse> TalveRioWebService.closeFileAsync(closeFileRequest request) {
            return base.Channel.closeFileAsync(request);
        }
        
        public System.Threading.Tasks.Task<closeFileResponse> closeFileAsync(string session_id, int file_id) {
            closeFileRequest inValue = new closeFileRequest();
            inValue.session_id = session_id;
            inValue.file_id = file_id;
            return ((TalveRioWebService)(this)).closeFileAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        createPatientResponse TalveRioWebService.createPatient(createPatientRequest request) {
            return base.Channel.createPatient(request);
        }
        
        public int createPatient(string arg0, string arg1, int arg2, System.DateTime arg3, int arg4, int arg5) {
            createPatientRequest inValue = new createPatientRequest();
            inValue.arg0 = arg0;
            inValue.arg1 = arg1;
            inValue.arg2 = arg2;
            inValue.arg3 = arg3;
            inValue.arg4 = arg4;
            inValue.arg5 = arg5;
            createPatientResponse retVal = ((TalveRioWebService)(this)).createPatient(inValue);
            return retVal.@return;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<createPatientResponse> TalveRioWebService.createPatientAsync(createPatientRequest request) {
            return base.Channel.createPatientAsync(request);
        }
        
        public System.Threading.Tasks.Task<createPatientResponse> createPatientAsync(string arg0, string arg1, int arg2, System.DateTime arg3, int arg4, int arg5) {
            createPatientRequest inValue = new createPatientRequest();
            inValue.arg0 = arg0;
            inValue.arg1 = arg1;
            inValue.arg2 = arg2;
            inValue.arg3 = arg3;
            inValue.arg4 = arg4;
            inValue.arg5 = arg5;
            return ((TalveRioWebService)(this)).createPatientAsync(inValue);
        }
    }
}
