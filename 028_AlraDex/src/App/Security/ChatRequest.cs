/*
 * Input for one chat call: optional system text, prompt text and raw image bytes.
 */
using System.Collections.Generic;

namespace App.Security
{
    public class ChatRequest
    {
        public string System = string.Empty;
        public string Prompt = string.Empty;
        public List<byte[]> Images = new List<byte[]>();
    }
}
