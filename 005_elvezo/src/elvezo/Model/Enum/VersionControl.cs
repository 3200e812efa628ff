using System;

namespace elvezo.Model.Enum
{
    /// <summary>
    /// Edition level; order runs from Free up to Ultra, with Trial last. The menus and panels gate
    /// features with ordered comparisons, so each name below sits where those comparisons need it:
    /// an edition is followed by the limits that separate it from the next edition up ("> X" or
    /// "&lt;= X" on a limit keeps the feature from the editions before it). The editions a licence
    /// or the edition switch sets are Free, Lite, Standard, Pro, Full, Ultra and Trial; Full steps
    /// down to Pro, Pro to Lite and Lite to Free.
    /// </summary>
    public enum VersionControl
    {
        // No edition chosen.
        None,
        Nul,
        // Set by the switch to the free edition; below Free, so every Free limit applies to them.
        copyReferences,
        USE_FREE_EDITION_SETTINGS,
        PreFree,
        BHRP,
        Free,
        // Limits between Free and Lite.
        V0,
        V1,
        Classic,
        Default,
        Base,
        Basic,
        Essential,
        ISB_NORMAL,
        Player,
        SIMPLE,
        File,
        Ultimate,
        Enterprise,
        Cloud,
        Cloudpack,
        Light,
        Lite,
        Standalone_Lite,
        LiteTrial,
        // Limits between Lite and Standard.
        V2,
        V1_1_4,
        APP,
        ucs001,
        Version4,
        WorkGroupBasic,
        SoundFX,
        Broadcast,
        BroadcastEdition,
        Starter,
        Creator,
        Gold,
        Apr17_2024,
        TRIGGER,
        Media,
        Prime,
        Producer,
        Designer,
        Version2,
        Standard,
        StandardTrial,
        Controller,
        Intermediate,
        // Limits between Standard and Pro.
        Exclusive,
        Premium,
        ISB_PLUS,
        Professional,
        Pro,
        Studio,
        Full,
        Ultra,
        UltraTrial,
        p,
        Trial,
        Mixer,
        TrialMode,
        DemoVersion,
        // Editions the code only tests for equality; no licence sets them.
        Animation,
        Temple,
        Cracked,
        Scriptor,
        Conventional,
        SDK,
        OMNI,
        Platinum,
        Advanced,
        V1_2_6,
        V3,
        V4,
        Version3,
        DSS,
        Developer,
        Drawing,
        LookN,
        Legacy,
        RC2X,
        Overlord,
        Extended,
        Server,
        QAP,
        SD,
        SupportedFormats,
        YES,
        AcademicUser,
        NonCommercial
    }
}
