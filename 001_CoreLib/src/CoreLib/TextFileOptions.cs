/*
 * These are bit flags, so Comments and LogID combine: Comments | LogID equals 3, and None is 0.
 */
namespace CoreLib
{
    using System;

    [Flags]
    public enum TextFileOptions
    {
        None = 0,
        Comments = 1,
        LogID = 2
    }
}
