/*
 * Holds the project's Telegram handles and opens a Telegram address built from the bot handle
 * without its leading at-sign through the shell, ignoring any failure to launch it.
 */
using System;
using System.Diagnostics;

namespace Common
{
    public static class TelegramLinks
    {
        public const string Channel = "@alradex";
        public const string Bot = "@alradex_bot";
        public const string Chat = "@alradex_chat";
        public const string Line = "Telegram: @alradex";
        public static string Url => "https://t.me/" + Bot.TrimStart('@');

        public static void OpenTelegramLink()
        {
            try { Process.Start(new ProcessStartInfo { FileName = Url, UseShellExecute = true }); }
            catch { }
        }
    }
}
