namespace AlraDex.Updater
{
    using System;
    using System.Net;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Настройки прокси для сетевых запросов.
    ///
    /// Схема переопределения: пусто в <c>updater.config</c> (прокси и логин)
    /// = ставим настройки прокси ОС (реестр IE); непусто = указанный прокси жёстко, с его
    /// логином/паролем; <c>none</c> = без прокси, напрямик. Пароль в конфиге — DPAPI(CurrentUser),
    /// префикс <c>dpapi:</c>.
    /// </summary>
    internal static class Proxy
    {
        /// <summary>Спец-значение Proxy: без прокси, напрямик.</summary>
        public const string None = "none";

        /// <summary>
        /// Собрать <see cref="IWebProxy"/> по конфигу. <c>null</c> = без прокси (<c>none</c>),
        /// системный (ОС) — пусто; иначе свой WebProxy (полный адрес можно ввести как есть
        /// либо со схемой; без схемы → http://).
        /// </summary>
        public static IWebProxy Resolve(UpdaterConfig cfg)
        {
            // "none" is checked before the empty test, so " NONE " with spaces or any casing also
            // turns the proxy off.
            string p = (cfg.Proxy ?? string.Empty).Trim();
            if (p.Equals(None, StringComparison.OrdinalIgnoreCase)) {
                return null;
            }
            if (p.Length == 0) {
                return SystemProxy();
            }
            WebProxy wp = new WebProxy(new Uri(p.Contains("://") ? p : "http://" + p));
            if (!string.IsNullOrEmpty(cfg.ProxyUser)) {
                // Only the user name decides between explicit and Windows credentials; a user with
                // an empty or undecryptable password still sends that user with an empty password.
                wp.Credentials = new NetworkCredential(cfg.ProxyUser, Unprotect(cfg.ProxyPass));
            } else {
                wp.Credentials = CredentialCache.DefaultCredentials;
            }
            return wp;
        }

        /// <summary>Прокси ОС (реестр), с Windows-логином, который ОС авторизует сам.</summary>
        public static IWebProxy SystemProxy()
        {
            IWebProxy s = WebRequest.GetSystemWebProxy();
            s.Credentials = CredentialCache.DefaultCredentials;
            return s;
        }

        /// <summary>
        /// «Подпись» настроек прокси для детектора «конфиг изменился»: меняется только при
        /// изменении прокси, логина или пароля, а не из-за пересохранения конфига.
        /// </summary>
        public static string Signature(UpdaterConfig cfg)
        {
            // The stored password goes in as is, still encrypted, so a second Protect of the same
            // password gives different ciphertext and changes the signature.
            return (cfg.Proxy ?? string.Empty) + "|" + (cfg.ProxyUser ?? string.Empty) +
                   "|" + (cfg.ProxyPass ?? string.Empty);
        }

        /// <summary>Запечатать секрет для updater.config (DPAPI, привязка к пользователю Windows).</summary>
        public static string Protect(string plain)
        {
            if (string.IsNullOrEmpty(plain)) {
                return string.Empty;
            }
            // CurrentUser scope means only the same Windows user can decrypt; with another account
            // Unprotect takes its logged fallback.
            byte[] cipher = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser);
            return "dpapi:" + Convert.ToBase64String(cipher);
        }

        /// <summary>
        /// Распечатать секрет из updater.config. Строка без префикса <c>dpapi:</c> — старый формат
        /// (пароль «как есть»): отдаётся без изменений. На конфиге с другой машины/пользователя
        /// (DPAPI привязан к пользователю Windows) — пустая строка плюс предупреждение в журнал:
        /// лучше без пароля, чем падение всей сети за прокси.
        /// </summary>
        public static string Unprotect(string stored)
        {
            if (string.IsNullOrEmpty(stored)) {
                return string.Empty;
            }
            // The prefix check ignores case, yet Protect always writes it in lower case.
            if (!stored.StartsWith("dpapi:", StringComparison.OrdinalIgnoreCase)) {
                return stored;
            }
            try {
                byte[] cipher = Convert.FromBase64String(stored.Substring("dpapi:".Length));
                return Encoding.UTF8.GetString(
                    ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser));
            } catch (Exception e) {
                Log.Warn("пароль прокси не расшифровался (конфиг с другой машины?), иду без него: " + e.Message);
                return string.Empty;
            }
        }
    }
}
