/*
 * Visibility levels: visible (0, the default), hidden, and global escaped with @.
 */
namespace Postalizzazione.MultiDialogo
{
  internal enum eVisibilità
  {
    visible = 0,
    hidden = 1,
    @global = 2
  }
}
