/*
 * Plain result of one chat call: success flag, reply text, error text.
 */
namespace App.Security
{
    public class ChatResponse
    {
        public bool Ok;
        public string Content = string.Empty;
        public string Error = string.Empty;
    }
}
