/*
 * Holds the JSON answer of the MAT authentication as Newtonsoft.Json reads it. Every property is
 * optional, so a refusal body that carries only Message and the flags still deserializes, with
 * absent keys left null.
 */
namespace Authentication.Service.NSwag {
	using System = global::System;

	/// <summary>Antwort auf AuthenticateMATV3: ein leeres Jwt bedeutet abgelehnt.</summary>
	public class AuthenticationResponseAuthenticateMAT {
		/// <summary>
		/// Required.Default lets the key be absent or null; NullValueHandling.Ignore leaves null
		/// values out when the object is written.
		/// </summary>
		[Newtonsoft.Json.JsonProperty("Jwt", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
		public string Jwt { get; set; }

		[Newtonsoft.Json.JsonProperty("Message", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
		public string Message { get; set; }

		/// <summary>
		/// The three flags are bool?, so null means the service sent no value, which is not the
		/// same as false.
		/// </summary>
		[Newtonsoft.Json.JsonProperty("MATExists", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
		public bool? MATExists { get; set; }

		[Newtonsoft.Json.JsonProperty("MATIsActive", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
		public bool? MATIsActive { get; set; }

		[Newtonsoft.Json.JsonProperty("IsMaintenance", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
		public bool? IsMaintenance { get; set; }
	}
}
