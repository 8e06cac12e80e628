namespace TalentForge
{
    /// <summary>
    /// Members get the implicit values 0 to 3 in order, so a default NodeTier is Minor.
    /// </summary>
    public enum NodeTier { Minor, Notable, Keystone, Passive }

    /// <summary>
    /// Values count up from 0 (MeleeDamage) across the rows in order, so inserting a member shifts
    /// the value of every later one.
    /// </summary>
    public enum TalentEffect
    {
        MeleeDamage,      RangedDamage,    MagicDamage,      AllDamage,
        MaxHealth,        MaxStamina,      MaxEitr,
        RunSpeed,
        SwordDamage,      AxeDamage,       ClubDamage,       KnifeDamage,
        BowDamage,        CrossbowDamage,  ElementalDamage,  BloodDamage,
        Experience,       ArmorBonus,
        MiningDamage,     ChoppingDamage,  HarvestYield,     FoodDuration,
        FishingSkill,
        LifeSteal,        HealthRegen,     StaminaRegen,     ElementalResist,
        AmmoSave
    }

    /// <summary>
    /// None is 0, the default of any unset TalentPerk.
    /// </summary>
    public enum TalentPerk
    {
        None, Rhythm, Assassin, Execute, Stagger, Sniper, Opener, Echo,
        Siphon, Prospector, Woodsman, Bountiful, Feast, Swimmer
    }
}
