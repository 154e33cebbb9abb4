/*
 * Names one request parameter and its placement, and is stored by CApiRequest.AddParameter.
 */
namespace RalneVel
{
    public enum TipoParametroEnum
    {
        GetOrPost,
        UrlSegment,
        HttpHeader,
        RequestBody,
        QueryString
    }
    public class CApiParam
    {
        public string Nome { get; set; }
        public object Valore { get; set; }
        public TipoParametroEnum Tipo { get; set; }
    }
}
