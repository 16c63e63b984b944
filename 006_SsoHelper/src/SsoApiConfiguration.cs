/*
 * Settings holder; the token client reads its address, client id and secret from here.
 */
namespace SsoHelper
{
  public class SsoApiConfiguration
  {
    public bool UseSso { get; set; }
    public string SsoTokenUri { get; set; }
    public string SsoClientId { get; set; }
    public string SsoSecret { get; set; }
  }
}
