// Source of staff information (named by DeviceAuthenticationV2Service's using alias; no values are used).
namespace RENBETIX.TService.Interface.BusinessObject
{
    public enum StaffInfoSource { }
}
