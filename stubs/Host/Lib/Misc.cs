// Stand-ins for small libraries the game ships: HG.BlendableTypes (camera values with a blend
// weight), Rewired (the input player's buttons) and KinematicCharacterController (the motor's capsule).
using System.Collections.Generic;
using UnityEngine;

namespace HG.BlendableTypes
{
    public struct BlendableFloat
    {
        public float value, alpha;
        public BlendableFloat(float value) { this.value = value; alpha = 1f; }
        public static implicit operator BlendableFloat(float v) => new BlendableFloat(v);
    }

    public struct BlendableBool
    {
        public bool value;
        public float alpha;
        public BlendableBool(bool value) { this.value = value; alpha = 1f; }
        public static implicit operator BlendableBool(bool v) => new BlendableBool(v);
    }

    public struct BlendableVector3
    {
        public Vector3 value;
        public float alpha;
        public BlendableVector3(Vector3 value) { this.value = value; alpha = 1f; }
        public static implicit operator BlendableVector3(Vector3 v) => new BlendableVector3(v);
    }
}

namespace Rewired
{
    // One input player. The host presses and releases named actions with SetButton; a press shows as
    // "down" in the first frame after it was made, and its held time counts game time from then.
    public class Player
    {
        class Button { public bool held; public int downFrame; public float since; }
        readonly Dictionary<string, Button> buttons = new Dictionary<string, Button>();
        public int id;
        public Player(int id = 0) { this.id = id; }

        public void SetButton(string action, bool held)
        {
            if (!buttons.TryGetValue(action, out var b)) buttons[action] = b = new Button();
            if (held && !b.held) { b.downFrame = Time.frameCount + 1; b.since = Time.time; }
            b.held = held;
        }

        public bool GetButton(string action) => buttons.TryGetValue(action, out var b) && b.held;
        public bool GetButtonDown(string action) => buttons.TryGetValue(action, out var b) && b.held && Time.frameCount == b.downFrame;
        public double GetButtonTimePressed(string action) =>
            buttons.TryGetValue(action, out var b) && b.held ? System.Math.Max(0f, Time.time - b.since) : 0.0;
    }
}

namespace KinematicCharacterController
{
    // The capsule of a character and its "leave the ground" request; CharacterMotor does the moving.
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public CapsuleCollider Capsule;
        public float CapsuleRadius = 0.5f, CapsuleHeight = 2f, CapsuleYOffset = 1f;
        float ungroundUntil = float.NegativeInfinity;

        void Awake()
        {
            if (!Capsule) Capsule = GetComponent<CapsuleCollider>();
            if (Capsule) { CapsuleRadius = Capsule.radius; CapsuleHeight = Capsule.height; CapsuleYOffset = Capsule.center.y; }
        }

        // The motor must not snap to the ground for the given time.
        public void ForceUnground(float time = 0.1f) => ungroundUntil = Time.time + time;
        public bool MustUnground() => Time.time < ungroundUntil;

        public void SetCapsuleDimensions(float radius, float height, float yOffset)
        {
            CapsuleRadius = radius;
            CapsuleHeight = Mathf.Max(height, radius * 2f);
            CapsuleYOffset = yOffset;
            if (!Capsule) Capsule = GetComponent<CapsuleCollider>();
            if (Capsule)
            {
                Capsule.radius = CapsuleRadius;
                Capsule.height = CapsuleHeight;
                Capsule.center = new Vector3(0f, CapsuleYOffset, 0f);
            }
        }
    }
}
