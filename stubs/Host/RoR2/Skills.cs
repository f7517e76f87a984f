// Stand-in for the game's code (RoR2, RoR2.Skills): skills. SkillDef (what a skill starts, on which
// machine, with which priority and stock), SkillFamily (its variants), GenericSkill (a body's skill
// slot: stock, recharge, activation) and SkillLocator (the four slots).
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken;
        public string[] keywordTokens = new string[0];
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public InterruptPriority interruptPriority = InterruptPriority.Skill;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public bool beginSkillCooldownOnSkillEnd, canceledFromSprinting, cancelSprintingOnActivation = true;
        public bool fullRestockOnAssign = true, isCombatSkill = true, mustKeyPress;
    }

    public class SkillFamily : ScriptableObject
    {
        public struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }

        public Variant[] variants = new Variant[0];
        public uint defaultVariantIndex;
        public SkillDef defaultSkillDef => variants != null && defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null;
    }
}

namespace RoR2
{
    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }

    // A body's skill slot. Its skill is variant 0 of _skillFamily; stock starts full (fullRestockOnAssign)
    // and recharges rechargeStock every baseRechargeInterval seconds.
    public class GenericSkill : MonoBehaviour
    {
        public string skillName;
        SkillFamily _skillFamily;
        SkillDef stockOf;
        int _stock;
        float rechargeStopwatch;

        public SkillFamily skillFamily => _skillFamily;
        /// <summary>
        /// Always variant 0 of the family in this stub, whereas the game's GenericSkill uses the
        /// skill chosen in the loadout or set by an override, so other variants and
        /// defaultVariantIndex never take effect here.
        /// </summary>
        public SkillDef skillDef => _skillFamily && _skillFamily.variants != null && _skillFamily.variants.Length > 0 ? _skillFamily.variants[0].skillDef : null;

        // A change of skill (the family set by reflection) resets the stock.
        void Sync()
        {
            var d = skillDef;
            if (d == stockOf) return;
            stockOf = d;
            _stock = d && d.fullRestockOnAssign ? d.baseMaxStock : 0;
            rechargeStopwatch = 0f;
        }

        /// <summary>
        /// Only the skill's base stock in this stub; the game's GenericSkill also adds bonus stock
        /// from the body, so nothing can raise a slot above baseMaxStock here.
        /// </summary>
        public int maxStock => skillDef ? Mathf.Max(0, skillDef.baseMaxStock) : 0;
        public int stock
        {
            get { Sync(); return _stock; }
            set { Sync(); _stock = Mathf.Clamp(value, 0, maxStock); }
        }
        public float baseRechargeInterval => skillDef ? skillDef.baseRechargeInterval : 0f;
        public float cooldownRemaining => stock >= maxStock ? 0f : Mathf.Max(0f, baseRechargeInterval - rechargeStopwatch);

        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public EntityStateMachine stateMachine => skillDef ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;

        // Enough stock, a state to start, and a machine whose running state the skill's priority may interrupt.
        public bool CanExecute()
        {
            var d = skillDef;
            if (!d || d.activationState.stateType == null || stock < d.requiredStock) return false;
            var m = stateMachine;
            return m && m.CanInterruptState(d.interruptPriority);
        }

        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            var d = skillDef;
            var state = SerializableEntityStateType.Create(d.activationState.stateType);
            if (state is BaseSkillState skillState) skillState.activatorSkillSlot = this;
            stateMachine.SetInterruptState(state, d.interruptPriority);
            stock -= d.stockToConsume;
            var b = characterBody;
            if (d.cancelSprintingOnActivation && b) b.isSprinting = false;
            return true;
        }

        void FixedUpdate()
        {
            var d = skillDef;
            if (!d || stock >= maxStock) { rechargeStopwatch = 0f; return; }
            rechargeStopwatch += Time.fixedDeltaTime;
            if (rechargeStopwatch < d.baseRechargeInterval) return;
            rechargeStopwatch = d.baseRechargeInterval > 0f ? rechargeStopwatch - d.baseRechargeInterval : 0f;
            stock += Mathf.Max(1, d.rechargeStock);
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;

        public GenericSkill[] allSkills => GetComponents<GenericSkill>();

        public SkillSlot FindSkillSlot(GenericSkill skill)
        {
            if (!skill) return SkillSlot.None;
            if (skill == primary) return SkillSlot.Primary;
            if (skill == secondary) return SkillSlot.Secondary;
            if (skill == utility) return SkillSlot.Utility;
            if (skill == special) return SkillSlot.Special;
            return SkillSlot.None;
        }

        public GenericSkill GetSkill(SkillSlot slot)
        {
            switch (slot)
            {
                case SkillSlot.Primary: return primary;
                case SkillSlot.Secondary: return secondary;
                case SkillSlot.Utility: return utility;
                case SkillSlot.Special: return special;
                default: return null;
            }
        }
    }
}
