/*
 * Plain data holder for a tenant id, client id and client secret.
 */
namespace LorraVia
{
    public class Credential
    {
        public string TenantId { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
    }
}
