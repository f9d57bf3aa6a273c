namespace SystemCareLauncher.SystemCareServiceReference {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://SystemCareService.Service", ConfigurationName="SystemCareServiceReference.IInitService")]
    public interface IInitService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://SystemCareService.Service/IInitService/StartSC", ReplyAction="http://SystemCareService.Service/IInitService/StartSCResponse")]
        bool StartSC();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://SystemCareService.Service/IInitService/StartSC", ReplyAction="http://SystemCareService.Service/IInitService/StartSCResponse")]
        System.Threading.Tasks.Task<bool> StartSCAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://SystemCareService.Service/IInitService/StartSCMinimized", ReplyAction="http://SystemCareService.Service/IInitService/StartSCMinimizedResponse")]
        bool StartSCMinimized();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://SystemCareService.Service/IInitService/StartSCMinimized", ReplyAction="http://SystemCareService.Service/IInitService/StartSCMinimizedResponse")]
        System.Threading.Tasks.Task<bool> StartSCMinimizedAsync();
    }
    
    /// <summary>
    ///  Client of service
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class InitServiceClient : System.ServiceModel.ClientBase<IInitService>, IInitService {
        
        public InitServiceClient() {
        }
        
        public InitServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public InitServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public InitServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public InitServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public bool StartSC() {
            return base.Channel.StartSC();
        }
        
        public System.Threading.Tasks.Task<bool> StartSCAsync() {
            return base.Channel.StartSCAsync();
        }
        
        public bool StartSCMinimized() {
            return base.Channel.StartSCMinimized();
        }
        
        public System.Threading.Tasks.Task<bool> StartSCMinimizedAsync() {
            return base.Channel.StartSCMinimizedAsync();
        }
    }
}
