/*
 * Holds what one tool run reports: how many elements were written, busy or repeated, and the text
 * of each failure.
 */
namespace ParamsCore;

using System.Collections.Generic;

// What applying a tool did: changed is how many elements were written, busy
// how many could not be.
public class ChangeCounts
{
  public int Changed;
  public int Busy;
  public int Repeats;
  // How many elements already had their target value and were left alone.
  public int Same;
  public List<string> Failures = new List<string>();
}
