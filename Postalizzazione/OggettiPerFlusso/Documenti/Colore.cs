/*
 * Print colour choice: BiancoNero (value 0, the default) or Colore.
 */
namespace Postalizzazione.OggettiPerFlusso.Documenti
{
  public enum Colore
  {
    BiancoNero,
    Colore
  }
}
