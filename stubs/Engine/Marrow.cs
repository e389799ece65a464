// Stand-in for the game's own library (Il2CppSLZ.Marrow): the rig, NPCs, attacks, pools and controllers the mod calls. Not the game.
using System.Collections.Generic;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    /// <summary>The root of a player's body.</summary>
    public class RigManager : Component { }

    /// <summary>The player's health: Dying, then Death, kills.</summary>
    public class Player_Health : Component
    {
        public bool isDying, isDead;

        public void Dying() => isDying = true;
        public void Death() => isDead = isDying;
    }

    /// <summary>One body part of a player; keeps each attack it takes.</summary>
    public class PlayerDamageReceiver : Component
    {
        public enum BodyPart { Head, Spine, Chest }

        public BodyPart bodyPart;
        public readonly List<Attack> attacks = new List<Attack>();

        public void ReceiveAttack(Attack attack) => attacks.Add(attack);
    }

    /// <summary>Credits an attack to the object at its root.</summary>
    public class TriggerRefProxy : Component
    {
        public GameObject root;
    }

    /// <summary>A hand's controller; the host sets what is pressed.</summary>
    public class BaseController : Component
    {
        public float trigger, grip;
        public bool aButton, bButton, thumbStick;

        public float GetPrimaryInteractionButtonAxis() => trigger;
        public float GetGripForce() => grip;
        public bool GetAButton() => aButton;
        public bool GetBButton() => bButton;
        public bool GetThumbStick() => thumbStick;
    }
}

namespace Il2CppSLZ.Marrow.AI
{
    /// <summary>An NPC's mind.</summary>
    public class AIBrain : Component
    {
        public bool isDead;
        public PuppetMaster puppetMaster;
        public readonly BrainBehaviour behaviour;

        public AIBrain() => behaviour = new BrainBehaviour { health = new BrainHealth { brain = this } };
    }

    public class BrainBehaviour
    {
        public BrainHealth health;
    }

    public class BrainHealth
    {
        internal AIBrain brain;

        public void Kill() => brain.isDead = true;
    }
}

namespace Il2CppSLZ.Marrow.PuppetMasta
{
    /// <summary>An NPC's body.</summary>
    public class PuppetMaster : Component
    {
        public bool isDead;

        public void Kill() => isDead = true;
    }
}

namespace Il2CppSLZ.Marrow.Combat
{
    public enum AttackType { Fire }

    public class Attack
    {
        public float damage;
        public AttackType attackType;
        public Vector3 origin, direction, normal;
        public Collider collider;
        public TriggerRefProxy proxy;
    }
}

namespace Il2CppSLZ.Marrow.Pool
{
    /// <summary>Marks an object that came from a pool.</summary>
    public class Poolee : Component
    {
        /// <summary>Back to the pool: inactive.</summary>
        public void Despawn() => gameObject.SetActive(false);
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    /// <summary>Something that can be spawned, by its barcode.</summary>
    public class Spawnable
    {
        public string barcode;
    }
}
