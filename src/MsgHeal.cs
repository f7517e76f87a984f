using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SteveSurvivor
{
    /// <summary>
    /// Pedido de cura ao servidor: muda a vida do corpo em fraction x vida cheia.
    ///
    /// - Positivo cura (comida sem fome, regeneracao da fome, a cama cura tudo com 1).
    /// - Negativo tira vida (fome zerada; a propria fome para de pedir em 10 %).
    /// </summary>
    public class MsgHeal : INetMessage
    {
        public NetworkInstanceId body;
        public float fraction;

        public void Serialize(NetworkWriter w)
        {
            w.Write(body);
            w.Write(fraction);
        }

        public void Deserialize(NetworkReader r)
        {
            body = r.ReadNetworkId();
            fraction = r.ReadSingle();
        }

        public void OnReceived()
        {
            if (!NetworkServer.active) return;
            var go = Util.FindNetworkObject(body);
            var cb = go ? go.GetComponent<CharacterBody>() : null;
            var hc = cb ? cb.healthComponent : null;
            if (!hc || !hc.alive || fraction == 0f) return;
            float amount = hc.fullHealth * fraction;
            if (amount > 0f) hc.Heal(amount, default(ProcChainMask));
            else hc.health = Mathf.Max(1f, hc.health + amount); // fome tira vida direto (sem armadura nem escudo), mas nunca mata
        }
    }
}
