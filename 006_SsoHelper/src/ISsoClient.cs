/*
 * Contract for trading a username and password for a token string.
 */
namespace SsoHelper
{
  public interface ISsoClient
  {
    string GetToken(string username, string password);

    SsoApiConfiguration SsoConfig { get; set; }
  }
}
