/*
 * Defines combinable bit flags; for example, Walls | Other gives 5.
 */
using System;

namespace AlraDex.Worksets.ViewModels {

[Flags]
public enum MoveKinds {
    None = 0,
    Walls = 1,
    Columns = 2,
    Other = 4
}

}
