/*
 * Declares a three-value state enum with fixed integer values.
 */
namespace App.Returns
{
    public enum ReturnState
    {
        /// <summary>
        /// Zero, so unset fields of this type read as None.
        /// </summary>
        None = 0,
        Lost = 1,
        Back = 2,
    }
}
