/*
 * JSON reply envelope shared by terminal answers: a status code and a message.
 */
using Newtonsoft.Json;


namespace mivolor
{
    public class Response
    {
        [JsonProperty("code")]
        public ResponseCodes Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
