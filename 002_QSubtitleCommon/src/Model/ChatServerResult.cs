/*
 * Models a chat reply forwarded by the server, nested as Data, then a list of Choices, each with a
 * Message whose Content holds the reply text.
 */
namespace Q.Subtitle.Common.Model
{
    /// <summary>
    /// 服务端转发的对话结果
    /// </summary>
    public class ChatServerResult
    {
        public ChatServerData Data { get; set; }
    }

    public class ChatServerData
    {
        public List<ChatServerChoice> Choices { get; set; }
    }

    public class ChatServerChoice
    {
        public ChatServerMessage Message { get; set; }
    }

    public class ChatServerMessage
    {
        /// <summary>
        /// 回复内容
        /// </summary>
        public string Content { get; set; }
    }
}
