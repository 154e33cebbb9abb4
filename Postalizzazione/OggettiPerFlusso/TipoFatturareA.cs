namespace Postalizzazione.OggettiPerFlusso
{
  /// <summary>
  /// Soggetto a cui fatturare l'invio
  /// </summary>
  public enum TipoFatturareA
  {
    /// <summary>
    /// Studio is zero, the default when no billing subject is set.
    /// </summary>
    Studio = 0,
    Condominio = 1
  }
}
