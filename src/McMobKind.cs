namespace SteveSurvivor
{
    // Os mobs do Minecraft (um McMobDef por tipo em SteveMobs.Defs).
    public enum McMobKind
    {
        Zombie,
        Skeleton,
        Creeper,
        Spider,
        Pig,
        Cow,
        Chicken,
        Sheep,
        Wolf
    }
}
