namespace IdentityManagement.Service.NSwag {
    using System = global::System;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.20.0.0 (NJsonSchema v10.9.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public class IdmPersonengruppeMATModel
    {
        [Newtonsoft.Json.JsonProperty("RefTokenPersonengruppe", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string RefTokenPersonengruppe { get; set; }
    
        [Newtonsoft.Json.JsonProperty("RefTokenMAT", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string RefTokenMAT { get; set; }
    
        [Newtonsoft.Json.JsonProperty("RefNamePersonengruppe", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string RefNamePersonengruppe { get; set; }
    
        [Newtonsoft.Json.JsonProperty("RefCategoryPersonengruppe", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string RefCategoryPersonengruppe { get; set; }
    
        [Newtonsoft.Json.JsonProperty("RefExternalTokenPersonengruppe", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string RefExternalTokenPersonengruppe { get; set; }
    
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.20.0.0 (NJsonSchema v10.9.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public class IdmRequestAddPersonengruppeMAT
    {
        [Newtonsoft.Json.JsonProperty("PersonengruppeToken", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string PersonengruppeToken { get; set; }
    
        [Newtonsoft.Json.JsonProperty("MatToken", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string MatToken { get; set; }
    
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.20.0.0 (NJsonSchema v10.9.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public class IdmRequestDeletePersonengruppeMAT
    {
        [Newtonsoft.Json.JsonProperty("PersonengruppeToken", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string PersonengruppeToken { get; set; }
    
        [Newtonsoft.Json.JsonProperty("MatToken", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string MatToken { get; set; }

    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.20.0.0 (NJsonSchema v10.9.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public class IdentMediumModel : DefaultModel
    {
        [Newtonsoft.Json.JsonProperty("PersonToken", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string PersonToken { get; set; }
    
        [Newtonsoft.Json.JsonProperty("RefIdPerson", Required = Newtonsoft.Json.Required.Always)]
        public System.Guid RefIdPerson { get; set; }
    
        [Newtonsoft.Json.JsonProperty("Type", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Type { get; set; }
    
        [Newtonsoft.Json.JsonProperty("Beschreibung", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Beschreibung { get; set; }
    
        [Newtonsoft.Json.JsonProperty("Data", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Data { get; set; }
    
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.20.0.0 (NJsonSchema v10.9.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public class IdmRequestExistsIdentMediumData
    {
        [Newtonsoft.Json.JsonProperty("IdentMediumData", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string IdentMediumData { get; set; }
    
        [Newtonsoft.Json.JsonProperty("IdentMediumType", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string IdentMediumType { get; set; }
    
        [Newtonsoft.Json.JsonProperty("ExcludedId", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Guid? ExcludedId { get; set; }

    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.20.0.0 (NJsonSchema v10.9.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public class MandantServiceModel : DefaultModel
    {
        [Newtonsoft.Json.JsonProperty("RefServiceToken", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string RefServiceToken { get; set; }
    
        [Newtonsoft.Json.JsonProperty("RefIdService", Required = Newtonsoft.Json.Required.Always)]
        public System.Guid RefIdService { get; set; }
    
        [Newtonsoft.Json.JsonProperty("RefServiceName", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string RefServiceName { get; set; }

        [Newtonsoft.Json.JsonProperty("RefServiceCategory", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string RefServiceCategory { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.20.0.0 (NJsonSchema v10.9.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public class ServiceModel : DefaultModel
    {
        [Newtonsoft.Json.JsonProperty("ServiceToken", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string ServiceToken { get; set; }
    
        [Newtonsoft.Json.JsonProperty("Name", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Name { get; set; }
    
        [Newtonsoft.Json.JsonProperty("ConnectionUrl", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string ConnectionUrl { get; set; }
    
        [Newtonsoft.Json.JsonProperty("IsActive", Required = Newtonsoft.Json.Required.Always)]
        public bool IsActive { get; set; }
    
        [Newtonsoft.Json.JsonProperty("Category", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Category { get; set; }
    
        [Newtonsoft.Json.JsonProperty("AppKey", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string AppKey { get; set; }
    
        [Newtonsoft.Json.JsonProperty("IsWebApp", Required = Newtonsoft.Json.Required.Always)]
        public bool IsWebApp { get; set; }
    
        [Newtonsoft.Json.JsonProperty("IsMandatory", Required = Newtonsoft.Json.Required.Always)]
        public bool IsMandatory { get; set; }
    
        [Newtonsoft.Json.JsonProperty("LogDirectory", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string LogDirectory { get; set; }
    
        [Newtonsoft.Json.JsonProperty("PhysicalPath", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string PhysicalPath { get; set; }
    
        [Newtonsoft.Json.JsonProperty("OrderKey", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public int? OrderKey { get; set; }

    }

}
