namespace RENBETIX.TService.Attributes
{
    using System;

    /// <summary>
    /// IgnorePropertyCompareAttribute
    /// </summary>
    public class IgnorePropertyCompareAttribute : Attribute
    {
    }
}
