// LevelTools' hidden text table (App/Cells reads its texts here). Its data is not in the repository:
// every getter that the built code calls is here and returns an empty string.
namespace Localization
{
    internal static partial class StringTable
    {
        public static string StoredText60() { return string.Empty; }
        public static string StoredText67() { return string.Empty; }
        public static string StoredText69() { return string.Empty; }
        public static string StoredText70() { return string.Empty; }
        public static string StoredText71() { return string.Empty; }
        public static string StoredText72() { return string.Empty; }
        public static string StoredText73() { return string.Empty; }
        public static string StoredText74() { return string.Empty; }
        public static string StoredText75() { return string.Empty; }
        public static string StoredText76() { return string.Empty; }
        public static string StoredText77() { return string.Empty; }
        public static string StoredText78() { return string.Empty; }
        public static string StoredText79() { return string.Empty; }
        public static string StoredText80() { return string.Empty; }
        public static string StoredText81() { return string.Empty; }
        public static string StoredText82() { return string.Empty; }
        public static string StoredText83() { return string.Empty; }
        public static string StoredText84() { return string.Empty; }
        public static string StoredText85() { return string.Empty; }
        public static string StoredText86() { return string.Empty; }
        public static string StoredText87() { return string.Empty; }
        public static string StoredText88() { return string.Empty; }
        public static string StoredText89() { return string.Empty; }
        public static string StoredText90() { return string.Empty; }
        public static string StoredText91() { return string.Empty; }
        public static string StoredText92() { return string.Empty; }
        public static string StoredText93() { return string.Empty; }
        public static string StoredText94() { return string.Empty; }
        public static string StoredText95() { return string.Empty; }
        public static string StoredText96() { return string.Empty; }
        public static string StoredText97() { return string.Empty; }
        public static string StoredText98() { return string.Empty; }
        public static string StoredText99() { return string.Empty; }
        public static string StoredText100() { return string.Empty; }
        public static string StoredText101() { return string.Empty; }
        public static string StoredText102() { return string.Empty; }
        public static string StoredText103() { return string.Empty; }
        public static string StoredText104() { return string.Empty; }
        public static string StoredText105() { return string.Empty; }
        public static string StoredText106() { return string.Empty; }
        public static string StoredText107() { return string.Empty; }
        public static string StoredText108() { return string.Empty; }
        public static string StoredText109() { return string.Empty; }
        public static string StoredText110() { return string.Empty; }
        public static string StoredText111() { return string.Empty; }
        public static string StoredText112() { return string.Empty; }
        public static string StoredText113() { return string.Empty; }
        public static string StoredText114() { return string.Empty; }
        public static string StoredText115() { return string.Empty; }
        public static string StoredText116() { return string.Empty; }
        public static string StoredText117() { return string.Empty; }
        public static string StoredText123() { return string.Empty; }
        public static string StoredText125() { return string.Empty; }
        public static string StoredText126() { return string.Empty; }
        public static string StoredText127() { return string.Empty; }
        public static string StoredText128() { return string.Empty; }
        public static string StoredText129() { return string.Empty; }
        public static string StoredText130() { return string.Empty; }
        public static string StoredText131() { return string.Empty; }
        public static string StoredText132() { return string.Empty; }
        public static string StoredText133() { return string.Empty; }
        public static string StoredText134() { return string.Empty; }
        public static string StoredText137() { return string.Empty; }
        public static string StoredText138() { return string.Empty; }
        public static string StoredText139() { return string.Empty; }
        public static string StoredText140() { return string.Empty; }
        public static string StoredText141() { return string.Empty; }
        public static string StoredText142() { return string.Empty; }
        public static string StoredText143() { return string.Empty; }
        public static string StoredText144() { return string.Empty; }
        public static string StoredText145() { return string.Empty; }
        public static string StoredText146() { return string.Empty; }
        public static string StoredText147() { return string.Empty; }
        public static string StoredText148() { return string.Empty; }
        public static string StoredText149() { return string.Empty; }
        public static string StoredText150() { return string.Empty; }
    }
}
