/*
 * Postalizer kinds, with ND as 0 for an unset choice.
 */
namespace Postalizzazione
{
  internal enum eTipoPostalizzatore
  {
    ND = 0,
    PostalizzatoreEmail = 1,
    DocumentiPostali = 2,
    MultiDialogo = 3
  }
}
