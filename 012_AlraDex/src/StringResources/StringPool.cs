// The hidden string table `StringResources.StringPool` (part 012): its data and decoder are not in the repo.
// Nothing is decoded: each getter that the built files call returns an empty string.
namespace StringResources
{
    internal static class StringPool
    {
        public static string GetString34() => string.Empty;
        public static string GetString36() => string.Empty;
        public static string GetString63() => string.Empty;
        public static string GetString65() => string.Empty;
        public static string GetString67() => string.Empty;
        public static string GetString69() => string.Empty;
        public static string GetString71() => string.Empty;
        public static string GetString72() => string.Empty;
        public static string GetString76() => string.Empty;
        public static string GetString77() => string.Empty;
        public static string GetString124() => string.Empty;
        public static string GetString144() => string.Empty;
        public static string GetString156() => string.Empty;
        public static string GetString205() => string.Empty;
        public static string GetString206() => string.Empty;
        public static string GetString222() => string.Empty;
        public static string GetString223() => string.Empty;
        public static string GetString224() => string.Empty;
        public static string GetString257() => string.Empty;
        public static string GetString260() => string.Empty;
        public static string GetString289() => string.Empty;
        public static string GetString290() => string.Empty;
        public static string GetString291() => string.Empty;
        public static string GetString292() => string.Empty;
        public static string GetString293() => string.Empty;
        public static string GetString294() => string.Empty;
        public static string GetString295() => string.Empty;
        public static string GetString296() => string.Empty;
        public static string GetString297() => string.Empty;
        public static string GetString298() => string.Empty;
        public static string GetString299() => string.Empty;
        public static string GetString300() => string.Empty;
        public static string GetString301() => string.Empty;
        public static string GetString302() => string.Empty;
        public static string GetString303() => string.Empty;
        public static string GetString305() => string.Empty;
        public static string GetString306() => string.Empty;
        public static string GetString307() => string.Empty;
        public static string GetString308() => string.Empty;
        public static string GetString309() => string.Empty;
        public static string GetString310() => string.Empty;
        public static string GetString311() => string.Empty;
        public static string GetString312() => string.Empty;
        public static string GetString356() => string.Empty;
        public static string GetString358() => string.Empty;
        public static string GetString359() => string.Empty;
        public static string GetString360() => string.Empty;
        public static string GetString361() => string.Empty;
        public static string GetString362() => string.Empty;
        public static string GetString378() => string.Empty;
        public static string GetString379() => string.Empty;
        public static string GetString380() => string.Empty;
        public static string GetString381() => string.Empty;
        public static string GetString382() => string.Empty;
        public static string GetString383() => string.Empty;
        public static string GetString384() => string.Empty;
        public static string GetString385() => string.Empty;
        public static string GetString386() => string.Empty;
        public static string GetString387() => string.Empty;
        public static string GetString388() => string.Empty;
        public static string GetString389() => string.Empty;
        public static string GetString390() => string.Empty;
        public static string GetString391() => string.Empty;
        public static string GetString392() => string.Empty;
        public static string GetString393() => string.Empty;
        public static string GetString394() => string.Empty;
        public static string GetString395() => string.Empty;
        public static string GetString396() => string.Empty;
        public static string GetString397() => string.Empty;
        public static string GetString398() => string.Empty;
        public static string GetString399() => string.Empty;
        public static string GetString400() => string.Empty;
        public static string GetString401() => string.Empty;
        public static string GetString402() => string.Empty;
        public static string GetString403() => string.Empty;
        public static string GetString404() => string.Empty;
        public static string GetString405() => string.Empty;
        public static string GetString416() => string.Empty;
        public static string GetString417() => string.Empty;
        public static string GetString434() => string.Empty;
    }
}
