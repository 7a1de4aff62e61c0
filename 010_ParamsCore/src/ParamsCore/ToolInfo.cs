/*
 * Keeps a fixed table of the display texts for each tool and looks them up by FillMode.
 */
namespace ParamsCore;

using System;
using Strings;

// The texts of every tool: its button, title, tooltip and description.
public class ToolInfo
{
  public const string InstanceOnly = "Работает с параметрами экземпляра, параметры типа здесь не видны.";

  public FillMode Tool;
  public string ButtonText;
  public string Title;
  public string ToolTip;
  public string LongDescription;

  // The texts of the tool, or of the first one when the tool is not listed.
  public static ToolInfo FindByTool(FillMode tool)
  {
    foreach (var info in All)
    {
      if (info.Tool == tool) return info;
    }
    // A tool that is not in the table falls back to the Sum entry, because All[0] is the fallback.
    // This needs All to be non-empty.
    return All[0];
  }

  /// <summary>
  /// Order matters here. The first entry is the fallback, and if a tool were listed twice the first
  /// match would win.
  /// </summary>
  public static readonly ToolInfo[] All = new ToolInfo[]
  {
    new ToolInfo { Tool = FillMode.Sum, ButtonText = StringPool.GetString184(), Title = StringPool.GetString185(), ToolTip = StringPool.GetString186(), LongDescription = StringPool.GetString187() },
    new ToolInfo { Tool = FillMode.Copy, ButtonText = StringPool.GetString188(), Title = StringPool.GetString189(), ToolTip = StringPool.GetString190(), LongDescription = StringPool.GetString191() },
    new ToolInfo { Tool = FillMode.Replace, ButtonText = StringPool.GetString192(), Title = StringPool.GetString193(), ToolTip = StringPool.GetString194(), LongDescription = StringPool.GetString195() },
    new ToolInfo { Tool = FillMode.Numbering, ButtonText = StringPool.GetString196(), Title = StringPool.GetString197(), ToolTip = StringPool.GetString198(), LongDescription = StringPool.GetString199() },
  };
}
