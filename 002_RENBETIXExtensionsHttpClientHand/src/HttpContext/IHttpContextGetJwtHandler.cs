namespace RENBETIX.Extensions.HttpContext.Abstract.Interfaces
{
    /// <summary>
    /// Liefert das JWT des aktuellen Http-Requests
    /// </summary>
    public interface IHttpContextGetJwtHandler
    {
        string GetJwt();
    }
}
