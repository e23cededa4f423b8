/*
 * Data model carrying a single settable id string for command responses.
 */
namespace syvatia.models
{

    class JsonCommandResponse
    {
        public string id { get; set; }
    }

}
