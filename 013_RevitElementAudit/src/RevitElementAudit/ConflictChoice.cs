/*
 * Declares five choices with explicit integer values, so casts stay stable.
 */
namespace RevitElementAudit {

public enum ConflictChoice {
    Delete = 0,
    Take = 1,
    Refuse = 2,
    Proceed = 3,
    Ask = 4,
}

}
