namespace IdentityManagement.Service.NSwag
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.20.0.0 (NJsonSchema v10.9.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public partial class PersonengruppePersonModel : DefaultModel
    {
        [Newtonsoft.Json.JsonProperty("PersonAnzeigeDisplayPattern", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string PersonAnzeigeDisplayPattern { get; set; }

        [Newtonsoft.Json.JsonProperty("RefPersonalnummer", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string RefPersonalnummer { get; set; }

        [Newtonsoft.Json.JsonProperty("RefAnrede", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string RefAnrede { get; set; }

        [Newtonsoft.Json.JsonProperty("RefIdPersonengruppe", Required = Newtonsoft.Json.Required.Always)]
        public System.Guid RefIdPersonengruppe { get; set; }

        [Newtonsoft.Json.JsonProperty("RefIdPerson", Required = Newtonsoft.Json.Required.Always)]
        public System.Guid RefIdPerson { get; set; }

        [Newtonsoft.Json.JsonProperty("RefVorName", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string RefVorName { get; set; }

        [Newtonsoft.Json.JsonProperty("RefNachName", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string RefNachName { get; set; }

        [Newtonsoft.Json.JsonProperty("RefTitel", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string RefTitel { get; set; }

        [Newtonsoft.Json.JsonProperty("IsActive", Required = Newtonsoft.Json.Required.Always)]
        public bool IsActive { get; set; }

        [Newtonsoft.Json.JsonProperty("RefPersonAnzeigeName", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string RefPersonAnzeigeName { get; set; }

    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.20.0.0 (NJsonSchema v10.9.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public partial class PersonengruppeUserModel : DefaultModel
    {
        [Newtonsoft.Json.JsonProperty("RefIdPersonengruppe", Required = Newtonsoft.Json.Required.Always)]
        public System.Guid RefIdPersonengruppe { get; set; }

        [Newtonsoft.Json.JsonProperty("RefNamePersonengruppe", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string RefNamePersonengruppe { get; set; }

        [Newtonsoft.Json.JsonProperty("RefIdUser", Required = Newtonsoft.Json.Required.Always)]
        public System.Guid RefIdUser { get; set; }

        [Newtonsoft.Json.JsonProperty("RefUserName", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string RefUserName { get; set; }

        [Newtonsoft.Json.JsonProperty("RefIdPersonengruppeUser", Required = Newtonsoft.Json.Required.Always)]
        public System.Guid RefIdPersonengruppeUser { get; set; }

    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.20.0.0 (NJsonSchema v10.9.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public partial class UserIdentityModel : DefaultModel
    {
        [Newtonsoft.Json.JsonProperty("MandantName", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string MandantName { get; set; }

        [Newtonsoft.Json.JsonProperty("MandantKurzname", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string MandantKurzname { get; set; }

        [Newtonsoft.Json.JsonProperty("MandantToken", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string MandantToken { get; set; }

        [Newtonsoft.Json.JsonProperty("UserName", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string UserName { get; set; }

        [Newtonsoft.Json.JsonProperty("AnzeigeUserName", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string AnzeigeUserName { get; set; }

        [Newtonsoft.Json.JsonProperty("Name", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Name { get; set; }

        [Newtonsoft.Json.JsonProperty("Vorname", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Vorname { get; set; }

        [Newtonsoft.Json.JsonProperty("EMail", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string EMail { get; set; }

        [Newtonsoft.Json.JsonProperty("PreferedEMail", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string PreferedEMail { get; set; }

        [Newtonsoft.Json.JsonProperty("UserToken", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string UserToken { get; set; }

        [Newtonsoft.Json.JsonProperty("IsSysAdmin", Required = Newtonsoft.Json.Required.Always)]
        public bool IsSysAdmin { get; set; }

        [Newtonsoft.Json.JsonProperty("CurrentState", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public UserStateModel CurrentState { get; set; }

        [Newtonsoft.Json.JsonProperty("IsActive", Required = Newtonsoft.Json.Required.Always)]
        public bool IsActive { get; set; }

        [Newtonsoft.Json.JsonProperty("RefToken_Authentication", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string RefToken_Authentication { get; set; }

        [Newtonsoft.Json.JsonProperty("AuthenticationType", Required = Newtonsoft.Json.Required.Always)]
        public int AuthenticationType { get; set; }

        [Newtonsoft.Json.JsonProperty("ProviderType", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string ProviderType { get; set; }

        [Newtonsoft.Json.JsonProperty("ProviderKey", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string ProviderKey { get; set; }

        [Newtonsoft.Json.JsonProperty("SendMail", Required = Newtonsoft.Json.Required.Always)]
        public bool SendMail { get; set; }

        [Newtonsoft.Json.JsonProperty("RefNameUserRole", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string RefNameUserRole { get; set; }

        [Newtonsoft.Json.JsonProperty("RefIdsUserroles", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<System.Guid> RefIdsUserroles { get; set; }

        [Newtonsoft.Json.JsonProperty("RefIdPersonenGruppe", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string RefIdPersonenGruppe { get; set; }

        [Newtonsoft.Json.JsonProperty("RefIdPerson", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string RefIdPerson { get; set; }

        [Newtonsoft.Json.JsonProperty("UsesRENBETIXAuth", Required = Newtonsoft.Json.Required.Always)]
        public bool UsesRENBETIXAuth { get; set; }

        [Newtonsoft.Json.JsonProperty("PasswordSettable", Required = Newtonsoft.Json.Required.Always)]
        public bool PasswordSettable { get; set; }

        [Newtonsoft.Json.JsonProperty("HasEingeschraenktZuordenbareNutzerrolle", Required = Newtonsoft.Json.Required.Always)]
        public bool HasEingeschraenktZuordenbareNutzerrolle { get; set; }

        [Newtonsoft.Json.JsonProperty("Nutzerrollen", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Nutzerrollen { get; set; }

        [Newtonsoft.Json.JsonProperty("Persongruppen", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Persongruppen { get; set; }

    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.20.0.0 (NJsonSchema v10.9.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public partial class UserStateModel : DefaultModel
    {
        [Newtonsoft.Json.JsonProperty("LastLogin", Required = Newtonsoft.Json.Required.Always)]
        public System.DateTime LastLogin { get; set; }

        [Newtonsoft.Json.JsonProperty("IsNeverSignedIn", Required = Newtonsoft.Json.Required.Always)]
        public bool IsNeverSignedIn { get; set; }

        [Newtonsoft.Json.JsonProperty("ClientInformation", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string ClientInformation { get; set; }

    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.20.0.0 (NJsonSchema v10.9.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public partial class UserIdentitySecurityRolesModel
    {
        [Newtonsoft.Json.JsonProperty("RefIdUserIdentity", Required = Newtonsoft.Json.Required.Always)]
        public System.Guid RefIdUserIdentity { get; set; }

        [Newtonsoft.Json.JsonProperty("RefAnzeigeNameUserIdentity", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string RefAnzeigeNameUserIdentity { get; set; }

        [Newtonsoft.Json.JsonProperty("SecurityRoles", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<UserroleSecurityroleModel> SecurityRoles { get; set; }

    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.20.0.0 (NJsonSchema v10.9.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public partial class UserIdentityMandantModel
    {
        [Newtonsoft.Json.JsonProperty("RefNameUserrole", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string RefNameUserrole { get; set; }

        [Newtonsoft.Json.JsonProperty("RefIdAuthUser", Required = Newtonsoft.Json.Required.Always)]
        public System.Guid RefIdAuthUser { get; set; }

        [Newtonsoft.Json.JsonProperty("AuthToken", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string AuthToken { get; set; }

        [Newtonsoft.Json.JsonProperty("MandantModel", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public MandantModel MandantModel { get; set; }

    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.20.0.0 (NJsonSchema v10.9.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public partial class UserIdentitySecurityRolePersonengruppenModel
    {
        [Newtonsoft.Json.JsonProperty("RefIdUserIdentity", Required = Newtonsoft.Json.Required.Always)]
        public System.Guid RefIdUserIdentity { get; set; }

        [Newtonsoft.Json.JsonProperty("RefAnzeigeNameUserIdentity", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string RefAnzeigeNameUserIdentity { get; set; }

        [Newtonsoft.Json.JsonProperty("RefTokenSecurityRole", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string RefTokenSecurityRole { get; set; }

        [Newtonsoft.Json.JsonProperty("Gruppen", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<PersonengruppeUserModel> Gruppen { get; set; }

    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.20.0.0 (NJsonSchema v10.9.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public partial class UserIdentityAddAuthenticatedResult
    {
        [Newtonsoft.Json.JsonProperty("UserIdentity", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public UserIdentityModel UserIdentity { get; set; }

        [Newtonsoft.Json.JsonProperty("Succeeded", Required = Newtonsoft.Json.Required.Always)]
        public bool Succeeded { get; set; }

        [Newtonsoft.Json.JsonProperty("Message", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Message { get; set; }

    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.20.0.0 (NJsonSchema v10.9.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public partial class UserIdentityAddAuthenticatedRequestApiModel
    {
        [Newtonsoft.Json.JsonProperty("UserIdentity", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public UserIdentityModel UserIdentity { get; set; }

        [Newtonsoft.Json.JsonProperty("Password", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Password { get; set; }

        [Newtonsoft.Json.JsonProperty("MustChangePassword", Required = Newtonsoft.Json.Required.Always)]
        public bool MustChangePassword { get; set; }

    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.20.0.0 (NJsonSchema v10.9.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public partial class UserIdentityAddAuthenticatedForMandantRequestApiModel
    {
        [Newtonsoft.Json.JsonProperty("UserIdentity", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public UserIdentityModel UserIdentity { get; set; }

        [Newtonsoft.Json.JsonProperty("Password", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Password { get; set; }

        [Newtonsoft.Json.JsonProperty("MustChangePassword", Required = Newtonsoft.Json.Required.Always)]
        public bool MustChangePassword { get; set; }

        [Newtonsoft.Json.JsonProperty("MandantToken", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string MandantToken { get; set; }

    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.20.0.0 (NJsonSchema v10.9.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public partial class UserIdentitySetPasswordModel
    {
        [Newtonsoft.Json.JsonProperty("Id", Required = Newtonsoft.Json.Required.Always)]
        public System.Guid Id { get; set; }

        [Newtonsoft.Json.JsonProperty("NewPassword", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string NewPassword { get; set; }

        [Newtonsoft.Json.JsonProperty("MustChangePassword", Required = Newtonsoft.Json.Required.Always)]
        public bool MustChangePassword { get; set; }

    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.20.0.0 (NJsonSchema v10.9.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public partial class PersonExtendedModel : PersonModel
    {
        [Newtonsoft.Json.JsonProperty("Personengruppen", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<PersonengruppeModel> Personengruppen { get; set; }

        [Newtonsoft.Json.JsonProperty("Identmedien", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<IdentMediumModel> Identmedien { get; set; }

    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.20.0.0 (NJsonSchema v10.9.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public partial class PersonImageUploadModel : DefaultModel
    {
        [Newtonsoft.Json.JsonProperty("PersonToken", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string PersonToken { get; set; }

        [Newtonsoft.Json.JsonProperty("ImageFileUpload", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string ImageFileUpload { get; set; }

    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.20.0.0 (NJsonSchema v10.9.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public partial class PersonCreateDataModel
    {
        [Newtonsoft.Json.JsonProperty("AvailablePersonengruppen", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<PersonengruppeModel> AvailablePersonengruppen { get; set; }

        [Newtonsoft.Json.JsonProperty("AvailableUsers", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<UserIdentityModel> AvailableUsers { get; set; }

        [Newtonsoft.Json.JsonProperty("AvailableTransponders", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<TransponderModel> AvailableTransponders { get; set; }

        [Newtonsoft.Json.JsonProperty("AvailableLizenzpaketeApp", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<MandantLizenzpaketModel> AvailableLizenzpaketeApp { get; set; }

        [Newtonsoft.Json.JsonProperty("AvailableLizenzpaketeZK", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<MandantLizenzpaketModel> AvailableLizenzpaketeZK { get; set; }

    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.20.0.0 (NJsonSchema v10.9.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public partial class TransponderModel : DefaultModel
    {
        [Newtonsoft.Json.JsonProperty("MandantToken", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string MandantToken { get; set; }

        [Newtonsoft.Json.JsonProperty("Beschreibung", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Beschreibung { get; set; }

        [Newtonsoft.Json.JsonProperty("Codierung", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Codierung { get; set; }

    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.20.0.0 (NJsonSchema v10.9.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public partial class PersonGetAllVertreterResponseApiModel
    {
        [Newtonsoft.Json.JsonProperty("HasPersonVertreterGruppe", Required = Newtonsoft.Json.Required.Always)]
        public bool HasPersonVertreterGruppe { get; set; }

        [Newtonsoft.Json.JsonProperty("Personen", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<PersonVertreterApiModel> Personen { get; set; }

    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.20.0.0 (NJsonSchema v10.9.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public partial class TransponderImportResultModel
    {
        [Newtonsoft.Json.JsonProperty("SuccessfulImports", Required = Newtonsoft.Json.Required.Always)]
        public int SuccessfulImports { get; set; }

        [Newtonsoft.Json.JsonProperty("ExistingTransponder", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<string> ExistingTransponder { get; set; }

        [Newtonsoft.Json.JsonProperty("TransponderWithInvalidPersonalnummer", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<string> TransponderWithInvalidPersonalnummer { get; set; }

    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.20.0.0 (NJsonSchema v10.9.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public partial class UserroleUserIdentityModel : DefaultModel
    {
        [Newtonsoft.Json.JsonProperty("RefIdAuthUser", Required = Newtonsoft.Json.Required.Always)]
        public System.Guid RefIdAuthUser { get; set; }

        [Newtonsoft.Json.JsonProperty("RefIdUserrole", Required = Newtonsoft.Json.Required.Always)]
        public System.Guid RefIdUserrole { get; set; }

        [Newtonsoft.Json.JsonProperty("RefUserName", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string RefUserName { get; set; }

        [Newtonsoft.Json.JsonProperty("RefNameUserrole", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string RefNameUserrole { get; set; }

        [Newtonsoft.Json.JsonProperty("RefAuthenticationType", Required = Newtonsoft.Json.Required.Always)]
        public int RefAuthenticationType { get; set; }

        [Newtonsoft.Json.JsonProperty("RefProviderType", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string RefProviderType { get; set; }

        [Newtonsoft.Json.JsonProperty("RefAnzeigeUserName", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string RefAnzeigeUserName { get; set; }

    }
}
