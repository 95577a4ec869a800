// Models of the identity-management service's public API (IdmPUBLIC) that the generated model
// files of this folder and IdentityManagementClient use but do not contain. Request models carry
// the properties the client sets; the response models carry only what callers read (Newtonsoft
// skips JSON members a class does not declare). Property names are the names on the wire.
using System;
using System.Collections.Generic;

namespace IdentityManagement.Service.NSwag
{
    /// <summary>Base of the generated models; nothing in the tree reads a member of it.</summary>
    public class DefaultModel { }

    /// <summary>Base of the generated *ApiModel classes; nothing in the tree reads a member of it.</summary>
    public class BaseApiModel { }

    // Values are not in the tree; a number from the service passes through as it is.
    public enum VertriebsstatusEnum { }
    /// <summary>
    /// None of the four enums declares a member, so code can only compare, switch on or store their
    /// values through casts to int, and default of each is 0.
    /// </summary>
    public enum VorlagestatusEnum { }
    /// <summary>
    /// The Api variants are distinct types from the two above, so a value moves between an Api and
    /// a non-Api status only through an explicit cast.
    /// </summary>
    public enum VertriebsstatusApiEnum { }
    public enum VorlagestatusApiEnum { }

    /// <summary>A service as the public API returns it: the generated ServiceModel under its public-API name (callers read ConnectionUrl and set ServiceToken).</summary>
    public class IdmServiceModel : ServiceModel { }

    /// <summary>
    /// Each of these classes has no properties, so reading a response into one yields an instance
    /// that only shows a response arrived. To read a field, add a property spelled exactly as the
    /// service names it on the wire.
    /// </summary>
    public class IdmSecurityroleModel { }
    public class IdmUserStateModel { }
    public class IdmUsergroupModel { }
    public class IdmEinladungModel { }
    public class IdmHolidayModel { }
    public class IdmMATModel { }
    public class IdmMandantModel { }
    public class IdmPersonIdentityModel { }
    public class IdmPersonModel { }
    public class IdmPersonPersonengruppenModel { }
    public class IdmPersonengruppenSecurityRoleZuordnungModel { }
    public class IdmUserPersonModel { }
    public class IdmVariableModel { }

