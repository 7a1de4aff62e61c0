namespace AlraDex.Openings.Models
{
    /// <summary>
    /// One crossing of a route with a structure: App.Model's OpeningData under the name the
    /// Openings window uses (its shape is App.Model.ProfileShape).
    /// </summary>
    public class OpeningCandidate : App.Model.OpeningData
    {
    }
}
