using UnityEngine;

namespace PetCompanion
{
    /// <summary>Stand in place and converse while the chat cycle does the talking.</summary>
    internal sealed class ActChat : PetAct
    {
        private readonly PetTalk _talk;
        internal ActChat(PetTalk talk) { _talk = talk; }

        protected override bool OnStep(float dt)
        {
            // Conversations are capped at 80 s.
            if (!_talk.Chatting || _talk.Partner == null || F.Vit.Down || F.Held || F.Alerting || T > 80f)
                return false;
            Vector3 pp = _talk.Partner.transform.position;
            Vector3 away = F.transform.position - pp; away.y = 0f;
            // Stand 1.5 m out so the two look at each other instead of stacking.
            Vector3 spot = pp + (away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward) * 1.5f;
            FaceAt = pp;
            Vector3 d = F.transform.position - spot; d.y = 0f;
            // A 0.5 m dead zone keeps the pet from shuffling around its spot.
            if (d.magnitude > 0.5f) { Dest = spot; Speed = 2.8f; }
            else { Dest = null; Speed = 0f; }
            return true;
        }

        internal override void End()
        {
            // Always end the conversation, however the act was stopped.
            _talk.Stop();
            F.Brain.OnChatEnd();
        }
    }
}
