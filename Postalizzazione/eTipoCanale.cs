namespace Postalizzazione
{
  /// <summary>
  /// Canale di comunicazione
  /// </summary>
  public enum eTipoCanale
  {
    /// <summary>
    /// Zero is the default of an unset field, so it means unknown.
    /// </summary>
    Sconosciuto = 0,
    Email = 1,
    Postale = 2,
    Sms = 3,
    /// <summary>
    /// Tutti i canali: nessun filtro per canale.
    /// </summary>
    Unico = 4
  }
}
