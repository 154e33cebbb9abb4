/*
 * Describes the external API client: a base URL, a login URL, endpoint paths, a settable send
 * timeout, and a builder for login or refresh requests.
 */
using PersonalizzazioneJson;
using PersonalizzazioneJson.XmlProcessing;
using RalneVel;
using TMaxCommon;

namespace Postalizzazione
{
  #region IClientPostalizzazione

  /// <summary>
  /// Oggetti relativi alle chiamate all'esterno
  /// </summary>
  internal interface IClientApi : IClientPostalizzazione
  {
    /// <summary>
    /// Defaults: 60*60*2 = 7200 seconds for sending flussi, 60 seconds for fetching them.
    /// </summary>
    public const int
      SEND_FLUSSI_DEFAULT_TIMEOUT_SECONDS = 60 * 60 * 2, // 2 ore
      GET_FLUSSI_DEFAULT_TIMEOUT_SECONDS = 60;


    #region Endpoint


    #region URL
    /// <summary>
    /// Url base per le chiamate postalizzatore
    /// </summary>
    public string UrlBase_API { get; }

    public string UrlLogin { get; }
    #endregion

    public string EndPointLogin { get; }
    public string EndPointGetFlussi { get; }
    public string EndPointGetDettagliFlusso { get; }


    #endregion //Endpoint

    public int TimeoutInvioInSecondi { get; set; }

    public CApiRequest PreparaLoginRequest(string pEndPoint, bool pIsRefresh);
  }

  #endregion
}
