using System;
using App.Strings;

namespace App.Markers
{
    /// <summary>
    /// Messages shown when a guard stops a button. Kept out of the event handlers, so a
    /// message runs over many lines without stretching them.
    /// </summary>
    public static class MessageFormatter
    {
        public static string ComposeMessage(string fileName, string openName, string description)
        {
            // Trailing dots are stripped before the closing text is added. A blank description
            // drops this part.
            string described = string.IsNullOrWhiteSpace(description) ? string.Empty : StringTable.GetText132() + description.Trim().TrimEnd(new[] { '.' }) + StringTable.GetText133();
            string opened = StringTable.GetText134() + (openName ?? string.Empty) + StringTable.GetText135();
            // A blank file name picks the wording without a file.
            return !string.IsNullOrWhiteSpace(fileName)
                ? StringTable.GetText136() + fileName + StringTable.GetText93() + described + StringTable.GetText89() + opened + StringTable.GetText137()
                : StringTable.GetText138() + described + StringTable.GetText89() + opened + StringTable.GetText139();
        }

        public static string FormatTitle(string description)
        {
            return StringTable.GetText140() +
                   (string.IsNullOrWhiteSpace(description) ? string.Empty : StringTable.GetText132() + description.Trim().TrimEnd(new[] { '.' }) + StringTable.GetText133()) +
                   StringTable.GetText141();
        }
    }
}
