/*
 * Data holder for the details of one uploaded batch: its id, numeric status, file name,
 * description, upload time, condominium tax code, optional VAT rate and recipient list.
 */
namespace Postalizzazione.DocumentiPostali.ApiResponse;

internal class CDettagliDistintaResponse
{
    public int distinta_id { get; set; }
    public int stato { get; set; }
    public string? nome_file { get; set; }
    public string? descrizione_distinta { get; set; }
    public DateTime data_caricamento { get; set; }
    public string? codice_fiscale_condominio { get; set; }
    public int? aliquota_iva { get; set; }
    public List<DestinatarioResponse>? destinatari { get; set; }
}
