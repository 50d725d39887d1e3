/*
 * One check-in's outcome: an error message, or the reply with its decoded config or decode error.
 */
namespace EACapture.Models
{
    public class CheckInResult
    {
        public bool Success {get;set;}
        public string ErrorMessage {get;set;}
        public string ResponseJson {get;set;}
        public CheckInConfig Config {get;set;}
        public string DecodeErrorMessage {get;set;}
    }
}
