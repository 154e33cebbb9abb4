/*
 * Plain data holder for an authentication reply: the access token, its lifetime as an integer, the
 * list of granted authorizations and a nested user profile. The lowercase property names follow
 * the reply's own field spelling instead of C# naming.
 */
namespace Postalizzazione.DocumentiPostali.ApiResponse;

internal class CAuthTokenResponse
{
    public string? access_token { get; set; }
    public int expires_in { get; set; }
    public List<string>? autorizzazioni { get; set; }

    public CProfilo? profilo { get; set; }

    /// <summary>
    /// Profile of the user the token belongs to. Flags are kept as booleans and the various kinds
    /// and settings as raw integers, with no enums applied.
    /// </summary>
    internal class CProfilo
    {
        public string? id { get; set; }
        public string? email { get; set; }
        public string? utente { get; set; }
        public string? userName { get; set; }
        public bool hasFiliale { get; set; }
        public string? filiale { get; set; }
        public int filialeId { get; set; }
        public string? cliente { get; set; }
        public int clienteId { get; set; }
        public bool hasCliente { get; set; }
        public bool isAdmin { get; set; }
        public bool isSystem { get; set; }
        public int areaRiservata { get; set; }
        public int redirectPredefinito { get; set; }
        public int tipoSoftware { get; set; }
        public int tipoAreaManager { get; set; }
        public int configAnagrafiche { get; set; }
        public bool privacyIndirizziEmail { get; set; }
        public bool privacyNumeriCellulare { get; set; }
        public int tipoLogo { get; set; }
        public bool vettorePredefinitoBloccato { get; set; }
        public bool viewCondizioniAndPrivacy { get; set; }
        public bool showCondizioniAndPrivacy { get; set; }
        public bool enable2Fa { get; set; }
    }
}
