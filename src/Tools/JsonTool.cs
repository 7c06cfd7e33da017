using Newtonsoft.Json.Linq;
using System;

namespace LocalTool.Tools
{
    /// <summary>
    /// One device reply: the command, the device's MAC, and what UdpTool stamps on it.
    /// </summary>
    public class JsonTool
    {
        public string CMD { get; set; }

        public string MAC { get; set; }

        public string HN { get; set; }

        public string TS { get; set; }

        public string Index { get; set; }

        public string Status_Info { get; set; }

        /// <summary>
        /// Reads text into a new JsonTool handed back through json and returns 1. Text that is no
        /// JSON object returns -1 and leaves json as it was.
        /// </summary>
        public int GetJsonString(string text, ref JsonTool json)
        {
            try
            {
                json = JObject.Parse(text).ToObject<JsonTool>();
                return 1;
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
}
