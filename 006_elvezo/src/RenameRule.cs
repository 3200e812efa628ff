namespace elvezo
{
    /// <summary>
    /// Kind of a rename rule; RenameRulesManager casts each stored rule by this value.
    /// </summary>
    public enum RenameRule
    {
        None,
        Source,
        Strip,
        Case,
        Replace,
        FreeText,
        Number
    }

    /// <summary>
    /// What a strip rule removes from (its part of) the new value.
    /// </summary>
    public enum RemoveActionType
    {
        None,
        AllSpaces,
        DuplicateWords,
        DeCapAndReCap,
        NonAlphaNumeric,
        NonAsciiChars,
        NumbersOnly,
        TrimSpacesAtHeadTail,
        ClearText
    }

    /// <summary>
    /// Case change a case rule applies to the new value.
    /// </summary>
    public enum CaseActionType
    {
        None,
        DeCapAndReCap,
        CamelCase,
        UnCamelCase,
        MakeLowercase,
        MakeUppercase,
        MakeTitlecase
    }

    /// <summary>
    /// Which end of the new value a strip rule works on.
    /// </summary>
    public enum TrimActionType
    {
        None,
        FromHead,
        FromTail
    }
}
