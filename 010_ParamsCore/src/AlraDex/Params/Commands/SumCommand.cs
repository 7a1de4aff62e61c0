/*
 * Four ribbon commands that differ only in the FillMode they hand to the shared window; the
 * attributes give each one manual transactions and manual regeneration.
 */
using Autodesk.Revit.Attributes;
using ParamsCore;

namespace AlraDex.Params.Commands;

/// <summary>
/// With manual transaction mode Revit opens no transaction around the command, so any changes need
/// their own transactions.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class SumCommand : ParamsCommandBase
{
    protected override FillMode Tool => FillMode.Sum;
}

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class CopyValuesCommand : ParamsCommandBase
{
    protected override FillMode Tool => FillMode.Copy;
}

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class ReplaceCommand : ParamsCommandBase
{
    protected override FillMode Tool => FillMode.Replace;
}

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class NumberingCommand : ParamsCommandBase
{
    protected override FillMode Tool => FillMode.Numbering;
}
