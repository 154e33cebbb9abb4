/*
 * Paper sizes, A3 or A4; A3 is 0 and so the default.
 */
namespace Postalizzazione.OggettiPerFlusso.Documenti
{
  public enum Formato
  {
    A3,
    A4
  }
}
