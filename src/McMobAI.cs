using System;
using EntityStates;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SteveSurvivor
{
	// AI for the simple mobs. Server-side; drives the ordinary CharacterMotor through the input bank's
	// moveVector/aimDirection, so it moves the same way a player does.
	public class McMobAI : MonoBehaviour
	{
		private CharacterBody body;
		private McMob mob;
		private McMobDef def;
		private EntityStateMachine weapon;
		private CharacterBody target;
		// Next re-pick of the target.
		private float retargetAt;
		private float nextAttack;
		private float nextLeap;
		private float wanderUntil;
		// 0 = not panicking.
		private float panicUntil;
		private float strafeFlip;
		private Vector3 wanderDir;
		private GameObject panicFrom;
		// The wolf aggro timeout.
		private float angryUntil;
		/// <summary>
		/// -1 means no reading yet, so the first tick never counts as a hit.
		/// </summary>
		private float lastHp = -1f;
		private float strafeSign = 1f;

		private void Start()
		{
			body = GetComponent<CharacterBody>();
			mob = GetComponent<McMob>();
			def = mob ? mob.Def : null;
			weapon = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
			// The first attack waits a second after spawn.
			nextAttack = Time.time + 1f;
		}

		private void FixedUpdate()
		{
			if (!NetworkServer.active || def == null || !body || !body.healthComponent || !body.healthComponent.alive)
			{
				return;
			}
			var input = body.inputBank;
			if (!input)
			{
				return;
			}
			var hc = body.healthComponent;
			// Only a drop of more than 0.01 counts as being hurt. Regen, healing and float noise
			// do not.
			if (lastHp >= 0f && hc.combinedHealth < lastHp - 0.01f)
			{
				OnHurt(hc);
			}
			lastHp = hc.combinedHealth;
			var move = Vector3.zero;
			// Without an order to turn, the mob keeps facing the way it already faces.
			var look = body.characterDirection ? body.characterDirection.forward : transform.forward;
			var sprint = false;
			if (mob.kind == McMobKind.Wolf)
			{
				Wolf(ref move, ref look, ref sprint);
			}
			else if (def.hostile)
			{
				Hostile(ref move, ref look);
			}
			else
			{
				Passive(ref move, ref look, ref sprint);
			}
			var motor = body.characterMotor;
			var jump = false;
			// Jump a step that is in the way: a world ray from just above the feet along the direction of travel.
			if (motor && motor.isGrounded && move.sqrMagnitude > 0.01f)
			{
				// The ray starts 0.45 above the feet and reaches 1.1 ahead, so flat ground never
				// triggers a jump.
				var from = body.footPosition + Vector3.up * 0.45f;
				var dir = move.normalized;
				var blocked = Physics.Raycast(from, dir, 1.1f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
				if (blocked)
				{
					jump = true;
				}
			}
			input.moveVector = move;
			// A zero look, such as standing on the target, leaves the previous aim in place.
			if (look.sqrMagnitude > 0.0001f)
			{
				input.aimDirection = look.normalized;
			}
			input.jump.PushState(jump);
			input.sprint.PushState(sprint);
			// A falling chicken is held to at most 3 m/s downward. Rising and ground movement are
			// untouched.
			if (mob.kind == McMobKind.Chicken && motor && !motor.isGrounded && motor.velocity.y < -3f)
			{
				var v = motor.velocity;
				v.y = -3f;
				motor.velocity = v;
			}
		}

		// A wolf turns on whoever hurt it, an untamed one for 30 seconds from the last hit; a passive mob flees; a hostile mob turns on an attacker that is not a monster.
		private void OnHurt(HealthComponent hc)
		{
			var attacker = hc.lastHitAttacker;
			switch (mob.kind)
			{
				case McMobKind.Wolf:
				{
					var other = attacker ? attacker.GetComponent<CharacterBody>() : null;
					// Hits from its own team, or from anything without a body, are ignored.
					if (!other || !other.teamComponent || !body.teamComponent || other.teamComponent.teamIndex == body.teamComponent.teamIndex)
					{
						break;
					}
					target = other;
					// Holds this attacker as the target for 3 seconds before any re-pick can
					// replace it.
					retargetAt = Time.time + 3f;
					if (!mob.tamed)
					{
						// Every hit pushes the timeout back 30 seconds. The broadcast happens only
						// when the wolf turns angry.
						angryUntil = Time.time + 30f;
						if (!mob.angry)
						{
							mob.angry = true;
							SteveWolf.Broadcast(mob, body);
						}
					}
					break;
				}
				default:
				{
					if (!def.hostile)
					{
						panicUntil = Time.time + 5f;
						panicFrom = attacker;
						// Zero forces a fresh wander choice as soon as the panic ends.
						wanderUntil = 0f;
						break;
					}
					var other = attacker ? attacker.GetComponent<CharacterBody>() : null;
					// Hits from the monster team are ignored.
					if (other && other.teamComponent && other.teamComponent.teamIndex != TeamIndex.Monster)
					{
						target = other;
						retargetAt = Time.time + 3f;
					}

					break;
				}
			}
		}

		// Idle wander. Mostly pausing, now and then walking off in a random direction.
		private void Wander(ref Vector3 move, ref Vector3 look, float speed)
		{
			if (Time.time >= wanderUntil)
			{
				// 55% of the time it pauses for 2 to 6 s. Otherwise it walks for 1.5 to 4 s.
				if (UnityEngine.Random.value < 0.55f)
				{
					wanderDir = Vector3.zero;
					wanderUntil = Time.time + UnityEngine.Random.Range(2f, 6f);
				}
				else
				{
					var a = UnityEngine.Random.insideUnitCircle.normalized;
					wanderDir = new Vector3(a.x, 0f, a.y);
					wanderUntil = Time.time + UnityEngine.Random.Range(1.5f, 4f);
				}
			}
			move = wanderDir * speed;
			if (wanderDir.sqrMagnitude > 0f)
			{
				look = wanderDir;
			}
		}

		private void Passive(ref Vector3 move, ref Vector3 look, ref bool sprint)
		{
			if (Time.time < panicUntil)
			{
				// Away from the attacker on the horizontal plane, weaving rather than in a straight line.
				var away = panicFrom ? body.corePosition - panicFrom.transform.position : wanderDir;
				away.y = 0f;
				if (away.sqrMagnitude < 0.01f)
				{
					away = UnityEngine.Random.insideUnitSphere;
				}
				// insideUnitSphere has a y part, so the fallback is flattened again.
				away.y = 0f;
				// Adds a sideways sway of up to 0.5 on top of the unit direction.
				var weave = away.normalized + new Vector3(Mathf.Sin(Time.time * 1.7f), 0f, Mathf.Cos(Time.time * 1.3f)) * 0.5f;
				var flee = weave.normalized;
				move = flee;
				look = flee;
				sprint = true;
				return;
			}
			Wander(ref move, ref look, 0.7f);
		}

		// Line of sight against the world layer: a target is only picked with it, and a skeleton only fires with it.
		private static bool Sees(Vector3 from, Vector3 to)
		{
			return !Physics.Linecast(from, to, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
		}

		private CharacterBody FindTarget()
		{
			CharacterBody best = null;
			// Starting from the mob's range means nobody beyond it is picked. The strict compare
			// keeps the earlier of two equally near players.
			var bestDist = def.range;
			var team = TeamComponent.GetTeamMembers(TeamIndex.Player);
			foreach (var mc in team)
			{
				var b = mc ? mc.body : null;
				if (!b || !b.healthComponent || !b.healthComponent.alive)
				{
					continue;
				}
				var dist = (b.corePosition - body.corePosition).magnitude;
				if (!(dist < bestDist) || !Sees(body.corePosition + Vector3.up * 0.5f, b.corePosition))
				{
					continue;
				}
				bestDist = dist;
				best = b;
			}
			return best;
		}

		// Whether the weapon machine is back in its idle state, so a new attack can be queued. A missing weapon machine never reads as idle.
		private bool WeaponIdle => weapon && weapon.state is Idle;

		// Close the distance to the target and swing when in reach. Shared by the hostile mobs and the aggroed wolf.
		private void Chase(ref Vector3 move, ref Vector3 look, ref bool sprint)
		{
			var to = target.corePosition - body.corePosition;
			var dist = to.magnitude;
			var flat = new Vector3(to.x, 0f, to.z);
			// Stop just short of the reach, so the mob does not walk into the target.
			move = dist > 1.4f && flat.sqrMagnitude > 0.001f ? flat.normalized : Vector3.zero;
			look = to;
			sprint = dist > 4f;
			// Swings at most once a second, and only when the weapon machine is idle.
			if (dist < 2.4f && Time.time >= nextAttack && WeaponIdle)
			{
				weapon.SetNextState(new McMobSwing());
				nextAttack = Time.time + 1f;
			}
			body.SetAimTimer(0.5f);
		}

		// The owner's body on the server, or null if unresolved.
		private CharacterBody OwnerBody()
		{
			if (mob.ownerMaster == NetworkInstanceId.Invalid)
			{
				return null;
			}
			var ownerObject = Util.FindNetworkObject(mob.ownerMaster);
			var master = ownerObject ? ownerObject.GetComponent<CharacterMaster>() : null;
			return master ? master.GetBody() : null;
		}

		private void Wolf(ref Vector3 move, ref Vector3 look, ref bool sprint)
		{
			bool alive(CharacterBody candidate)
			{
				return candidate && candidate.healthComponent && candidate.healthComponent.alive;
			}

			if (!mob.tamed)
			{
				// Aggroed: chase and attack back until the timeout ends it.
				var aggroed = mob.angry && alive(target) && Time.time < angryUntil;
				if (aggroed)
				{
					Chase(ref move, ref look, ref sprint);
					return;
				}
				// On calming down the target is dropped and the change is broadcast once.
				if (mob.angry)
				{
					mob.angry = false;
					target = null;
					SteveWolf.Broadcast(mob, body);
				}
				Wander(ref move, ref look, 0.6f);
				return;
			}
			// A sitting wolf neither moves nor holds a target.
			if (mob.sitting)
			{
				target = null;
				return;
			}
			var owner = OwnerBody();
			// Too far from the owner means teleport beside them.
			if (owner && (owner.corePosition - body.corePosition).magnitude > 24f)
			{
				// Lands 2 m out in a random horizontal direction, 0.5 up, so it is not placed
				// inside the owner.
				var offset = UnityEngine.Random.insideUnitCircle.normalized * 2f;
				TeleportHelper.TeleportBody(body, owner.footPosition + new Vector3(offset.x, 0.5f, offset.y));
				target = null;
				return;
			}
			// 0.5s, and a locked target is kept rather than re-picked.
			if (Time.time >= retargetAt)
			{
				retargetAt = Time.time + 0.5f;
				var there = owner ? owner.corePosition : body.corePosition;
				// A target is only dropped past 18 m but only picked within 14 m. The gap stops a
				// target near the edge from being dropped and picked again.
				if (!alive(target) || (target.corePosition - there).magnitude > 18f)
				{
					// Without a team component, the wolf searches as the player team.
					var team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player;
					target = McMob.NearestEnemy(team, there, 14f, null);
				}
			}
			// Targets are picked around the owner, so a tamed wolf defends whoever it follows.
			if (alive(target))
			{
				Chase(ref move, ref look, ref sprint);
				return;
			}
			if (owner)
			{
				// Follow from 4m out, sprinting once more than 9m behind.
				var to = owner.corePosition - body.corePosition;
				var flat = new Vector3(to.x, 0f, to.z);
				// Within 4 m horizontally it stands still.
				if (flat.magnitude > 4f)
				{
					move = flat.normalized;
					look = to;
					sprint = flat.magnitude > 9f;
				}
			}
			else
			{
				Wander(ref move, ref look, 0.5f);
			}
		}

		private void Hostile(ref Vector3 move, ref Vector3 look)
		{
			if (Time.time >= retargetAt)
			{
				retargetAt = Time.time + 0.5f;
				// Keep a target that is still close rather than swapping every 0.5s. A target breaks off at 30% beyond the mob's range rather than at the range itself.
				var breakRange = def.range * 1.3f;
				if (!target || (target.corePosition - body.corePosition).magnitude > breakRange)
				{
					target = FindTarget();
				}
			}
			if (!target || !target.healthComponent || !target.healthComponent.alive)
			{
				target = null;
				Wander(ref move, ref look, 0.5f);
				return;
			}
			var to = target.corePosition - body.corePosition;
			var dist = to.magnitude;
			var flat = new Vector3(to.x, 0f, to.z);
			var toward = flat.sqrMagnitude > 0.001f ? flat.normalized : transform.forward;
			look = to;
			var motor = body.characterMotor;
			switch (mob.kind)
			{
				case McMobKind.Zombie:
				case McMobKind.Spider:
				{
					move = dist > 1.4f ? toward : Vector3.zero;
					if (dist < 2.4f && Time.time >= nextAttack && WeaponIdle)
					{
						weapon.SetNextState(new McMobSwing());
						nextAttack = Time.time + 1f;
					}
					// Leaps only from the ground, between 3 and 8 m out, at most once every 2.5 s.
					if (mob.kind == McMobKind.Spider && dist is > 3f and < 8f && motor && motor.isGrounded && Time.time >= nextLeap)
					{
						nextLeap = Time.time + 2.5f;
						// Without the forced unground, the motor's ground snapping would cancel
						// the upward velocity.
						motor.Motor.ForceUnground();
						motor.velocity = toward * 10f + Vector3.up * 8f;
					}
					break;
				}
				case McMobKind.Skeleton:
				{
					// Keeps its distance.
					var seen = Sees(body.corePosition + Vector3.up * 0.5f, target.corePosition);
					// Beyond 13 m, or out of sight, it approaches. Under 6 m it backs off. In
					// between it strafes at 0.6 speed.
					if (dist > 13f || !seen)
					{
						move = toward;
					}
					else if (dist < 6f)
					{
						move = -toward;
					}
					else
					{
						// Circles the target, flipping direction at random intervals.
						if (Time.time >= strafeFlip)
						{
							strafeFlip = Time.time + UnityEngine.Random.Range(1.5f, 3.5f);
							strafeSign = UnityEngine.Random.value < 0.5f ? -1f : 1f;
						}
						// Crossing up with the flat direction gives the horizontal sideways
						// direction.
						move = Vector3.Cross(Vector3.up, toward) * strafeSign * 0.6f;
					}
					if (seen && dist < 18f && Time.time >= nextAttack && WeaponIdle)
					{
						weapon.SetNextState(new McMobShoot());
						// The random 2 to 3 s cooldown keeps several skeletons from firing in
						// step.
						nextAttack = Time.time + UnityEngine.Random.Range(2f, 3f);
					}
					break;
				}
				case McMobKind.Creeper:
				{
					// While fusing it stands still; once the target gets out of range the fuse is called off and it goes back to chasing.
					if (weapon && weapon.state is McMobFuse)
					{
						move = Vector3.zero;
						// The fuse starts under 3.2 m but is only called off past 7 m, so small
						// steps do not cancel it.
						if (dist > 7f)
						{
							weapon.SetNextStateToMain();
						}
					}
					else
					{
						move = toward;
						if (dist < 3.2f && WeaponIdle && Sees(body.corePosition, target.corePosition))
						{
							weapon.SetNextState(new McMobFuse());
						}
					}
					break;
				}
			}
			body.SetAimTimer(0.5f);
		}
	}

	// Melee swing: after a short wind-up the nearest enemy in front of the mob takes the hit.
	public class McMobSwing : BaseState
	{
		private bool hit;

		public override void OnEnter()
		{
			base.OnEnter();
			var mob = GetComponent<McMob>();
			if (mob)
			{
				mob.swingStart = Time.time;
			}
		}

		public override void FixedUpdate()
		{
			base.FixedUpdate();
			// The hit is applied only by the authority, and DoHit also requires the server.
			if (!isAuthority)
			{
				return;
			}
			// One hit at 0.2 s. The state ends at 0.45 s.
			if (!hit && fixedAge >= 0.2f)
			{
				hit = true;
				DoHit();
			}
			if (fixedAge >= 0.45f)
			{
				outer.SetNextStateToMain();
			}
		}

		private void DoHit()
		{
			if (!NetworkServer.active || !characterBody)
			{
				return;
			}
			var forward = characterDirection ? characterDirection.forward : transform.forward;
			// The hit reaches 2.9, beyond the 2.4 at which a swing starts, so a target stepping
			// back slightly is still hit.
			var target = McMob.NearestEnemy(GetTeam(), characterBody.corePosition, 2.9f, forward);
			if (!target)
			{
				return;
			}
			var direction = target.corePosition - characterBody.corePosition;
			direction.y = 0f;
			direction.Normalize();
			var info = new DamageInfo
			{
				attacker = gameObject,
				inflictor = gameObject,
				damage = damageStat,
				crit = RollCrit(),
				position = target.corePosition,
				force = direction * 1400f + Vector3.up * 500f,
				procCoefficient = 1f,
				damageColorIndex = DamageColorIndex.Default
			};
			info.damageType = DamageType.Generic;
			target.healthComponent.TakeDamage(info);
			// The hit is reported to the game's global on-hit events as well as dealt, so on-hit
			// item effects react to it.
			GlobalEventManager.instance.OnHitEnemy(info, target.gameObject);
			GlobalEventManager.instance.OnHitAll(info, target.gameObject);
		}

		public override InterruptPriority GetMinimumInterruptPriority()
		{
			return InterruptPriority.Skill;
		}
	}

	// A shot from a skeleton: aim at the nearest player, raised for the drop over the flight, with a touch of spread,
	// and fire at 30 m/s.
	public class McMobShoot : BaseState
	{
		private McMob mob;

		public override void OnEnter()
		{
			base.OnEnter();
			mob = GetComponent<McMob>();
			if (mob)
			{
				mob.drawStart = Time.time;
			}
		}

		public override void FixedUpdate()
		{
			base.FixedUpdate();
			if (!isAuthority)
			{
				return;
			}
			if (fixedAge >= 1f)
			{
				Shoot();
				outer.SetNextStateToMain();
			}
		}

		private void Shoot()
		{
			if (!NetworkServer.active || !characterBody)
			{
				return;
			}
			CharacterBody target = null;
			// Chosen again at release as the nearest living player within 30 m, with no sight
			// check. This may differ from the AI's target.
			var bestDist = 30f;
			var team = TeamComponent.GetTeamMembers(TeamIndex.Player);
			foreach (var mc in team)
			{
				var b = mc ? mc.body : null;
				if (!b || !b.healthComponent || !b.healthComponent.alive)
				{
					continue;
				}
				var dist = (b.corePosition - characterBody.corePosition).magnitude;
				if (dist >= bestDist)
				{
					continue;
				}
				bestDist = dist;
				target = b;
			}
			if (!target)
			{
				return;
			}
			var toward = target.corePosition - characterBody.corePosition;
			var direction = toward.normalized;
			// Starts 0.45 up and 0.6 ahead, clear of the skeleton's own body.
			var origin = characterBody.corePosition + Vector3.up * 0.45f + direction * 0.6f;
			// Flight time at the 30 m/s the arrow is fired at.
			toward = target.corePosition - origin;
			var flight = toward.magnitude / 30f;
			// Aim above the target to make up for the drop over that flight time.
			toward = target.corePosition + Vector3.up * (9.5f * flight * flight) - origin;
			// Spread of up to 0.03 on a unit direction, renormalized below.
			toward = toward.normalized + UnityEngine.Random.insideUnitSphere * 0.03f;
			var fireDirection = toward.normalized;
			SteveShots.Shoot(characterBody, SteveShots.Arrow, origin, fireDirection * 30f, false, damageStat, 0);
		}

		public override void OnExit()
		{
			if (mob)
			{
				// -1 marks that no draw is in progress.
				mob.drawStart = -1f;
			}
			base.OnExit();
		}

		public override InterruptPriority GetMinimumInterruptPriority()
		{
			return InterruptPriority.Skill;
		}
	}

	// The creeper's fuse: 1.5s, then a 6m blast that also breaks blocks, and the creeper dies.
	public class McMobFuse : BaseState
	{
		/// <summary>The time before the blast.</summary>
		public const float FuseTime = 1.5f;

		private McMob mob;

		public override void OnEnter()
		{
			base.OnEnter();
			mob = GetComponent<McMob>();
			if (mob)
			{
				mob.fuseStart = Time.time;
			}
			SteveAudio.PlayAt("fuse", transform.position);
		}

		public override void FixedUpdate()
		{
			base.FixedUpdate();
			if (!isAuthority || fixedAge < FuseTime)
			{
				return;
			}
			Explode();
			outer.SetNextStateToMain();
		}

		private void Explode()
		{
			// The exploded flag keeps the blast and block breaking to once per creeper.
			if (!NetworkServer.active || !characterBody || mob && mob.exploded)
			{
				return;
			}
			var center = characterBody.corePosition;
			var blast = new BlastAttack
			{
				attacker = gameObject,
				inflictor = gameObject,
				teamIndex = GetTeam(),
				position = center,
				radius = 6f,
				baseDamage = damageStat * 4.5f,
				baseForce = 2500f,
				bonusForce = Vector3.up * 1000f,
				procCoefficient = 1f,
				falloffModel = BlastAttack.FalloffModel.SweetSpot,
				attackerFiltering = AttackerFiltering.NeverHitSelf,
				crit = RollCrit(),
				damageType = DamageType.Generic
			};
			blast.Fire();
			// Blocks break within 3 m, half the damage radius.
			SteveBlocks.ServerExplode(center, null, 3f);
			// Clients get the centre and radius for the blast effect.
			new MsgBoom { pos = center, radius = blast.radius }.Send(NetworkDestination.Clients);
			if (mob)
			{
				mob.exploded = true;
			}
			// Kill it outright; the exploded flag stops a second blast.
			if (healthComponent)
			{
				healthComponent.Suicide();
			}
		}

		public override void OnExit()
		{
			if (mob)
			{
				// -1 marks that no fuse is running.
				mob.fuseStart = -1f;
			}
			base.OnExit();
		}

		public override InterruptPriority GetMinimumInterruptPriority()
		{
			return InterruptPriority.Skill;
		}
	}

	public class MsgBoom : INetMessage
	{
		public Vector3 pos;
		public float radius;

		/// <summary>
		/// The write order must match the read order in Deserialize.
		/// </summary>
		public void Serialize(NetworkWriter w)
		{
			w.Write(pos);
			w.Write(radius);
		}

		public void Deserialize(NetworkReader r)
		{
			pos = r.ReadVector3();
			radius = r.ReadSingle();
		}

		public void OnReceived()
		{
			SteveTntBlock.Fx(pos, radius);
		}
	}
}
