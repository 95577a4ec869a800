namespace Authentication.Service.NSwag {
	using System = global::System;

	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.16.1.0 (NJsonSchema v10.7.2.0 (Newtonsoft.Json v11.0.0.0))")]
	public class AuthenticationModelV3 {
		[Newtonsoft.Json.JsonProperty("Key", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
		public string Key { get; set; }
		
		[Newtonsoft.Json.JsonProperty("Type", Required = Newtonsoft.Json.Required.Always)]
		public int Type { get; set; }
		
		[Newtonsoft.Json.JsonProperty("MandantToken", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
		public string MandantToken { get; set; }
		
		[Newtonsoft.Json.JsonProperty("ProviderType", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
		public string ProviderType { get; set; }
		
		[Newtonsoft.Json.JsonProperty("LastName", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
		public string LastName { get; set; }
		
		[Newtonsoft.Json.JsonProperty("FirstName", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
		public string FirstName { get; set; }
		
		[Newtonsoft.Json.JsonProperty("EMail", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
		public string EMail { get; set; }
		
		[Newtonsoft.Json.JsonProperty("IsSysAdmin", Required = Newtonsoft.Json.Required.Always)]
		public bool IsSysAdmin { get; set; }
		
		[Newtonsoft.Json.JsonProperty("LastChange", Required = Newtonsoft.Json.Required.Always)]
		public System.DateTimeOffset LastChange { get; set; }
		
		[Newtonsoft.Json.JsonProperty("LastModifier", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
		public string LastModifier { get; set; }
		
		[Newtonsoft.Json.JsonProperty("Comment", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
		public string Comment { get; set; }
		
		[Newtonsoft.Json.JsonProperty("AuthenticationType", Required = Newtonsoft.Json.Required.Always)]
		public int AuthenticationType { get; set; }
		
		[Newtonsoft.Json.JsonProperty("AuthToken", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
		public string AuthToken { get; set; }
		
		[Newtonsoft.Json.JsonProperty("AuthSessionToken", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
		public string AuthSessionToken { get; set; }
		public AuthenticationModelV3() {
		}
	}
}
