using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using AlraDex.Core.Themes;
using AlraDex.Core.Views;
using Drawing = System.Drawing;

namespace AlraDex.Updater
{
    public partial class SettingsWindow : Window
    {
        // Варианты интервала проверки в минутах; сохранённое значение вне списка показывается ближайшим.
        private static readonly int[] Intervals = { 30, 60, 120, 240, 480 };

        // Показывается в поле пароля вместо сохранённого пароля; если его не трогали, сохраняется прежний.
        private const string PassSentinel = "••••••••";

        // Заголовок всех сообщений окна.
        private const string DialogTitle = "AlraDex: настройки обновлений";
        private const string LoadFailedText =
            "Файл настроек обновлений сейчас не читается: занят другой программой или нет прав на папку. Сохранить "
            + "изменения не получится, иначе они стёрли бы адрес, откуда приходят обновления. Закройте окно и "
            + "откройте настройки ещё раз через минуту.";

        private readonly string _proxyPassStored;
        private readonly bool _loaded;

        // Тёмная рамка окна через DWM.
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        public SettingsWindow()
        {
            // Готовит WPF-окружение до создания окна.
            Ui.EnsureReady();
            InitializeComponent();
            var cfg = UpdaterConfig.Load();

            EnabledBox.IsChecked = cfg.Enabled;
            IntervalBox.IsEnabled = cfg.Enabled;
            IntervalBox.SelectedIndex = NearestIntervalIndex(cfg.CheckMinutes);
            ChannelBox.SelectedIndex = string.Equals(cfg.Channel, "beta", StringComparison.OrdinalIgnoreCase) ? 1 : 0;

            // Stored proxy values: empty means system proxy, "none" means no proxy, anything else
            // is a manual address.
            var proxy = (cfg.Proxy ?? string.Empty).Trim();
            if (proxy.Length == 0) ProxyModeBox.SelectedIndex = 0;
            else if (proxy.Equals("none", StringComparison.OrdinalIgnoreCase)) ProxyModeBox.SelectedIndex = 1;
            else
            {
                ProxyModeBox.SelectedIndex = 2;
                ProxyAddrBox.Text = proxy;
            }
            ProxyUserBox.Text = cfg.ProxyUser;
            _proxyPassStored = cfg.ProxyPass;
            // The sentinel appears only when a password is stored; the real password never reaches
            // the field.
            if (!string.IsNullOrEmpty(cfg.ProxyPass)) ProxyPassBox.Password = PassSentinel;

            // Initial state without animation: the user should see the status the moment the window opens, not after 180 ms
            SetBetaWarning(ChannelBox.SelectedIndex == 1, animate: false);
            // Both sections start in their final state: hidden ones at height 0, visible ones
            // auto-sized.
            Reveal(ProxyHost, ProxyCard, ProxyModeBox.SelectedIndex == 2, animate: false);

            // С этого места обработчики реагируют на смену выбора.
            _loaded = true;

            // Настройки не прочитались: предупреждаем, когда окно уже отрисовано.
            if (cfg.LoadFailed)
                ContentRendered += (s, e) => TelretiaDialog.Message(this, LoadFailedText, DialogTitle);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Тёмная рамка под тёмную тему хоста (атрибут DWM 20), до первого кадра.
            try
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                int dark = ThemeManager.IsDark ? 1 : 0;
                DwmSetWindowAttribute(hwnd, 20, ref dark, sizeof(int));
            }
            catch { /* без рамки окно всё равно правильное */ }
        }

        // Индекс ближайшего варианта интервала; при равном расстоянии берётся меньший.
        internal static int NearestIntervalIndex(int minutes)
        {
            // Strict less-than keeps the lower option on ties. Examples: 90 gives 60, 1000 gives
            // 480, 0 gives 30.
            int best = 0;
            for (int i = 1; i < Intervals.Length; i++)
                if (Math.Abs(Intervals[i] - minutes) < Math.Abs(Intervals[best] - minutes)) best = i;
            return best;
        }

        // ——— включение и параметры обновлений

        private void EnabledBox_Toggled(object sender, RoutedEventArgs e)
        {
            // The null check covers the event arriving before IntervalBox is assigned during
            // InitializeComponent.
            if (IntervalBox != null) IntervalBox.IsEnabled = EnabledBox.IsChecked == true;
        }

        private void ChannelBox_Changed(object sender, SelectionChangedEventArgs e)
        {
            // _loaded stops the selections made in the constructor from starting animations; the
            // constructor applies that state itself.
            if (_loaded) SetBetaWarning(ChannelBox.SelectedIndex == 1, animate: true);
        }

        // --- прокси

