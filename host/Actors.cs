using System.Collections.Generic;
using UnityEngine;

// The actors of the host's mission in their plainest working form (art blank): a pooled prefab per
// actor type (Actor, its attributes, a default attack, a TransformerAvatar with the parts the code
// dereferences), the abilities, each type's ActorAbilityLink with one class ability (Bumblebee also
// an ultimate) and the others it may equip instead, and the player units' skins.
public static class Actors
{
    // One playable unit or enemy: its type, team, class, stats and the abilities it uses.
    public class Unit
    {
        public PoolableActorType type;
        public Team team;
        public ActorClass actorClass;
        public int nameKey;
        public int hp;
        public int ap;
        public int[] moveRange;
        public Ability attack;
        public AbilityWrapper classAbility;
        public AbilityWrapper ultimate;
        // The abilities it may equip instead (character select, the ability shop).
        public AbilityWrapper[] options = new AbilityWrapper[0];
        // A player unit's name for its skins (AtNamedBot) and its skins' name keys.
        public BaseActorType bot;
        public int[] skins = new int[0];
    }

    // The one clip the attacks play: half a second, with its attack frame (the hit) at 0.2 s.
    public const AnimClip AttackClip = AnimClip.MeleeAttack_Basic01;

    public static readonly List<Unit> Units = new List<Unit>();
    // The ability wrappers of the units unlocked from the start.
    public static readonly List<AbilityWrapper> Wrappers = new List<AbilityWrapper>();
    // The one bought in the ability shop instead (Heavy Shot): Bumblebee equips it once bought.
    public static AbilityWrapper Purchasable;
    // The ultimate the shop's first visit (its tutorial) sells: Skirmish puts it on sale.
    public static AbilityWrapper TutorialUltimate;
    // The DLC that owns the DLC skin (the platform stand-in owns none).
    public const DLCID SkinDlc = DLCID.GoldAutobots;

    // Text keys of the names the host's data shows (Missions.Text adds them to the localisation sheet).
    public static readonly Dictionary<int, string> Text = new Dictionary<int, string>
    {
        { 20001, "Bumblebee" },
        { 20002, "Windblade" },
        { 20003, "Megatron" },
        { 20004, "Grimlock" },
        { 20010, "Blaster" },
        { 20011, "Heavy Shot" },
        { 20012, "Wide Blast" },
        { 20013, "Energon Barrage" },
        { 20014, "Long Shot" },
        { 20015, "Energon Storm" },
        { 20040, "A quick shot." },
        { 20041, "A slow, heavy shot." },
        { 20042, "Hits the target cell and the cells around it." },
        { 20043, "Spends half the energon bar on one heavy hit." },
        { 20044, "A light shot that reaches far." },
        { 20045, "Spends half the energon bar on a blast around the target cell." },
        { 20050, "Classic" },
        { 20051, "Night Ops" },
        { 20052, "Gold (DLC)" },
        { 20020, "Scout" },
        { 20021, "Brawler" },
        { 20022, "Commander" },
    };

