/*
 * Data holder for an error reply: a success flag, a message, untyped general errors and validation
 * messages grouped by property.
 */
namespace Postalizzazione.DocumentiPostali.ApiResponse;

internal class CErrorResponse
{
    public List<object>? errors { get; set; }
    public List<ModelError>? modelErrors { get; set; }
    public bool __custom { get; set; }
    public bool success { get; set; }
    public string? message { get; set; }

    internal class ModelError
    {
        public string? property { get; set; }
        public List<string>? messages { get; set; }
    }
}
