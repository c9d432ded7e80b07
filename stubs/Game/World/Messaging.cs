// Stand-in for Il2CppScheduleOne.Messaging: phone conversations with NPCs and their messages.
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.NPCs;

namespace Il2CppScheduleOne.Messaging
{
    public class Message : Il2CppSystem.Object
    {
        public enum ESenderType { Player, Other }
        public string text;
        public ESenderType sender;
        public Message(string _text, ESenderType _type, bool _endOfGroup = false, int _messageId = -1)
        {
            text = _text;
            sender = _type;
        }
    }

    public class MSGConversation : Il2CppSystem.Object
    {
        public NPC sender;
        public string contactName;
        public Il2CppSystem.Collections.Generic.List<Message> messageHistory = new Il2CppSystem.Collections.Generic.List<Message>();

        public MSGConversation(NPC _npc, string _contactName)
        {
            sender = _npc;
            contactName = _contactName;
            if (_npc != null) _npc.MSGConversation = this;
        }

        public void SendMessage(Message message, bool notify = true, bool network = true) => messageHistory.Add(message);

        public void CreateUI() { }
    }

    public class MessagingManager : NetworkSingleton<MessagingManager>
    {
        public Il2CppSystem.Collections.Generic.Dictionary<NPC, MSGConversation> ConversationMap = new Il2CppSystem.Collections.Generic.Dictionary<NPC, MSGConversation>();

        public MSGConversation GetConversation(NPC npc)
        {
            if (!ConversationMap.ContainsKey(npc)) ConversationMap[npc] = npc.MSGConversation ?? new MSGConversation(npc, npc.fullName);
            return ConversationMap[npc];
        }

        public void SendMessage(Message message, bool notify, string npcID)
        {
            foreach (var kv in ConversationMap)
                if (kv.Key.ID == npcID || kv.Value.contactName == npcID) { kv.Value.SendMessage(message, notify, false); return; }
        }
    }
}
