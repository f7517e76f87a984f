/*
 * Relays a window kind in two hops: when MsgUi is received, it resends the body id and kind to
 * every client as MsgUiAll. Each client then finds the body's network object and stores the kind
 * on its SteveController.
 */
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SteveSurvivor
{
    /// <summary>Open inventory / crafting bench / furnace -> server relays the window kind to every client.</summary>
    public class MsgUi : INetMessage
    {
        public NetworkInstanceId body;
        public byte kind;
        /// <summary>
        /// Write and read order must match: network id first, then the kind byte.
        /// </summary>
        public void Serialize(NetworkWriter w) { w.Write(body); w.Write(kind); }
        public void Deserialize(NetworkReader r) { body = r.ReadNetworkId(); kind = r.ReadByte(); }
        public void OnReceived() => new MsgUiAll { body = body, kind = kind }.Send(R2API.Networking.NetworkDestination.Clients);
    }

    /// <summary>Each client stores the window kind on the body's SteveController.</summary>
    public class MsgUiAll : INetMessage
    {
        public NetworkInstanceId body;
        public byte kind;
        public void Serialize(NetworkWriter w) { w.Write(body); w.Write(kind); }
        public void Deserialize(NetworkReader r) { body = r.ReadNetworkId(); kind = r.ReadByte(); }
        public void OnReceived()
        {
            // A body that this client cannot find, or that has no SteveController, is ignored.
            var go = Util.FindNetworkObject(body);
            var ctrl = go ? go.GetComponent<SteveController>() : null;
            if (ctrl) ctrl.uiKind = kind;
        }
    }
}
