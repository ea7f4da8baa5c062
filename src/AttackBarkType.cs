/*
 * Defines the attack bark kinds, one enum value per kind. Each value's InspectorName gives it a
 * slash-separated label, which Unity's Inspector shows as a nested dropdown menu grouped by the
 * part before the slash. Invalid is set to -1 and None is zero. Every later value counts up by one
 * in declaration order. Unity stores enum fields as integers, so inserting, removing or reordering
 * members changes the meaning of values already saved in assets.
 */
using UnityEngine;

/// <summary>
/// Grouping in the Inspector comes only from the label paths, not from member order, so members of
/// one group can sit apart in the list.
/// </summary>
public enum AttackBarkType
{
	/// <summary>
	/// Invalid is the only negative value, so a check for values of zero or more leaves it out.
	/// </summary>
	Invalid = -1, // not a bark of this kind (BarkData.Bark)
	/// <summary>
	/// None is zero, so it is also the default value of an uninitialized field of this type.
	/// </summary>
	None,
	/// <summary>
	/// The first labeled member, with value 1, so here Melee_Low is 1, Melee_High is 2, Ranged_Low
	/// is 3 and Ranged_High is 4.
	/// </summary>
	[InspectorName("Generic/Melee_Low")] Melee_Low,
	[InspectorName("Generic/Melee_High")] Melee_High,
	[InspectorName("Generic/Ranged_Low")] Ranged_Low,
	[InspectorName("Generic/Ranged_High")] Ranged_High,
	[InspectorName("Killed/Male")] Killed_Male,
	[InspectorName("Killed/Female")] Killed_Female,
	[InspectorName("Killed/Commander")] Killed_Commander,
	[InspectorName("Ability/Overwatch_Start")] Overwatch_Start,
	[InspectorName("Ability/Overwatch_End")] Overwatch_End,
	[InspectorName("Ability/SuppressiveFire")] SuppressiveFire,
	[InspectorName("Bumblebee/StingerSlam_Start")] StingerSlam_Start,
	[InspectorName("Bumblebee/StingerSlam_End")] StingerSlam_End,
	[InspectorName("Bumblebee/StingerDrive_Half")] StingerDrive_Half,
	[InspectorName("Bumblebee/StingerDrive_Full")] StingerDrive_Full,
	[InspectorName("Bumblebee/RageCircuit_Half")] RageCircuit_Half,
	[InspectorName("Bumblebee/RageCircuit_Full")] RageCircuit_Full,
	[InspectorName("Windblade/CycloneStrike_Low")] CycloneStrike_Low,
	[InspectorName("Windblade/CycloneStrike_High")] CycloneStrike_High,
	[InspectorName("Windblade/TurbineThrash_Low")] TurbineThrash_Low,
	[InspectorName("Windblade/TurbineThrash_High")] TurbineThrash_High,
	[InspectorName("Windblade/Propeller_Half")] Propeller_Half,
	[InspectorName("Windblade/Propeller_Full")] Propeller_Full,
	[InspectorName("Windblade/DropDown_Half")] DropDown_Half,
	[InspectorName("Windblade/DropDown_Full")] DropDown_Full,
	[InspectorName("Windblade/CycloneStrike_Start")] CycloneStrike_Start,
	[InspectorName("Grimlock/ChompJaw_Low")] ChompJaw_Low,
	[InspectorName("Grimlock/ChompJaw_High")] ChompJaw_High,
	[InspectorName("Grimlock/FireBreath_Low")] FireBreath_Low,
	[InspectorName("Grimlock/FireBreath_High")] FireBreath_High,
	[InspectorName("Grimlock/RocketRoar_Low")] RocketRoar_Low,
	[InspectorName("Grimlock/RocketRoar_High")] RocketRoar_High,
	[InspectorName("Grimlock/SeismicStomp_Low")] SeismicStomp_Low,
	[InspectorName("Grimlock/SeismicStomp_High")] SeismicStomp_High,
	[InspectorName("Grimlock/SleepingGiant_Low")] SleepingGiant_Low,
	[InspectorName("Grimlock/SleepingGiant_High")] SleepingGiant_High,
	[InspectorName("Grimlock/FuryCharge_Half")] FuryCharge_Half,
	[InspectorName("Grimlock/FuryCharge_Full")] FuryCharge_Full,
	[InspectorName("Grimlock/PathOfDestruction_Half")] PathOfDestruction_Half,
	[InspectorName("Grimlock/PathOfDestruction_Full")] PathOfDestruction_Full,
	/// <summary>
	/// The label puts this in the Generic group even though it is declared among character entries,
	/// and its numeric position stays where it is declared.
	/// </summary>
	[InspectorName("Generic/Healing_Ally")] Healing_Ally,
	[InspectorName("Wheeljack/Grenade_NoTarget")] Grenade_NoTarget,
	[InspectorName("Wheeljack/MagnetDash_Half")] MagnetDash_Half,
	[InspectorName("Wheeljack/MagnetDash_Full")] MagnetDash_Full,
	[InspectorName("Wheeljack/GrenadeWake_Half")] GrenadeWake_Half,
	[InspectorName("Wheeljack/GrenadeWake_Full")] GrenadeWake_Full,
	[InspectorName("Ability/TriggerHappy_Low")] TriggerHappy_Low,
	[InspectorName("Ability/TriggerHappy_High")] TriggerHappy_High,
	[InspectorName("Arcee/GrenadeThrow_Low")] GrenadeThrow_Low,
	[InspectorName("Arcee/TeamCheck_Half")] TeamCheck_Half,
	[InspectorName("Arcee/TeamCheck_Full")] TeamCheck_Full,
	[InspectorName("Arcee/Burnout_Half")] Burnout_Half,
	[InspectorName("Arcee/Burnout_Full")] Burnout_Full,
	[InspectorName("Optimus/ShieldsUp_Low")] ShieldsUp_Low,
	[InspectorName("Optimus/ShieldsUp_High")] ShieldsUp_High,
	[InspectorName("Optimus/PowerOfPrimus_Low")] PowerOfPrimus_Low,
	[InspectorName("Optimus/PowerOfPrimus_High")] PowerOfPrimus_High,
	[InspectorName("Optimus/Intimidate_Low")] Intimidate_Low,
	[InspectorName("Optimus/Intimidate_High")] Intimidate_High,
	[InspectorName("Optimus/Throwback_Half")] Throwback_Half,
	[InspectorName("Optimus/Throwback_Full")] Throwback_Full,
	[InspectorName("Optimus/ChargeNLeap_Half")] ChargeNLeap_Half,
	[InspectorName("Optimus/ChargeNLeap_Full")] ChargeNLeap_Full,
	/// <summary>
	/// These two appear under the Killed group in the Inspector, alongside Killed_Male,
	/// Killed_Female and Killed_Commander declared earlier.
	/// </summary>
	[InspectorName("Killed/Autobot")] Killed_Autobot,
	[InspectorName("Killed/Autobot_Last")] Killed_Autobot_Last,
	/// <summary>
	/// The identifier and the Inspector label differ here, so code refers to DistanceBarrier while
	/// the Inspector shows DistanceBarrier_Dmg.
	/// </summary>
	[InspectorName("Grunt/DistanceBarrier_Dmg")] DistanceBarrier,
	[InspectorName("Grunt/PreciseShot")] PreciseShot,
	[InspectorName("Grunt/PropelledKick")] PropelledKick,
	[InspectorName("Grunt/Overheat")] Overheat,
	[InspectorName("Commander/CallToAction")] CallToAction,
	[InspectorName("Commander/TacticalRetreat")] TacticalRetreat,
	[InspectorName("Commander/MarkedTarget")] MarkedTarget,
	[InspectorName("Megatron/FusionMegaShot_Change")] FusionMegaShot_Change,
	[InspectorName("Megatron/FusionMegaShot_Fire")] FusionMegaShot_Fire,
	[InspectorName("Megatron/FusionMace")] FusionMace,
	[InspectorName("Megatron/TyrannicalBlast")] TyrannicalBlast,
	[InspectorName("Starscream/WingSlice")] WingSlice,
	[InspectorName("Starscream/TimeMissile")] TimeMissile,
	[InspectorName("Starscream/StarseekerMissile")] StarseekerMissile,
	[InspectorName("Shockwave/SpawnDrone")] SpawnDrone,
	[InspectorName("Shockwave/PoisonousBlast")] PoisonousBlast,
	[InspectorName("Shockwave/WaveStomp")] WaveStomp,
	/// <summary>
	/// Here the identifier carries the _Dmg suffix and the Inspector label does not, the reverse of
	/// DistanceBarrier.
	/// </summary>
	[InspectorName("Shockwave/OminTool")] OminTool_Dmg,
	[InspectorName("ShadowStriker/TargetLock")] TargetLock,
	[InspectorName("ShadowStriker/DaggerTornado")] DaggerTornado,
	[InspectorName("ShadowStriker/EnergyShotgun")] EnergyShotgun,
	[InspectorName("Soundwave/SoundPulse")] SoundPulse,
	[InspectorName("Soundwave/SonicShock")] SonicShock,
	[InspectorName("Soundwave/LaserBurn")] LaserBurn,
	[InspectorName("Slipstream/TargetAcquistion_Dmg")] TargetAcquistion_Dmg,
	[InspectorName("Slipstream/UnderHerWing")] UnderHerWing,
	[InspectorName("Slipstream/Tracking")] Tracking,
	/// <summary>
	/// Listed under the Starscream group in the Inspector but declared after the Slipstream
	/// entries, so it holds a higher value than the other Starscream members.
	/// </summary>
	[InspectorName("Starscream/Detonator_Exp")] Detonator_Exp,
	/// <summary>
	/// Miss is the last real member, and counting from Melee_Low at 1 it has the value 93.
	/// </summary>
	[InspectorName("Generic/Miss")] Miss,
	/// <summary>
	/// MAX comes to 94, which equals the number of members from None through Miss.
	/// </summary>
	MAX
}
