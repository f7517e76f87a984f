// Stand-in for the game's code (RoR2, EntityStates): entity state machines and the states they run.
// EntityStateMachine enters, runs and leaves its state (with interrupt priorities); EntityState,
// BaseState, BaseSkillState, GenericCharacterMain (moves the character from its InputBankTest and
// activates its skills), GenericCharacterDeath, Idle; NetworkStateMachine.
using System;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType, mainStateType;
        public EntityState state { get; private set; }
        EntityState nextState;

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            if (!gameObject) return null;
            foreach (var m in gameObject.GetComponents<EntityStateMachine>())
                if (m && m.customName == customName) return m;
            return null;
        }

        // The state is entered at the machine's next FixedUpdate or Update.
        public void SetNextState(EntityState newNextState)
        {
            if (newNextState == null) return;
            newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain()
            => SetNextState(SerializableEntityStateType.Create(mainStateType.stateType ?? typeof(Idle)));

        // Whether a state with this priority may replace the running (or already queued) state.
        public bool CanInterruptState(InterruptPriority interruptPriority)
        {
            var s = nextState ?? state;
            return s == null || interruptPriority >= s.GetMinimumInterruptPriority();
        }

        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (newNextState == null || !CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }

        // Leaves the running state and enters the given one now.
        public void SetState(EntityState newState)
        {
            if (newState == null) return;
            nextState = null;
            newState.outer = this;
            var old = state;
            old?.OnExit();
            state = newState;
            newState.OnEnter();
        }

        void Start()
        {
            if (state != null || nextState != null) return;
            var type = initialStateType.stateType ?? mainStateType.stateType;
            if (type != null) SetState(SerializableEntityStateType.Create(type));
        }

        // The body's motor moves first, so the state sees this frame's position and grounding.
        void FixedUpdate()
        {
            var motor = GetComponent<CharacterMotor>();
            if (motor) motor.StepOnce();
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        void Update()
        {
            if (nextState != null) SetState(nextState);
            state?.Update();
        }

        void OnDestroy()
        {
            var s = state;
            state = null; nextState = null;
            s?.OnExit();
        }
    }

    // Keeps a master's or body's machines in step across the network; one host here, so it only lists them.
    public class NetworkStateMachine : MonoBehaviour
    {
        public EntityStateMachine[] stateMachines = new EntityStateMachine[0];
    }
}

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Frozen, Death }

    // A state type kept on a prefab (only types of EntityState that can be created count).
    public struct SerializableEntityStateType
    {
        Type _stateType;

        public SerializableEntityStateType(Type stateType) { _stateType = null; this.stateType = stateType; }

        public Type stateType
        {
            get => _stateType;
            set => _stateType = value != null && typeof(EntityState).IsAssignableFrom(value) && !value.IsAbstract ? value : null;
        }

        public static EntityState Create(Type stateType)
            => stateType != null && typeof(EntityState).IsAssignableFrom(stateType) ? (EntityState)Activator.CreateInstance(stateType) : null;
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge, age;

        public GameObject gameObject => outer ? outer.gameObject : null;
        public Transform transform => outer ? outer.transform : null;
        public T GetComponent<T>() => outer ? outer.GetComponent<T>() : default;

        CharacterBody _body; CharacterMotor _motor; InputBankTest _input; HealthComponent _health;
        CharacterDirection _direction; SkillLocator _skills; TeamComponent _team;
        T Find<T>(ref T cache) where T : Component { if (!cache) cache = GetComponent<T>(); return cache; }
        public CharacterBody characterBody => Find(ref _body);
        public CharacterMotor characterMotor => Find(ref _motor);
        public InputBankTest inputBank => Find(ref _input);
        public HealthComponent healthComponent => Find(ref _health);
        public CharacterDirection characterDirection => Find(ref _direction);
        public SkillLocator skillLocator => Find(ref _skills);
        public TeamComponent teamComponent => Find(ref _team);

        // The body's effective authority; a machine without a body (a master's) belongs to the server.
        public bool isAuthority => characterBody ? characterBody.hasEffectiveAuthority : NetworkServer.active;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
        public virtual void Update() => age += Time.deltaTime;
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }

    public class Idle : EntityState { }

    // A state with the body's stats taken on entry.
    public class BaseState : EntityState
    {
        public float damageStat, attackSpeedStat, critStat, moveSpeedStat;

        public override void OnEnter()
        {
            base.OnEnter();
            var b = characterBody;
            if (!b) return;
            b.EnsureStats();
            damageStat = b.damage; attackSpeedStat = b.attackSpeed; critStat = b.crit; moveSpeedStat = b.moveSpeed;
        }

        public bool RollCrit() => characterBody && characterBody.RollCrit();

        public Ray GetAimRay() => inputBank ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);

        // Faces the aim for a while: at once with snap, else turning at the body's turn speed.
        public void StartAimMode(float duration = 2f, bool snap = false)
        {
            if (characterBody) characterBody.SetAimTimer(duration);
            var dir = characterDirection;
            if (!dir || !inputBank) return;
            var aim = inputBank.aimDirection;
            aim.y = 0f;
            if (snap) dir.forward = aim; else dir.moveVector = aim;
        }

        public TeamIndex GetTeam() => teamComponent ? teamComponent.teamIndex : TeamIndex.None;
    }

    // A state a GenericSkill started; knows which skill (and so which button) did.
    public class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot { get; set; }

        public bool IsKeyDownAuthority()
        {
            var input = inputBank;
            if (!isAuthority || !input || !skillLocator || !activatorSkillSlot) return false;
            switch (skillLocator.FindSkillSlot(activatorSkillSlot))
            {
                case SkillSlot.Primary: return input.skill1.down;
                case SkillSlot.Secondary: return input.skill2.down;
                case SkillSlot.Utility: return input.skill3.down;
                case SkillSlot.Special: return input.skill4.down;
                default: return false;
            }
        }
    }

    // The body's main state: walks, sprints and jumps from the input bank and fires the four skills.
    public class GenericCharacterMain : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            HandleMovements();
            PerformInputs();
        }

        // Move along moveVector (sprinting while the sprint button is held and the body moves), face the
        // aim while the aim timer runs (else the way it moves), and jump on a press while jumps remain.
        public virtual void HandleMovements()
        {
            var input = inputBank;
            if (!input) return;
            var body = characterBody; var motor = characterMotor; var dir = characterDirection;
            var move = input.moveVector;
            bool moving = move.x * move.x + move.z * move.z > 0.01f;
            if (body) body.isSprinting = moving && input.sprint.down;
            if (motor) motor.moveDirection = move;
            if (dir)
            {
                var aim = input.aimDirection; aim.y = 0f;
                dir.moveVector = body && body.aimTimer > 0f && !body.isSprinting ? aim : move;
            }
            if (motor && body && input.jump.justPressed && motor.jumpCount < body.maxJumpCount)
            {
                body.EnsureStats();
                var v = motor.velocity; v.y = body.jumpPower; motor.velocity = v;
                motor.jumpCount++;
                if (motor.Motor) motor.Motor.ForceUnground();
            }
        }

        // skill1..4 -> primary, secondary, utility, special; a mustKeyPress skill needs a fresh press.
        public virtual void PerformInputs()
        {
            var sl = skillLocator; var input = inputBank;
            if (!sl || !input) return;
            Try(input.skill1, sl.primary);
            Try(input.skill2, sl.secondary);
            Try(input.skill3, sl.utility);
            Try(input.skill4, sl.special);
        }

        static void Try(InputBankTest.ButtonState button, GenericSkill skill)
        {
            var def = skill ? skill.skillDef : null;
            if (def && (def.mustKeyPress ? button.justPressed : button.down)) skill.ExecuteIfReady();
        }
    }

    // The dead body stands still; nothing but another death replaces it.
    public class GenericCharacterDeath : BaseState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (characterDirection) characterDirection.moveVector = Vector3.zero;
            if (characterBody) characterBody.isSprinting = false;
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
