/*
 * Flag values for log categories, each a separate bit so they can be combined; every value has an
 * e-prefixed twin with the same bit, so Error|Warning equals 3.
 */
using System;
using System.Diagnostics;

namespace MineRia
{
    /// <summary>
    /// Typesafe enumeration of things to log in the error/event log
    /// </summary>
    [Flags]
    public enum ErrorLogType
    {
        eNone = 0x0,
        eError = 0x1,
        eWarning = 0x2,
        eDebug = 0x4,
        eInfo = 0x8,
        ePerformance = 0x10,
        eException = 0x20,
        None = 0x0,
        Error = 0x1,
        Warning = 0x2,
        Debug = 0x4,
        Info = 0x8,
        Performance = 0x10,
        Exception =0x20
    }
}
