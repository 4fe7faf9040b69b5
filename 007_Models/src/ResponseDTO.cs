/*
 * Carries a success flag and a message back from an operation.
 */
namespace Models
{
    public class ResponseDTO
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
