/*
 * Holds a phone number, trimmed on every assignment, with an optional alias, and validates it
 * against a pattern with an optional +39 prefix.
 */
using Postalizzazione.ClassiStatiche;
using System.Text.RegularExpressions;
using TMaxCommon;

namespace Postalizzazione.OggettiPerFlusso.Entità
{
  public class CTelefono : IValidabile
  {
    private string _numero = string.Empty;

    /// <summary>
    /// Because the setter calls Trim, assigning null throws.
    /// </summary>
    public string Numero { get => _numero; set => _numero = value.Trim(); }
    public string? Alias { get; set; }

    public CTelefono()
    { }

    public CTelefono(string pNumeroTelefono, string? pAlias = null)
    {
      _numero = pNumeroTelefono.Trim();
      Alias = pAlias;
    }

    public CEsitoOperazione IsValido()
    {
      CEsitoOperazione vEsito = new CEsitoOperazione($"Validazione Numero Telefono", EsitoOperazioneEnum.OK);
      if (string.IsNullOrEmpty(_numero)) return vEsito.AssegnaEsito(EsitoOperazioneEnum.ERRORE, CMessaggi.DatoObbligatorioMancante(GetType().Name, nameof(Numero)));

      // Accepts an optional "+39" or "39" followed by spaces, then three digits, an optional
      // space, dash or slash, and then seven or eight digits, each of which may be followed by
      // such a separator. For example, "+39 333 1234567" splits into prefix "+39 ", primi3 "333"
      // and ultimi7 "1234567".
      Match vMatch = Regex.Match(_numero, @"^(?<prefix>(\+39|39)[ ]*)?(?<primi3>\d{3})(?<sep1>[ \-/]?)(?<ultimi7>(\d{1}[ \-/]?){7,8})$");

      // The "ultimi7" group includes separators, so its digits are counted: seven or eight.
      if (!vMatch.Success || vMatch.Groups["primi3"].Length != 3 || vMatch.Groups["ultimi7"].Value.Count(char.IsDigit) is not (7 or 8))
        return vEsito.AssegnaEsito(EsitoOperazioneEnum.ERRORE, $"Numero Telefono non valido.");

      return vEsito;
    }
  }
}
