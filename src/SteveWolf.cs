using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SteveSurvivor
{
    /// <summary>
    /// Lobos domesticaveis:
    ///
    /// - Osso na mao num lobo selvagem e calmo: o servidor doma com 1 chance
    ///   em 3; o lobo fica do dono (mestre do jogador), sentado e do time dele.
    ///
    /// - Carne na mao no proprio lobo ferido: ele come e cura pelos pontos
    ///   de comida. Senao o proprio lobo senta ou levanta.
    ///
    /// O estado fica no McMob (McMobAI e McMobAnimator agem por ele); o
    /// servidor manda domado, sentado, bravo e dono para todos os clientes.
    /// </summary>
    public static class SteveWolf
    {
        public const byte Tame = 0, Sit = 1;
        public const byte NoFx = 0, Hearts = 1, Smoke = 2;
        const float AimSlack = 1.2f; // distancia maxima do centro do lobo ao raio da mira
        static readonly string[] Meats = { "beef", "cooked_beef", "porkchop", "cooked_porkchop", "chicken", "cooked_chicken", "mutton", "cooked_mutton", "rotten_flesh" };

        public static void Install()
        {
            NetworkingAPI.RegisterMessageType<MsgWolfUse>();
            NetworkingAPI.RegisterMessageType<MsgWolfState>();
        }

        /// <summary>No cliente do jogador (toque do Secondary): true quando tratou de um lobo.</summary>
        public static bool TryInteract(CharacterBody body, SteveInventory inv, Ray ray)
        {
            if (!body || !inv || !body.master) return false;
            var wolf = Aimed(body, ray);
            var mob = wolf ? wolf.GetComponent<McMob>() : null;
            if (!mob) return false;
            if (!mob.tamed)
            {
                // so um lobo calmo aceita o osso
                int bone = Hand(inv, it => it.key == "bone");
                if (bone < 0 || mob.angry) return false;
                Use(inv, bone);
                new MsgWolfUse { wolf = wolf.netId, player = body.netId, action = Tame }.Send(NetworkDestination.Server);
                Swing(body);
                return true;
            }
            if (mob.ownerMaster != body.master.netId) return false; // lobo de outro jogador
            var hc = wolf.healthComponent;
            int meat = Hand(inv, it => it.kind == McKind.Food && System.Array.IndexOf(Meats, it.key) >= 0);
            if (meat >= 0 && hc && hc.health < hc.fullHealth - 0.01f)
            {
                var food = Stack(inv, meat).Item;
                Use(inv, meat);
                // cada ponto de comida cura 1 dos 20 de vida de um lobo domado
                new MsgHeal { body = wolf.netId, fraction = food.food / 20f }.Send(NetworkDestination.Server);
                SteveAudio.PlayAt("eat", wolf.corePosition);
                Swing(body);
                return true;
            }
            new MsgWolfUse { wolf = wolf.netId, player = body.netId, action = Sit }.Send(NetworkDestination.Server);
            return true;
        }

        // the living wolf nearest along the aim ray, within reach and not behind a wall
        static CharacterBody Aimed(CharacterBody body, Ray ray)
        {
            Vector3 dir = ray.direction.normalized;
            CharacterBody best = null;
            float bestT = float.MaxValue;
            foreach (var m in McMob.All)
            {
                if (!m || m.kind != McMobKind.Wolf) continue;
                var b = m.GetComponent<CharacterBody>();
                if (!b || !b.healthComponent || !b.healthComponent.alive) continue;
                if ((b.corePosition - body.corePosition).magnitude > SteveMiner.Reach) continue;
                Vector3 to = b.corePosition - ray.origin;
                float t = Vector3.Dot(to, dir);
                if (t < 0f || t >= bestT || (to - dir * t).magnitude > AimSlack) continue;
                if (Physics.Linecast(ray.origin, b.corePosition, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                bestT = t;
                best = b;
            }
            return best;
        }

        // 0 = main hand, 1 = off hand, -1 = neither holds a matching item
        static int Hand(SteveInventory inv, System.Func<McItem, bool> match)
        {
            for (int h = 0; h < 2; h++)
            {
                var it = Stack(inv, h).Item;
                if (it != null && match(it)) return h;
            }
            return -1;
        }

        static McStack Stack(SteveInventory inv, int h) => h == 0 ? inv.Held : inv.offhand;

        static void Use(SteveInventory inv, int h)
        {
            if (h == 0) inv.Take(inv.selected, 1);
            else { inv.offhand.count--; if (inv.offhand.count <= 0) inv.offhand = McStack.None; }
        }

        static void Swing(CharacterBody body)
        {
            var ctrl = body.GetComponent<SteveController>();
            if (ctrl) ctrl.swingStart = Time.time;
        }

        /// <summary>Servidor: o osso oferecido ou o senta/levanta pedido por um jogador.</summary>
        public static void ServerUse(NetworkInstanceId wolfId, NetworkInstanceId playerId, byte action)
        {
            if (!NetworkServer.active) return;
            var wo = Util.FindNetworkObject(wolfId);
            var wolf = wo ? wo.GetComponent<CharacterBody>() : null;
            var mob = wolf ? wolf.GetComponent<McMob>() : null;
            var po = Util.FindNetworkObject(playerId);
            var player = po ? po.GetComponent<CharacterBody>() : null;
            if (!mob || mob.kind != McMobKind.Wolf || !player || !player.master) return;
            if (!wolf.healthComponent || !wolf.healthComponent.alive) return;
            if (action == Tame)
            {
                if (mob.tamed || mob.angry) return;
                // one try in three, as in the game
                if (Random.Range(0, 3) != 0) { Broadcast(mob, wolf, Smoke); return; }
                mob.tamed = true;
                mob.sitting = true;
                mob.ownerMaster = player.master.netId;
                // on the owner's team, so it fights the owner's enemies and they fight it
                if (wolf.teamComponent && player.teamComponent) wolf.teamComponent.teamIndex = player.teamComponent.teamIndex;
                Broadcast(mob, wolf, Hearts);
            }
            else if (action == Sit && mob.tamed && mob.ownerMaster == player.master.netId)
            {
                mob.sitting = !mob.sitting;
                Broadcast(mob, wolf);
            }
        }

        /// <summary>Servidor: manda o estado do lobo a todos os clientes.</summary>
        public static void Broadcast(McMob mob, CharacterBody body, byte fx = NoFx)
        {
            if (!NetworkServer.active || !mob || !body) return;
            new MsgWolfState
            {
                wolf = body.netId, tamed = mob.tamed, sitting = mob.sitting, angry = mob.angry, owner = mob.ownerMaster,
                team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Monster, fx = fx
            }.Send(NetworkDestination.Clients);
        }

        public static void ClientState(MsgWolfState s)
        {
            var wo = Util.FindNetworkObject(s.wolf);
            var mob = wo ? wo.GetComponent<McMob>() : null;
            if (!mob) return;
            mob.tamed = s.tamed;
            mob.sitting = s.sitting;
            mob.angry = s.angry;
            mob.ownerMaster = s.owner;
            var body = wo.GetComponent<CharacterBody>();
            if (body && body.teamComponent && body.teamComponent.teamIndex != s.team) body.teamComponent.teamIndex = s.team;
            if (s.fx == NoFx || !body) return;
            // hearts when tamed, grey smoke when the bone was not enough
            Color tint = s.fx == Hearts ? new Color(1f, 0.25f, 0.3f) : new Color(0.55f, 0.55f, 0.55f);
            SteveFx.Burst("particle_generic_" + Random.Range(0, 8) + ".png", body.corePosition + Vector3.up * 0.5f, 7, 1.2f, 1f, 0.25f,
                tint, -0.8f, 0.5f);
        }
    }

    // pedido do jogador ao servidor: oferecer o osso ou sentar/levantar
    public class MsgWolfUse : INetMessage
    {
        public NetworkInstanceId wolf, player;
        public byte action;

        public void Serialize(NetworkWriter w) { w.Write(wolf); w.Write(player); w.Write(action); }
        public void Deserialize(NetworkReader r) { wolf = r.ReadNetworkId(); player = r.ReadNetworkId(); action = r.ReadByte(); }
        public void OnReceived() { SteveWolf.ServerUse(wolf, player, action); }
    }

    // estado do lobo (servidor -> clientes)
    public class MsgWolfState : INetMessage
    {
        public NetworkInstanceId wolf, owner;
        public bool tamed, sitting, angry;
        public TeamIndex team;
        public byte fx;

        public void Serialize(NetworkWriter w)
        {
            w.Write(wolf); w.Write(tamed); w.Write(sitting); w.Write(angry); w.Write(owner);
            w.Write((int)team); w.Write(fx);
        }

        public void Deserialize(NetworkReader r)
        {
            wolf = r.ReadNetworkId(); tamed = r.ReadBoolean(); sitting = r.ReadBoolean(); angry = r.ReadBoolean(); owner = r.ReadNetworkId();
            team = (TeamIndex)r.ReadInt32(); fx = r.ReadByte();
        }

        public void OnReceived() { SteveWolf.ClientState(this); }
    }
}