        private void ProxyModeBox_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_loaded) Reveal(ProxyHost, ProxyCard, ProxyModeBox.SelectedIndex == 2, animate: true);
        }

        private void SetBetaWarning(bool show, bool animate) => Reveal(BetaHost, BetaWarn, show, animate);

        private void Reveal(Grid host, FrameworkElement card, bool show, bool animate)
        {
            // Без анимации, если она не нужна или отключена в системе.
            if (!animate || !SystemParameters.ClientAreaAnimation)
            {
                // Снимаем прежние анимации, иначе они продолжают держать Height и Opacity.
                host.BeginAnimation(FrameworkElement.HeightProperty, null);
                card.BeginAnimation(OpacityProperty, null);
                host.Height = show ? double.NaN : 0d; // NaN returns to auto-size
                card.Opacity = show ? 1 : 0;
                return;
            }

            // Before first layout ActualWidth is 0, so a fixed width is used to measure the card.
            var width = host.ActualWidth > 0 ? host.ActualWidth : 360;
            // Меряем карточку, чтобы анимировать высоту до её желаемого размера.
            card.Measure(new Size(width, double.PositiveInfinity));
            var target = show ? card.DesiredSize.Height : 0d;
            // A NaN Height means auto, so the animation starts from the rendered height; an
            // interrupted animation continues from its current value.
            var from = double.IsNaN(host.Height) ? host.ActualHeight : host.Height;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var h = new DoubleAnimation(from, target, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease };

            // The animation must be removed first, otherwise it keeps holding Height. NaN then
            // restores auto-size so later content changes still resize the host.
            h.Completed += (s, e) =>
            {
                host.BeginAnimation(FrameworkElement.HeightProperty, null);
                host.Height = show ? double.NaN : 0d; // после анимации снова автоматическая высота или 0
            };
            host.BeginAnimation(FrameworkElement.HeightProperty, h);
            card.BeginAnimation(OpacityProperty,
                new DoubleAnimation(show ? 1 : 0, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease });
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Ручной адрес прокси проверяем до записи.
            string customProxy = null;
            string proxyLine;
            if (ProxyModeBox.SelectedIndex == 2)
            {
                var addr = ProxyAddrBox.Text.Trim();
                string why = null;
                if (addr.Length == 0)
                {
                    why = "Укажите адрес прокси (например proxy.local:3128) или выберите другой режим.";
                }
                else if (addr.Contains("@"))
                {
                    why = "Логин и пароль прокси впишите в поля ниже, а в адресе оставьте только сервер и порт, например proxy.local:3128.";
                }
                else
                {
                    try { new Uri(addr.Contains("://") ? addr : "http://" + addr); }
                    catch { why = "Адрес прокси не разобран: «" + addr + "». Нужен вид proxy.local:3128."; }
                }
                if (why != null)
                {
                    TelretiaDialog.Message(this, why, DialogTitle);
                    return;
                }
                customProxy = addr;
                proxyLine = "адрес " + Feed.SafeUrl(addr);
            }
            else proxyLine = ProxyModeBox.SelectedIndex == 1 ? "нет" : "системный";

            // Перечитываем настройки прямо перед записью и меняем в них только поля этого окна.
            var cfg = UpdaterConfig.Load();
            if (cfg.LoadFailed)
            {
                // Настройки не прочитались — не сохраняем, иначе пропал бы адрес раздачи.
                TelretiaDialog.Message(this, LoadFailedText, DialogTitle);
                return;
            }

            cfg.Enabled = EnabledBox.IsChecked == true;
            // Math.Max guards against SelectedIndex -1 when nothing is selected.
            cfg.CheckMinutes = Intervals[Math.Max(0, IntervalBox.SelectedIndex)];
            cfg.Channel = ChannelBox.SelectedIndex == 1 ? "beta" : "stable";

            // Пароль: если в поле остались точки, сохраняется прежний; введённый шифруется.
            // Без логина пароль не хранится.
            if (customProxy != null)
            {
                cfg.Proxy = customProxy;
                cfg.ProxyUser = ProxyUserBox.Text.Trim();
                var typed = ProxyPassBox.Password;
                // Example: with a stored password and the field still showing the sentinel, the
                // stored encrypted value is reused without encrypting it again.
                cfg.ProxyPass = cfg.ProxyUser.Length == 0 ? string.Empty
                    : (typed == PassSentinel ? _proxyPassStored : Proxy.Protect(typed));
            }
            else
            {
                // Leaving manual mode drops the login and password along with the address.
                cfg.Proxy = ProxyModeBox.SelectedIndex == 1 ? "none" : string.Empty;
                cfg.ProxyUser = string.Empty;
                cfg.ProxyPass = string.Empty;
            }

            if (!cfg.Save())
            {
                // Окно не закрываем молча, когда запись не вышла.
                TelretiaDialog.Message(this,
                    "Настройки не записались: файл занят другой программой или нет прав на папку. Попробуйте сохранить ещё раз.",
                    DialogTitle);
                return;
            }

            Log.Info("настройки сохранены: автообновление " + (cfg.Enabled ? "включено" : "отключено")
                + ", интервал " + cfg.CheckMinutes + " мин, канал " + cfg.Channel + ", прокси " + proxyLine);
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
