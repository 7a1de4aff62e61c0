/*
 * Plain data holder with three public string fields, each starting empty rather than null.
 */
namespace AlraDex.Core.Licensing
{
    public class Seat
    {
        public string Name = string.Empty;
        public string FirstSeen = string.Empty;
        public string LastSeen = string.Empty;
    }
}
