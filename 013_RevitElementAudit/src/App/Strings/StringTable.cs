// The worksets' hidden text table (App.Strings, as 025's, whose getters have other names). Its data is
// not in the repository: every getter that the built code calls is here and returns an empty string.
namespace App.Strings
{
    internal partial class StringTable
    {
        public static string StringValue32() { return string.Empty; }
        public static string StringValue51() { return string.Empty; }
        public static string StringValue52() { return string.Empty; }
        public static string StringValue81() { return string.Empty; }
        public static string StringValue82() { return string.Empty; }
        public static string StringValue83() { return string.Empty; }
        public static string StringValue99() { return string.Empty; }
        public static string StringValue102() { return string.Empty; }
        public static string StringValue108() { return string.Empty; }
        public static string StringValue109() { return string.Empty; }
        public static string StringValue110() { return string.Empty; }
        public static string StringValue111() { return string.Empty; }
        public static string StringValue112() { return string.Empty; }
        public static string StringValue113() { return string.Empty; }
        public static string StringValue114() { return string.Empty; }
        public static string StringValue115() { return string.Empty; }
        public static string StringValue116() { return string.Empty; }
        public static string StringValue117() { return string.Empty; }
        public static string StringValue133() { return string.Empty; }
        public static string StringValue170() { return string.Empty; }
        public static string StringValue171() { return string.Empty; }
        public static string StringValue172() { return string.Empty; }
        public static string StringValue173() { return string.Empty; }
        public static string StringValue174() { return string.Empty; }
        public static string StringValue175() { return string.Empty; }
        public static string StringValue176() { return string.Empty; }
        public static string StringValue177() { return string.Empty; }
        public static string StringValue178() { return string.Empty; }
        public static string StringValue179() { return string.Empty; }
        public static string StringValue180() { return string.Empty; }
        public static string StringValue181() { return string.Empty; }
        public static string StringValue182() { return string.Empty; }
        public static string StringValue183() { return string.Empty; }
        public static string StringValue184() { return string.Empty; }
        public static string StringValue185() { return string.Empty; }
        public static string StringValue186() { return string.Empty; }
        public static string StringValue187() { return string.Empty; }
    }
}
