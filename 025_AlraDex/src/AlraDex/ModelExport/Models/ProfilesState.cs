namespace AlraDex.ModelExport.Models
{
    /// <summary>
    /// State of the profile config coming out of Load.
    /// </summary>
    public enum ProfilesState
    {
        /// <summary>
        /// Ok is zero, so a default ProfilesState reads as Ok.
        /// </summary>
        Ok,
        FromBackup,
        Unreadable,
    }
}
