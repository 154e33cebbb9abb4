/*
 * Copies one phone-number entry of an API response into a plain object. The uuid becomes
 * Identificativo, and the attributes supply the number, international prefix, status, and creation
 * and change dates.
 */
using Postalizzazione.MultiDialogo.ApiResponse;

namespace Postalizzazione.OggettiPerFlusso.Entità
{
  public class CPhoneNumber
  {
    public string Identificativo { get; set; }
    public string Numero { get; set; }
    public string Prefisso { get; set; }
    public string Stato { get; set; }
    public DateTime DataCreazione { get; set; }
    public DateTime DataModifica { get; set; }

    /// <summary>
    /// The entry must include attributes, since every field except Identificativo is read from
    /// them.
    /// </summary>
    internal CPhoneNumber(CPhoneNumbersResponse.Data pPhoneNumberData)
    {
      Identificativo = pPhoneNumberData.uuid;
      Numero = pPhoneNumberData.attributes.number;
      Prefisso = pPhoneNumberData.attributes.internationalPrefix;
      Stato = pPhoneNumberData.attributes.status;
      DataCreazione = pPhoneNumberData.attributes.createdAt;
      DataModifica = pPhoneNumberData.attributes.modifiedAt;
    }
  }
}
