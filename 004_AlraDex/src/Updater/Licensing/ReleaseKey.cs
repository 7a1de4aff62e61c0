namespace AlraDex.Licensing
{
    /// <summary>
    /// Открытые ключи подписи выпусков. Их вписывает сборка выпуска (dist\New-SigningKey.ps1); в этом
    /// репозитории ключа нет, поэтому апдейтер отвергает любой манифест.
    /// </summary>
    internal static class ReleaseKey
    {
        public static readonly string PublicKeyHex = string.Empty;
        public static readonly string PreviousPublicKeyHex = string.Empty;

        public static bool IsConfigured { get { return PublicKeyHex.Length > 0; } }
    }
}
