// Stand-in for the game's Il2CppSLZ.Marrow classes (the game is not here): the rig, its health and
// bodies, hands and controllers whose buttons the host sets, and the attack path that hurts NPCs and props.
using System;
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class Barcode
    {
        public Barcode(string id) { ID = id; }
        public string ID { get; }
        public override string ToString() => ID;
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    public enum AttackType { None = 0, Piercing = 1, Blunt = 2, Fire = 4, Explosion = 8 }
}

namespace Il2CppSLZ.Marrow.Combat
{
    public class Attack
    {
        public float damage;
        public Vector3 origin;
        public Vector3 direction;
        public Vector3 normal;
        public Collider collider;
        public Data.AttackType attackType;
    }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    public class MarrowBody : MonoBehaviour { }
    public class MarrowEntity : MonoBehaviour { }
}

namespace Il2CppSLZ.Marrow
{
    public class RigManager : MonoBehaviour
    {
        public Player_Health health;
        public PhysicsRig physicsRig;
        public string AvatarBarcode = "";

        public void SwapAvatarCrate(Barcode barcode, bool useCache = false, Action<bool> callback = null)
        {
            AvatarBarcode = barcode.ID;
            MelonLogger.Msg("RigManager: avatar swapped to " + barcode.ID);
            callback?.Invoke(true);
        }
    }

    public class Player_Health : MonoBehaviour
    {
        public float max_Health = 100f;
        public float curr_Health = 100f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TAKEDAMAGE(float damage) { curr_Health -= damage; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyKillDamage() { curr_Health = 0f; }
    }

    // The part of the rig that takes hits from the world and hands them to the player's health.
    public class PlayerDamageReceiver : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveAttack(Attack attack)
        {
            GetComponentInParent<RigManager>()?.health?.TAKEDAMAGE(attack.damage);
        }
    }

    public class PhysTorso
    {
        public Rigidbody rbPelvis;
        public Rigidbody rbChest;
        public Rigidbody rbHead;
    }

    public class PhysicsRig : MonoBehaviour
    {
        public Rigidbody rbFeet;
        public Rigidbody rbKnee;
        public PhysTorso torso;
    }

    public class Hand : MonoBehaviour { }

    // Button state is set by the host each frame.
    public class BaseController : MonoBehaviour
    {
        public bool AHeld, ADown, BHeld, BDown, MenuHeld, MenuDown, StickHeld, StickDown;

        public bool GetAButton() => AHeld;
        public bool GetAButtonDown() => ADown;
        public bool GetBButton() => BHeld;
        public bool GetBButtonDown() => BDown;
        public bool GetMenuButtonDown() => MenuDown;
        public bool GetThumbStick() => StickHeld;
        public bool GetThumbStickDown() => StickDown;
    }

    // What an NPC or prop is hit through: it keeps the thing's health and logs each hit.
    public class ImpactProperties : MonoBehaviour
    {
        public float health = 100f;

        public void ReceiveAttack(Attack attack)
        {
            health -= attack.damage;
            MelonLogger.Msg(name + " took " + attack.damage.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
