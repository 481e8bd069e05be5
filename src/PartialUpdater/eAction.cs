/*
 * Serializable enum listing three actions: copy, delete and replace.
 */
using System;

namespace ZenlaRen.PartialUpdater
{
    [Serializable]
    public enum eAction
    {
        Copy,
        Delete,
        Replace
    }
}
