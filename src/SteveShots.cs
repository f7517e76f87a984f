/*
 * Spawns the local object or effect for a shot and mirrors it to the other peers. Shoot spawns the
 * caller's copy with authority and sends MsgShot to the server. The server's OnReceived
 * rebroadcasts it as MsgShotAll, and each client spawns a non-authority copy unless it owns the
 * body. Damage is in neither message, so relayed copies are spawned with 0. Install must run
 * before any message is sent.
 */
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SteveSurvivor
{
    // the shared shot builder -- used by both Shoot-type skills and the shot message
    public static class SteveShots
    {
        /// <summary>
        /// Kind values are sent as a byte and pick the case in Spawn.
        /// </summary>
        public const byte Arrow = 0, Pearl = 1, Firework = 2, Boost = 3;

        // register the net messages
        public static void Install()
        {
            // Both types must be registered on every peer, or the relay has nowhere to arrive.
            NetworkingAPI.RegisterMessageType<MsgShot>();
            NetworkingAPI.RegisterMessageType<MsgShotAll>();
        }

        // flags for arrows: bit 0 = flame, bits 1-2 = punch level, bit 3 = infinity
        public static void Shoot(CharacterBody owner, byte kind, Vector3 pos, Vector3 vel, bool crit, float damage, byte flags = 0)
        {
            // A null owner sends nothing, because the message needs its netId.
            if (!owner) return;
            // The caller's copy is the only one spawned with authority and real damage.
            Spawn(owner, kind, pos, vel, crit, damage, true, flags);
            new MsgShot { owner = owner.netId, kind = kind, pos = pos, vel = vel, crit = crit, flags = flags }
                .Send(NetworkDestination.Server);
        }

        /// <summary>
        /// On remote peers the owner can be null when its network object isn't found; ctrl is then
        /// null and the controller-dependent parts are skipped.
        /// </summary>
        public static void Spawn(CharacterBody owner, byte kind, Vector3 pos, Vector3 vel, bool crit, float damage, bool authority, byte flags = 0)
        {
            var ctrl = owner ? owner.GetComponent<SteveController>() : null;
            switch (kind)
            {
                case Arrow:
                {
                    var go = new GameObject("SteveArrow") { transform = { position = pos } };
                    var a = go.AddComponent<SteveArrow>();
                    a.owner = owner; a.authority = authority; a.crit = crit; a.velocity = vel; a.damage = damage;
                    // The arrow can only be picked up when it has a controller and flag bit 3 is
                    // clear.
                    a.pickup = ctrl && (flags & 8) == 0; // not with Infinity
                    a.onFire = (flags & 1) != 0;
                    // Example: flags 0b0101 gives flame and punch 2, so knockback is 400 + 2 ×
                    // 1500 = 3400.
                    a.knockback = 400f + ((flags >> 1) & 3) * 1500f;
                    SteveAudio.PlayAt("pearl_throw", pos); // shot sound on every client
                    break;
                }
                case Pearl:
                {
                    var go = new GameObject("StevePearl") { transform = { position = pos } };
                    var p = go.AddComponent<StevePearlFlight>();
                    p.owner = owner; p.velocity = vel; p.authority = authority;
                    SteveAudio.PlayAt("pearl_throw", pos);
                    // Starts the arm-swing timer shown for the throw.
                    if (ctrl) ctrl.swingStart = Time.time;   // arm throw
                    break;
                }
                case Firework:
                {
                    var go = new GameObject("SteveFirework") { transform = { position = pos } };
                    go.AddComponent<SteveFirework>().velocity = vel;
                    if (ctrl) ctrl.swingStart = Time.time;
                    break;
                }
                case Boost:
                {
                    // Example: vel.x = 1.2 keeps the boost active until 1.2 s from now.
                    if (ctrl) ctrl.boostUntil = Time.time + vel.x; // vel.x carries the duration
                    SteveAudio.PlayAt("firework_launch", pos);
                    break;
                }
            }
        }
    }

    public class MsgShot : INetMessage, ISerializableObject
    {
        public NetworkInstanceId owner;
        public byte kind, flags;
        public Vector3 pos, vel;
        public bool crit;

        /// <summary>
        /// Serialize and Deserialize must keep the same field order, or every following field is
        /// misread.
        /// </summary>
        public void Serialize(NetworkWriter w) { w.Write(owner); w.Write(kind); w.Write(pos); w.Write(vel); w.Write(crit); w.Write(flags); }
        public void Deserialize(NetworkReader r) { owner = r.ReadNetworkId(); kind = r.ReadByte(); pos = r.ReadVector3(); vel = r.ReadVector3(); crit = r.ReadBoolean(); flags = r.ReadByte(); }
        // the server relays the shot to every client
        public void OnReceived() => new MsgShotAll { owner = owner, kind = kind, pos = pos, vel = vel, crit = crit, flags = flags }
            .Send(NetworkDestination.Clients);
    }

    public class MsgShotAll : INetMessage, ISerializableObject
    {
        /// <summary>
        /// The field layout mirrors MsgShot, so the server can copy it field for field.
        /// </summary>
        public NetworkInstanceId owner;
        public byte kind, flags;
        public Vector3 pos, vel;
        public bool crit;

        public void Serialize(NetworkWriter w) { w.Write(owner); w.Write(kind); w.Write(pos); w.Write(vel); w.Write(crit); w.Write(flags); }
        public void Deserialize(NetworkReader r) { owner = r.ReadNetworkId(); kind = r.ReadByte(); pos = r.ReadVector3(); vel = r.ReadVector3(); crit = r.ReadBoolean(); flags = r.ReadByte(); }
        public void OnReceived()
        {
            // The owner is looked up on each client from its netId.
            var o = Util.FindNetworkObject(owner);
            var body = o ? o.GetComponent<CharacterBody>() : null;
            if (body && body.hasEffectiveAuthority) return; // our own shot, already spawned locally
            // The damage is 0 here because it was never sent; a body that wasn't found still
            // spawns, with a null owner.
            SteveShots.Spawn(body, kind, pos, vel, crit, 0f, false, flags);
        }
    }
}
