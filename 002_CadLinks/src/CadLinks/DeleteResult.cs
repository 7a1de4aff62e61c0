/*
 * Mutable outcome of a delete: defaults to success with an empty busy list.
 */
using System.Collections.Generic;

namespace CadLinks;

public class DeleteResult
{
	public string Reason;

	public int Deleted;

	public bool Ok = true;

	public List<string> Busy = new List<string>();
}
