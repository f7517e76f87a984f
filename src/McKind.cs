namespace SteveSurvivor
{
    // What an item is, as McItems assigns it: decides how it is held, used, stacked and drawn.
    public enum McKind
    {
        Sword,
        Tool,
        Material,
        Food,
        Block,
        Armor
    }
}
