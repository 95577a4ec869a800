namespace IdentityManagement.Service.NSwag
{
    using System = global::System;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.20.0.0 (NJsonSchema v10.9.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public class MandantModel : DefaultModel
    {
        [Newtonsoft.Json.JsonProperty("MandantToken", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string MandantToken { get; set; }

        [Newtonsoft.Json.JsonProperty("Name", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Name { get; set; }

        [Newtonsoft.Json.JsonProperty("Kurzname", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Kurzname { get; set; }

        [Newtonsoft.Json.JsonProperty("IsActive", Required = Newtonsoft.Json.Required.Always)]
        public bool IsActive { get; set; }

        [Newtonsoft.Json.JsonProperty("MaxAnzahlPersonen", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public int? MaxAnzahlPersonen { get; set; }

        [Newtonsoft.Json.JsonProperty("Created", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.DateTime? Created { get; set; }

        [Newtonsoft.Json.JsonProperty("IsTestmandant", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public bool? IsTestmandant { get; set; }

        [Newtonsoft.Json.JsonProperty("PersonDisplayPattern", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string PersonDisplayPattern { get; set; }

        [Newtonsoft.Json.JsonProperty("Vertriebsstatus", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public VertriebsstatusEnum? Vertriebsstatus { get; set; }

        [Newtonsoft.Json.JsonProperty("Notiz", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Notiz { get; set; }

        [Newtonsoft.Json.JsonProperty("Ablaufdatum", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.DateTime? Ablaufdatum { get; set; }

        [Newtonsoft.Json.JsonProperty("Vorlagestatus", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public VorlagestatusEnum? Vorlagestatus { get; set; }

        [Newtonsoft.Json.JsonProperty("AnzahlLizenzpakete", Required = Newtonsoft.Json.Required.Always)]
        public int AnzahlLizenzpakete { get; set; }

        [Newtonsoft.Json.JsonProperty("HelpUrl", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string HelpUrl { get; set; }

        [Newtonsoft.Json.JsonProperty("RefIdParent", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Guid? RefIdParent { get; set; }

        [Newtonsoft.Json.JsonProperty("IsCorporateDesignActivated", Required = Newtonsoft.Json.Required.Always)]
        public bool IsCorporateDesignActivated { get; set; }

        [Newtonsoft.Json.JsonProperty("PrimaryColor", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string PrimaryColor { get; set; }

        [Newtonsoft.Json.JsonProperty("SecondaryColor", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string SecondaryColor { get; set; }

        [Newtonsoft.Json.JsonProperty("IsCorporateIdentityActivated", Required = Newtonsoft.Json.Required.Always)]
        public bool IsCorporateIdentityActivated { get; set; }

        [Newtonsoft.Json.JsonProperty("LogoPortal", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string LogoPortal { get; set; }

        [Newtonsoft.Json.JsonProperty("LogoKaro", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string LogoKaro { get; set; }

        [Newtonsoft.Json.JsonProperty("LogoApps", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string LogoApps { get; set; }

        [Newtonsoft.Json.JsonProperty("LogonProviderKeys", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string LogonProviderKeys { get; set; }

    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.20.0.0 (NJsonSchema v10.9.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public class MandantApiModel : BaseApiModel
    {
        [Newtonsoft.Json.JsonProperty("MandantToken", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string MandantToken { get; set; }

        [Newtonsoft.Json.JsonProperty("Name", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Name { get; set; }

        [Newtonsoft.Json.JsonProperty("Kurzname", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Kurzname { get; set; }

        [Newtonsoft.Json.JsonProperty("IsActive", Required = Newtonsoft.Json.Required.Always)]
        public bool IsActive { get; set; }

        [Newtonsoft.Json.JsonProperty("MaxAnzahlPersonen", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public int? MaxAnzahlPersonen { get; set; }

        [Newtonsoft.Json.JsonProperty("Created", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.DateTime? Created { get; set; }

        [Newtonsoft.Json.JsonProperty("IsTestmandant", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public bool? IsTestmandant { get; set; }

        [Newtonsoft.Json.JsonProperty("PersonDisplayPattern", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string PersonDisplayPattern { get; set; }

        [Newtonsoft.Json.JsonProperty("Vertriebsstatus", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public VertriebsstatusApiEnum? Vertriebsstatus { get; set; }

        [Newtonsoft.Json.JsonProperty("Notiz", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Notiz { get; set; }

        [Newtonsoft.Json.JsonProperty("Ablaufdatum", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.DateTime? Ablaufdatum { get; set; }

        [Newtonsoft.Json.JsonProperty("Vorlagestatus", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public VorlagestatusApiEnum? Vorlagestatus { get; set; }

        [Newtonsoft.Json.JsonProperty("AnzahlLizenzpakete", Required = Newtonsoft.Json.Required.Always)]
        public int AnzahlLizenzpakete { get; set; }

        [Newtonsoft.Json.JsonProperty("HelpUrl", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string HelpUrl { get; set; }

        [Newtonsoft.Json.JsonProperty("RefIdParent", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Guid? RefIdParent { get; set; }

        [Newtonsoft.Json.JsonProperty("IsCorporateDesignActivated", Required = Newtonsoft.Json.Required.Always)]
        public bool IsCorporateDesignActivated { get; set; }

        [Newtonsoft.Json.JsonProperty("PrimaryColor", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string PrimaryColor { get; set; }

        [Newtonsoft.Json.JsonProperty("SecondaryColor", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string SecondaryColor { get; set; }

        [Newtonsoft.Json.JsonProperty("IsCorporateIdentityActivated", Required = Newtonsoft.Json.Required.Always)]
        public bool IsCorporateIdentityActivated { get; set; }

        [Newtonsoft.Json.JsonProperty("LogoPortal", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string LogoPortal { get; set; }

        [Newtonsoft.Json.JsonProperty("LogoKaro", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string LogoKaro { get; set; }

        [Newtonsoft.Json.JsonProperty("LogoApps", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string LogoApps { get; set; }

        [Newtonsoft.Json.JsonProperty("LogonProviderKeys", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string LogonProviderKeys { get; set; }

    }

}
