/*
 * A bot that answers each received message with a fixed prefix followed by its contents.
 */
using ASPNETChat.DataObjects;

namespace ASPNETChatControl.Bots
{
    public class EchoBot : BaseBot
    {
        public EchoBot() : base()
        {
        }

        public override string OnMessageReceived(ChatMessage message)
        {
            return "I'm an EchoBot. You said " + message.MessageContents;
        }
    }
}
