namespace AlraDex.ViewTools.Services
{
    // Короткие подписи, которые окно показывает под списками.
    public static class ListNotes
    {
        // Сколько строк удалено в модели и сколько снова в ней появилось; нули не показываются.
        public static string GoneAndBack(int removed, int restored)
        {
            // Each part brings its own leading ". ", so the result can be appended straight after
            // a sentence; with both counts at zero it is an empty string.
            return (removed > 0 ? ". Удалено в модели: " + removed : string.Empty)
                 + (restored > 0 ? ". Снова в модели: " + restored : string.Empty);
        }
    }
}
