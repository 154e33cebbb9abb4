/*
 * OAuth2 providers; ND is -1, so the default value 0 means Google.
 */
namespace Postalizzazione.Licenze
{
  public enum eOAuth2Provider
  {
    ND = -1,
    Google = 0,
    Microsoft = 1
  }
}
