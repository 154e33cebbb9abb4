/*
 * Holds one internal string constant naming a postalizer.
 */
namespace Postalizzazione.ClassiStatiche
{
	internal static class CCostanti
	{
		internal const string NomePostalizzatoreDocumentiPostali = "Documenti Postali";
	}
}
