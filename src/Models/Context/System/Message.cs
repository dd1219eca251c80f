/*
 * Message with creation time, type, channel, state, title and content. The Name properties turn
 * the enums into text for responses and are not stored.
 */
namespace Alessandria.Models.Context.System
{
    public class Message : BaseModel
    {
        public DateTimeOffset Creation { get; set; }
        public MessageTypes Type { get; set; }

        /// <summary>
        /// Enum.GetName returns null for a value that is not a defined member.
        /// </summary>
        [ContractResolvers.PersistIgnore] public string TypeName => Enum.GetName(Type);

        public string Title { get; set; }
        public string Content { get; set; }
        public MessageChannels Channel { get; set; }

        [ContractResolvers.PersistIgnore] public string ChannelName => Enum.GetName(Channel);

        public MessageStates State { get; set; }

        [ContractResolvers.PersistIgnore]
        public string StateName => Enum.GetName(State);

        // permette di segnalare quale messaggi sono sati persistiti con la property Saved
        public bool Saved { get; set; }
        /// <summary>
        /// Free-form extra data kept as a string.
        /// </summary>
        public string AdditionalPayload { get; set; }
    }
}
