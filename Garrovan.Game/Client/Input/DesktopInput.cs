/*
 * Declares the enums for desktop input: input contexts, per-context actions, game binding actions
 * and two binding categories.
 */
using System;
using UnityEngine;

namespace Garrovan.Game.Client.Input
{
    public enum DesktopInputContext
    {
        LoginRegister, Gameplay, Menu, Settings, Console
    }

    public enum DesktopContextAction
    {
        Cancel, NextControl, PreviousControl, Submit, ToggleConsole, HoldDiagnostics
    }

    public enum GameBindingAction
    {
        MoveForward, MoveBackward, MoveLeft, MoveRight, Jump, Sprint,
        Chat, Inventory, Party, Pause, Console, ToggleView
    }

    public enum GameBindingCategory { Movement, Interface }
}
