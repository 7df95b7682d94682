namespace TalveRio.ServiceReference1 {
    using System;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://cloud.service.example/")]
    public partial class sessionAttrib : object, System.ComponentModel.INotifyPropertyChanged {
        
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
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://cloud.service.example/")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="createFile", WrapperNamespace="http://cloud.service.example/", IsWrapped=true)]
    public partial class createFileRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://cloud.service.example/", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string session_id;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://cloud.service.example/", Order=1)]
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int file_type;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://cloud.service.example/", Order=2)]
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public System.DateTime start_datetime;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://cloud.service.example/", Order=3)]
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string file_name;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://cloud.service.example/", Order=4)]
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string device_id;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://cloud.service.example/", Order=5)]
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string device_model;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://cloud.service.example/", Order=6)]
        [System.Xml.Serialization.XmlElementAttribute("file_attrib", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public fileAttrib[] file_attrib;
        
        /// <remarks/>
        public createFileRequest() {
        }
    }
}
