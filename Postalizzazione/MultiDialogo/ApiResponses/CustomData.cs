/*
 * Name, value and visibility triple carried in send and recipient details.
 */
namespace Postalizzazione.MultiDialogo.ApiResponses
{
	internal class CustomData
	{
		public string name { get; set; }
		public string value { get; set; }
		public string visibility { get; set; }
	}
}
