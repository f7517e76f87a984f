/*
 * Awards XP only to bodies carrying SteveController: ServerGive checks the request and broadcasts
 * MsgXp, ClientGive turns the amount into orbs that fly to the master's body, and Collect plays
 * sounds and adds the XP to the inventory.
 */
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;

namespace SteveSurvivor
{
    /// <summary>Minecraft XP: the server announces it, every client spawns orbs that fly to the master's body.</summary>
    public static class SteveXp
    {
        public static void ServerGive(CharacterMaster master, int amount, Vector3 pos)
        {
            // Calls made off the server, and amounts of zero or less, end here.
            if (!UnityEngine.Networking.NetworkServer.active || !master || amount <= 0) return;
            var body = master.GetBody();
            if (!body || !body.GetComponent<SteveController>()) return;   // the steve's own level only
            new MsgXp { master = master.netId, amount = (short)amount, pos = pos }.Send(R2API.Networking.NetworkDestination.Clients);
        }

        /// <summary>Client splits the gathered value into vanilla orb denominations for nice sparkle.</summary>
        public static void ClientGive(UnityEngine.Networking.NetworkInstanceId masterId, int amount, Vector3 pos)
        {
            var mobj = Util.FindNetworkObject(masterId);
            var master = mobj ? mobj.GetComponent<CharacterMaster>() : null;
            var body = master ? master.GetBody() : null;
            if (!body) return;
            var left = amount;
            while (left > 0)
            {
                // Takes the largest of 17, 7, 3 and 1 that fits, so 25 becomes orbs of 17, 7 and
                // 1.
                var chunk = left >= 17 ? 17 : (left >= 7 ? 7 : (left >= 3 ? 3 : 1));
                left -= chunk;
                var go = new GameObject("SteveXpOrb");
                // Orbs start within 0.3 units of pos so they don't overlap.
                go.transform.position = pos + Random.insideUnitSphere * 0.3f;
                var orb = go.AddComponent<SteveXpOrb>();
                orb.target = body.transform;
                orb.value = chunk;
                // Marks orbs on the client that has authority over the master.
                orb.owner = master.hasAuthority;
            }
        }

        public static void Collect(CharacterBody body, int value)
        {
            var inv = SteveInventory.Of(body);
            if (!inv) return;
            SteveAudio.Play("orb");
            // AddXp returns true only when the level crosses a multiple of 5, for example going
            // from 4 to 5 or from 9 to 11.
            if (inv.AddXp(value)) SteveAudio.Play("levelup");   // milestone chime
        }
    }
}
