/*
 * Declares the two job-process enums; each has one member whose Description gives its display
 * text.
 */
using System.ComponentModel;
using AlgoFoundation;

namespace AlgoStapl
{
    public enum JobBceProcessStaplPlayer
    {
        [Description("NoInUse")]
        NoInUse,
    }

    public enum JobProgVerifyProcessStaplPlayer
    {
        [Description("Execute STAPL File")]
        ProgrammingVerify
    }
}