    /// <summary>
    /// Request models are flat bags of settable properties. Value-type members (int, bool,
    /// DateTime) always carry a value: left unset they send 0, false or default(DateTime), so the
    /// service receives that value rather than an absent one.
    /// </summary>
    public class IdmRequestAddExternalTokenForMAT { public string Description { get; set; } public string ExternalToken { get; set; } public string MatToken { get; set; } public string MatType { get; set; } }
    /// <summary>
    /// AuthenticationType is a plain int, so the client passes the service's numeric code straight
    /// through, and nothing here checks its range. ProviderType, by contrast, travels as text.
    /// </summary>
    public class IdmRequestAddUserIdentity { public string AuthToken { get; set; } public int AuthenticationType { get; set; } public string EMail { get; set; } public bool IsSysAdmin { get; set; } public string MandantToken { get; set; } public string Name { get; set; } public string ProviderType { get; set; } public string UserName { get; set; } public string Vorname { get; set; } }
    public class IdmRequestDeleteDeviceIdentityV2 { public string DeviceToken { get; set; } }
    public class IdmRequestDeleteExternalTokenForMAT { public string MatToken { get; set; } }
    public class IdmRequestDeleteMAT { public string MatToken { get; set; } }
    /// <summary>
    /// IsActive is a bool, so an edit that does not set it sends false. A caller changing other
    /// fields has to set IsActive to the intended state on every edit.
    /// </summary>
    public class IdmRequestEditUserIdentity { public string AnzeigeUsername { get; set; } public string AuthToken { get; set; } public int AuthenticationType { get; set; } public string EMail { get; set; } public bool IsActive { get; set; } public string MandantToken { get; set; } public string Name { get; set; } public string ProviderType { get; set; } public string UserName { get; set; } public string UserToken { get; set; } public string Vorname { get; set; } }
    /// <summary>
    /// Jahr left unset goes out as 0, while Land and Bundesland left unset go out as null under
    /// Newtonsoft's default settings.
    /// </summary>
    public class IdmRequestGenerateAllHoliday { public string Bundesland { get; set; } public int Jahr { get; set; } public string Land { get; set; } }
    public class IdmRequestGetActualDeviceIdentityForDeviceToken { public string DeviceToken { get; set; } }
    public class IdmRequestGetActualPersonByUser { public string AuthToken { get; set; } public string SecurityRoleToken { get; set; } }
    public class IdmRequestGetActualPersonIdentitiesByDevice { public string AuthToken { get; set; } }
    public class IdmRequestGetActualPersonIdentitiesByMAT { public string MatToken { get; set; } }
    public class IdmRequestGetActualPersonIdentitiesByUser { public string AuthToken { get; set; } public string LizenzpaketUri { get; set; } }
    public class IdmRequestGetActualPersonIdentityForIdentmediumUser { public string AuthToken { get; set; } }
    public class IdmRequestGetActualPersonIdentityForPersonToken { public string PersonToken { get; set; } }
    public class IdmRequestGetActualPersonTokenForIdentmediumPin { public string AuthToken { get; set; } public string Pin { get; set; } }
    public class IdmRequestGetAllActualDeviceIdentitiesForMandant { public string MandantToken { get; set; } }
    public class IdmRequestGetAllActualPersonIdentitiesForMandant { public string LizenzpaketUri { get; set; } public string MandantToken { get; set; } }
    public class IdmRequestGetAllPersonIdentitiesForMandant { public string MandantToken { get; set; } }
    public class IdmRequestGetAllPersonenForMandant { public string MandantToken { get; set; } }
    public class IdmRequestGetAllPersonengruppenByUser { public string AuthToken { get; set; } public string SecurityRoleToken { get; set; } }
    public class IdmRequestGetDeviceIdentity { public string AuthToken { get; set; } }
    /// <summary>
    /// IncludeNotActive defaults to false. The same applies to the other requests carrying it, so
    /// only callers that set it to true send true.
    /// </summary>
    public class IdmRequestGetDeviceIdentityByTokenV2 { public string IdentityToken { get; set; } public bool IncludeNotActive { get; set; } }
    public class IdmRequestGetDeviceIdentityV2 { public string AuthToken { get; set; } public bool IncludeNotActive { get; set; } }
    public class IdmRequestGetEinladungByToken { public string EinladungToken { get; set; } }
    public class IdmRequestGetMATByToken { public bool IncludeNotActive { get; set; } public string MatToken { get; set; } }
    public class IdmRequestGetMandant { public string MandantToken { get; set; } }
    public class IdmRequestGetMandantKurzname { public string MandantToken { get; set; } }
    public class IdmRequestGetMandantName { public string MandantToken { get; set; } }
    /// <summary>
    /// Despite its singular name, MandantToken holds a collection of tokens. Left null, it is
    /// written as null rather than as an empty list under Newtonsoft's default null handling.
    /// </summary>
    public class IdmRequestGetMandanten { public ICollection<string> MandantToken { get; set; } }
    public class IdmRequestGetOrAddMATByExternalToken { public string ExternalToken { get; set; } public string MandantToken { get; set; } }
    public class IdmRequestGetPersonByToken { public string PersonToken { get; set; } }
    public class IdmRequestGetPersonTokenForIdentmediumTransponder { public string MandantToken { get; set; } public string TransponderData { get; set; } }
    public class IdmRequestGetPersonengruppenForPersonToken { public string PersonToken { get; set; } }
    public class IdmRequestGetServiceByCategory { public string ServiceCategory { get; set; } }
    /// <summary>
    /// IncludeInactiveMandant and the two tokens travel together. A request built without setting
    /// the flag sends false for it.
    /// </summary>
    public class IdmRequestGetServiceByCategoryForMandant { public bool IncludeInactiveMandant { get; set; } public string MandantToken { get; set; } public string ServiceCategory { get; set; } }
    public class IdmRequestGetServiceForMandant { public string MandantToken { get; set; } public string ServiceToken { get; set; } }
    public class IdmRequestGetServiceModel { public string ServiceToken { get; set; } }
    public class IdmRequestGetServices { public ICollection<string> ServiceTokens { get; set; } }
    public class IdmRequestGetUserByToken { public string UserToken { get; set; } }
    /// <summary>
    /// Username here differs in case from UserName in the identity requests. Since the property
    /// names are the names on the wire, each spelling has to stay as it is.
    /// </summary>
    public class IdmRequestGetUserIdentitiesForNotAssignedLogins { public int AuthenticationType { get; set; } public string ProviderType { get; set; } public string Username { get; set; } }
    public class IdmRequestGetUserIdentity { public string AuthToken { get; set; } }
    /// <summary>
    /// Four properties travel in this request. SecurityRoles and UsergroupTokens are collections,
    /// and a null collection is sent as null rather than as an empty list, as is
    /// PersonTokenForGroups when left unset.
    /// </summary>
    public class IdmRequestGetUsersWithPersonBySecurityRoles { public string MandantToken { get; set; } public string PersonTokenForGroups { get; set; } public ICollection<string> SecurityRoles { get; set; } public ICollection<string> UsergroupTokens { get; set; } }
    public class IdmRequestGetUsersWithPersonByTokens { public string MandantToken { get; set; } public ICollection<string> UserTokens { get; set; } }
    public class IdmRequestGetVariableValue { public string VariableName { get; set; } }
    public class IdmRequestGetVariableValues { public ICollection<string> VariableNames { get; set; } }
    public class IdmRequestIsEinladungValid { public string EinladungToken { get; set; } }
    public class IdmRequestIsMandantTokenValid { public string MandantToken { get; set; } }
    public class IdmRequestIsServiceAssignedToMandant { public string MandantToken { get; set; } public string ServiceToken { get; set; } }
    public class IdmRequestReBuildStandardUserRolesForMandant { public string MandantToken { get; set; } }
    public class IdmRequestSetEinladungAngenommen { public string EinladungToken { get; set; } }
    /// <summary>
    /// Under Newtonsoft's default round-trip handling, LastLogin's DateTimeKind shapes the JSON: a
    /// Utc value ends in Z, a Local one carries its offset, and an Unspecified one carries neither.
    /// </summary>
    public class IdmRequestUpdateIdentity { public string AuthTokenForIdentity { get; set; } public DateTime LastLogin { get; set; } }
    public class IdmRequestUpdateOAuthClaims { public string AuthToken { get; set; } public string Email { get; set; } public string Name { get; set; } public string Vorname { get; set; } }
    /// <summary>
    /// LastLogin here serializes like the one in IdmRequestUpdateIdentity, so callers should give
    /// both the same DateTimeKind if the service is to compare them.
    /// </summary>
    public class IdmRequestUpdateUserIdentityState { public string AuthToken { get; set; } public string ClientInformation { get; set; } public DateTime LastLogin { get; set; } }
}
