/*
 * Binds a command to callbacks that run when its shortcut keys are set or released.
 */
using System;
using Lormevia.Common;

namespace IxnoLor
{
    internal interface IShortcutMacro
    {
        Command Command { get; }

        Action<ExcelKeys> OnKeysSet { get; }
        Action<ExcelKeys> OnKeysReleased { get; }
    }
}