    // The player's units (Player_1) and the enemies (Computer_1, AI driven).
    public static void Make()
    {
        Units.Clear();
        Wrappers.Clear();
        // The shared blaster goes by the name the enemies' AI knows it by (AI.BlasterShot).
        Ability blaster = Attack(AI.BlasterShot, 1, 20010, 1, 2, AbilityRange.Middle, 0);
        AbilityWrapper heavyShot = Wrapper("HeavyShot", 101, 20011, Attack("HeavyShot", 2, 20011, 2, 3, AbilityRange.Long, 0));
        AbilityWrapper wideBlast = Wrapper("WideBlast", 102, 20012, Attack("WideBlast", 3, 20012, 2, 2, AbilityRange.Middle, 1));
        // The ultimate: half the team's energon (50 EP) and 1 AP.
        AbilityWrapper barrage = Wrapper("EnergonBarrage", 103, 20013,
            Attack("EnergonBarrage", 4, 20013, 1, 4, AbilityRange.Ultimate_Long, 0, SelectionType.Ultimate, EnergonCost.Half), AbilityDisplayType.Ultimate);
        AbilityWrapper longShot = Wrapper("LongShot", 104, 20014, Attack("LongShot", 5, 20014, 1, 1, AbilityRange.Long, 0));
        AbilityWrapper storm = Wrapper("EnergonStorm", 105, 20015,
            Attack("EnergonStorm", 6, 20015, 1, 3, AbilityRange.Ultimate_Middle, 1, SelectionType.Ultimate, EnergonCost.Half), AbilityDisplayType.Ultimate);
        // Bumblebee starts with Long Shot and may equip Heavy Shot once bought; Windblade may pick
        // Long Shot instead of Wide Blast, and the bought Energon Storm fills her empty ultimate slot.
        Units.Add(new Unit { type = PoolableActorType.Bumblebee, team = Team.Player_1, actorClass = ActorClass.Scout, nameKey = 20001, hp = 6, ap = 3, moveRange = new[] { 3, 2 }, attack = blaster, classAbility = longShot, ultimate = barrage,
            options = new[] { heavyShot }, bot = BaseActorType.BumbleBee, skins = new[] { 20050, 20051, 20052 } });
        Units.Add(new Unit { type = PoolableActorType.Windblade, team = Team.Player_1, actorClass = ActorClass.Brawler, nameKey = 20002, hp = 7, ap = 3, moveRange = new[] { 2, 2 }, attack = blaster, classAbility = wideBlast,
            options = new[] { longShot, storm }, bot = BaseActorType.Windblade, skins = new[] { 20050 } });
        Units.Add(new Unit { type = PoolableActorType.Megatron1, team = Team.Computer_1, actorClass = ActorClass.Commander, nameKey = 20003, hp = 6, ap = 2, moveRange = new[] { 2 }, attack = blaster, classAbility = heavyShot });
        Units.Add(new Unit { type = PoolableActorType.Grimlock, team = Team.Computer_1, actorClass = ActorClass.Brawler, nameKey = 20004, hp = 5, ap = 2, moveRange = new[] { 2 }, attack = blaster, classAbility = wideBlast });
        Purchasable = heavyShot;
        TutorialUltimate = storm;
        Wrappers.Add(longShot);
        Wrappers.Add(wideBlast);
        Wrappers.Add(barrage);
    }

    // A plain attack (or ultimate): AP cost, damage, range (CommonAbility's range table), area radius
    // and energon cost.
    public static AbAttack Attack(string name, int id, int nameKey, int apCost, int damage, AbilityRange range, int aoeRadius,
        SelectionType type = SelectionType.Attack, EnergonCost epCost = EnergonCost.None)
    {
        AbAttack ability = Build.Asset<AbAttack>(name, "abilityName", name, "abilityIdentifier", id);
        ability.displayName = new DisplayString(nameKey);
        ability.displayDescription = new DisplayString(nameKey + 30);
        Stat(ability, Ability.Stat.ApCost, apCost);
        Stat(ability, Ability.Stat.EpCost, (int)epCost);
        Stat(ability, Ability.Stat.ActionType, (int)type);
        Stat(ability, Ability.Stat.TargettingMode, (int)TargetMode.Free);
        Stat(ability, Ability.Stat.Damage, damage);
        Stat(ability, Ability.Stat.AoERadius, aoeRadius);
        Stat(ability, Ability.Stat.AoERadiusMode, (int)RangeMode.Free);
        Stat(ability, Ability.Stat.AbilityRange, (int)range);
        Stat(ability, Ability.Stat.AnimClip, (int)AttackClip);
        return ability;
    }

    private static void Stat(Ability ability, Ability.Stat stat, int value)
    {
        Build.Item(ability, "statDatas", "stat", stat, "data", value);
    }

    private static AbilityWrapper Wrapper(string name, int id, int nameKey, Ability ability, AbilityDisplayType type = AbilityDisplayType.ClassAttack)
    {
        AbilityWrapper wrapper = Build.Asset<AbilityWrapper>(name, "wrapperIdentifier", id);
        wrapper.abilityType = type;
        wrapper.displayName = new DisplayString(nameKey);
        wrapper.displayDescription = new DisplayString(nameKey + 30);
        wrapper.abilities.Add(ability);
        return wrapper;
    }

