/*
 * Exposes the core RevitCommand under this namespace, passing both delegates through unchanged.
 */
namespace CadLinks;

public class RelayCommand : global::AlraDex.Core.Views.RevitCommand
{
	public RelayCommand(global::System.Action<object> execute, global::System.Predicate<object> canExecute = null)
		: base(execute, canExecute)
	{
	}
}
