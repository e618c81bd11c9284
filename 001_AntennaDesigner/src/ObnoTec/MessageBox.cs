namespace ObnoTec;

/// <summary>The buttons a message dialog offers.</summary>
internal enum MsgButtons
{
    OK,
    OKCancel,
    YesNo,
    YesNoCancel,
}

/// <summary>The icon shown beside the message.</summary>
internal enum MsgIcon
{
    None,
    Info,
    Warning,
    Error,
    Question,
}

/// <summary>The button the user chose.</summary>
internal enum MsgResult
{
    /// <summary>
    /// None comes first, so it is the value of default(MsgResult) and of any unset result.
    /// </summary>
    None,
    OK,
    Cancel,
    Yes,
    No,
}