    // The pooled prefab "P_<type>" (PoolableActorPrefab.GetTypeFromName reads the type back from it).
    public static PoolableActorPrefab Prefab(Unit unit)
    {
        return Engine.BuildPrefab(() =>
        {
            GameObject go = Build.Go("P_" + unit.type, null, false);
            AtHP hp = Build.Asset<AtHP>("AtHP", "maxHp", unit.hp);
            AtAP ap = Build.Asset<AtAP>("AtAP", "maxAp", unit.ap);
            AtTeam team = Build.Asset<AtTeam>("AtTeam", "team", unit.team, "displayTeam", unit.team == Team.Player_1 ? DisplayTeam.Autobot : DisplayTeam.Decepticon);
            AtMoveRange move = Build.Asset<AtMoveRange>("AtMoveRange", "moveRange", unit.moveRange);
            AtDefaultAttack defaultAttack = Build.Asset<AtDefaultAttack>("AtDefaultAttack", "defaultAttack", unit.attack);
            List<ActorAttribute> attributes = new List<ActorAttribute> { hp, ap, team, move, defaultAttack };
            if (unit.team == Team.Player_1)
            {
                // Energy (EP) the team gains for 1, 2 or 3 AP left at the end of its turn.
                attributes.Add(Build.Asset<AtEPModifers>("AtEPModifers", "epGainOnAPSaved", new[] { 10, 20, 30 }));
                attributes.Add(Build.Asset<AtNamedBot>("AtNamedBot", "botName", unit.bot));
            }
            else
            {
                attributes.Add(AI.Attribute(unit));
            }
            MakeAvatar(go.transform);
            Actor actor = Build.Add<Actor>(go, "actorClass", unit.actorClass, "overheadUi", null, "attributes", attributes.ToArray(),
                "_abilities", new List<Ability> { unit.attack });
            actor.displayName = new DisplayString(unit.nameKey);
            return Build.Add<PoolableActorPrefab>(go, "pooledActorType", unit.type, "intialNum", 0, "maxNum", 4,
                "actor", null, "sourceActor", null);
        });
    }

    // The avatar: a bot form and a vehicle form (each with an Animator) and the feet anchors.
    private static TransformerAvatar MakeAvatar(Transform parent)
    {
        GameObject go = Build.Go("Avatar", parent, false);
        GameObject bot = Build.Go("Bot", go.transform, false);
        GameObject alt = Build.Go("Vehicle", go.transform, false);
        Build.Add<Animator>(bot);
        Build.Add<Animator>(alt);
        AnimationSet botAnimations = Build.Asset<AnimationSet>("BotAnimations");
        AnimationClip clip = new AnimationClip { name = AttackClip.ToString(), length = 0.5f };
        Build.Item(botAnimations, "rawAnimSet", "animId", AttackClip, "info", new AnimationInfo
        {
            clip = clip,
            animationEvents = new[] { new AnimationEvent { eventType = AnimationEventType.AttackFrame, eventFrame = 6, eventTime = 0.2f } },
        });
        TransformerAvatar avatar = Build.Add<TransformerAvatar>(go, "botForm", bot, "altForm", alt, "botAnimationSet", botAnimations);
        avatar._anchorPoints = new[]
        {
            new Avatar.AnchorPointData { anchorPoint = Avatar.AnchorPoint.LeftFoot, data = Build.Go("LeftFoot", bot.transform, false).transform },
            new Avatar.AnchorPointData { anchorPoint = Avatar.AnchorPoint.RightFoot, data = Build.Go("RightFoot", bot.transform, false).transform },
        };
        return avatar;
    }

    // The unit's link: its class ability in the Class slot, its ultimate (if any) in the Ultimate
    // slot; the Tiered slot empty; its options possible too.
    public static ActorAbilityLink Link(Unit unit)
    {
        List<AbilityWrapper> possible = new List<AbilityWrapper> { unit.classAbility };
        possible.AddRange(unit.options);
        if (unit.ultimate != null)
        {
            possible.Add(unit.ultimate);
        }
        return Build.Asset<ActorAbilityLink>("Link_" + unit.type, "actorType", unit.type,
            "possibleAbilities", possible,
            "currentAbilities", new List<AbilityWrapper> { unit.classAbility, null, unit.ultimate });
    }

    // A player unit's skins, named by its skin keys: all unlocked from the start but a third, a DLC
    // skin (SkinDlc).
    public static SkinData Skins(Unit unit)
    {
        SkinData data = Build.Asset<SkinData>("Skins_" + unit.type, "actor", unit.bot);
        for (int i = 0; i < unit.skins.Length; i++)
        {
            bool dlc = i == 2;
            Build.Item(data, "skins", "skinName", new DisplayString(unit.skins[i]), "unlockedByDefault", !dlc, "isDLC", dlc, "dlcID", dlc ? SkinDlc : DLCID.None);
        }
        return data;
    }
}
