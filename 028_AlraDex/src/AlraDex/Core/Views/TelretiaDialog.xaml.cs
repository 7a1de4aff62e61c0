/*
 * Shows a modal message or yes/no question window and hands back the choice through static
 * helpers. Each helper goes through Build, which creates the window, attaches an owner through
 * AttachOwner, copies an icon, fills the title and text and picks the button set. The caller then
 * shows it with ShowDialog and reads the private result and the checkbox state after it closes.
 * The button handlers are the only writers of that result. OnTop reads the native extended window
 * style, so a dialog owned by an always-on-top window is put on top as well.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using AlraDex.Core.Themes;

namespace AlraDex.Core.Views
{
    /// <summary>Диалог сообщений и вопросов в общем оформлении.</summary>
    public partial class TelretiaDialog : Window
    {
        /// <summary>
        /// Set only by the button handlers. If the window is closed without pressing a button it
        /// stays false, so Confirm and ConfirmRemember then return false.
        /// </summary>
        private bool _result;

        /// <summary>Запасной владелец диалога, когда подходящее окно не передано. Может вернуть null.</summary>
        public static Func<Window> DefaultOwner;

        /// <summary>Запасной владелец по handle окна, когда нет WPF-окна-владельца.</summary>
        public static Func<IntPtr> DefaultOwnerHandle;

        /// <summary>Значок диалога, когда у владельца его нет.</summary>
        public static Func<ImageSource> DefaultIcon;

        /// <summary>Прикрепить диалог к владельцу: сначала к переданному окну, затем к запасному владельцу, затем к
        /// запасному handle. Признак «поверх всех» берётся у владельца. Нет владельца — по центру экрана поверх
        /// всех.</summary>
        public static void AttachOwner(Window dialog, Window owner)
        {
            if (dialog == null)
                return;
            // A passed window counts only if it is loaded and is not the dialog itself. Otherwise
            // the fallbacks are tried in turn.
            Window useOwner = owner != null && owner.IsLoaded && !ReferenceEquals(owner, dialog) ? owner : null;
            if (useOwner == null && DefaultOwner != null)
            {
                // An exception from the DefaultOwner delegate is swallowed, so the chain moves on
                // to the handle fallback.
                try
                {
                    Window fallback = DefaultOwner();
                    if (fallback != null && fallback.IsLoaded && !ReferenceEquals(fallback, dialog))
                        useOwner = fallback;
                }
                catch { }
            }
            if (useOwner != null)
            {
                dialog.Owner = useOwner;
                // Topmost is taken from either the WPF property or the native WS_EX_TOPMOST bit,
                // because the owner can be on top through either one.
                dialog.Topmost = useOwner.Topmost || OnTop.Of(useOwner);
                return;
            }
            IntPtr ownerHandle = IntPtr.Zero;
            if (DefaultOwnerHandle != null)
            {
                try { ownerHandle = DefaultOwnerHandle(); }
                catch { ownerHandle = IntPtr.Zero; }
            }
            if (ownerHandle != IntPtr.Zero)
            {
                // Setting the native owner can throw. The handle is then reset to zero, so the
                // code falls through to the centred, topmost case.
                try { new WindowInteropHelper(dialog).Owner = ownerHandle; }
                catch { ownerHandle = IntPtr.Zero; }
            }
            if (ownerHandle != IntPtr.Zero)
            {
                dialog.Topmost = OnTop.Of(ownerHandle);
                return;
            }
            // Reached only when neither a WPF window nor a native handle could be attached as
            // owner.
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dialog.Topmost = true;
        }

        /// <summary>Состояние галочки на момент ответа.</summary>
        public bool Remember { get; private set; }

        private TelretiaDialog()
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            MergeControls();
        }

        /// <summary>Общие стили элементов (Themes/Controls.xaml) подключаются к ресурсам окна.</summary>
        private void MergeControls()
        {
            try
            {
                // The pack URI is built from this assembly's own name: an assembly named X gives
                // "/X;component/Themes/Controls.xaml". Any load or cast failure leaves the window
                // with only its own resources.
                string asm = typeof(TelretiaDialog).Assembly.GetName().Name;
                ResourceDictionary dict = (ResourceDictionary)Application.LoadComponent(
                    new Uri("/" + asm + ";component/Themes/Controls.xaml", UriKind.Relative));
                Resources.MergedDictionaries.Add(dict);
            }
            catch { }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The title bar is styled here because the native window handle exists only from this
            // point on.
            ThemeManager.TitleBar(this);
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // OK sets true but leaves Remember untouched. The checkbox is read only by Yes and No.
            _result = true;
            Close();
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            _result = true;
            // Remember is captured only on Yes and No, so closing the window any other way leaves
            // it false.
            Remember = RememberCheck.IsChecked == true;
            Close();
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            _result = false;
            Remember = RememberCheck.IsChecked == true;
            Close();
        }

        /// <summary>Проверка стиля WS_EX_TOPMOST у окна.</summary>
        private static class OnTop
        {
            /// <summary>
            /// GWL_EXSTYLE, the index GetWindowLong uses to read the extended style.
            /// </summary>
            private const int ExStyleIndex = -20;
            private const int TopmostBit = 0x00000008;

            [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
            private static extern int GetWindowLong(IntPtr hwnd, int index);

            /// <summary>Окно уже выставлено поверх всех. Нет надёжного handle'а — false.</summary>
            public static bool Of(Window window)
            {
                // Handle is zero before the window has a native window, and the IntPtr overload
                // turns zero into false.
                try { return Of(new WindowInteropHelper(window).Handle); }
                catch { return false; }
            }

            public static bool Of(IntPtr hwnd)
            {
                if (hwnd == IntPtr.Zero)
                    return false;
                try { return (GetWindowLong(hwnd, ExStyleIndex) & TopmostBit) != 0; }
                catch { return false; }
            }
        }

        /// <summary>Сообщение без выбора.</summary>
        public static void Message(Window owner, string message, string title = "AlraDex")
        {
            Build(owner, title, message, yesNo: false, rememberText: null).ShowDialog();
        }

        /// <summary>Сообщение с картинкой.</summary>
        public static void Message(Window owner, string message, string title, UIElement picture)
        {
            TelretiaDialog dialog = Build(owner, title, message, yesNo: false, rememberText: null);
            if (picture != null)
            {
                // The picture goes into PictureBox, which is shown only here. A null picture gives
                // a plain message.
                dialog.PictureBox.Child = picture;
                dialog.PictureBox.Visibility = Visibility.Visible;
            }
            dialog.ShowDialog();
        }

        /// <summary>Вопрос Да / Нет; true — Да.</summary>
        public static bool Confirm(Window owner, string message, string title = "AlraDex")
        {
            TelretiaDialog dialog = Build(owner, title, message, yesNo: true, rememberText: null);
            dialog.ShowDialog();
            // Read after ShowDialog returns, so it reflects the button that closed the window.
            return dialog._result;
        }

        /// <summary>Вопрос Да/Нет с галочкой.</summary>
        public static bool ConfirmRemember(Window owner, string message, string rememberText, out bool remember,
            string title = "AlraDex")
        {
            return ConfirmRemember(owner, message, rememberText, out remember, title, null, null);
        }

        /// <summary>Вопрос Да/Нет с галочкой и своими подписями кнопок. Пустая подпись оставляет стандартную.</summary>
        public static bool ConfirmRemember(Window owner, string message, string rememberText, out bool remember,
            string title, string yesText, string noText)
        {
            TelretiaDialog dialog = Build(owner, title, message, yesNo: true, rememberText: rememberText);
            // Null or empty captions keep the XAML defaults, which is why the shorter overload
            // passes null for both.
            if (!string.IsNullOrEmpty(yesText))
                dialog.YesButton.Content = yesText;
            if (!string.IsNullOrEmpty(noText))
                dialog.NoButton.Content = noText;
            dialog.ShowDialog();
            // This is true only if Yes or No was pressed while the box was checked.
            remember = dialog.Remember;
            return dialog._result;
        }

        private static TelretiaDialog Build(Window owner, string title, string message, bool yesNo, string rememberText)
        {
            TelretiaDialog dialog = new TelretiaDialog();
            // The icon is copied only from the passed owner, never from a DefaultOwner fallback.
            AttachOwner(dialog, owner);
            if (owner != null)
            {
                try { dialog.Icon = owner.Icon; } catch { }
            }
            // DefaultIcon runs only when the owner supplied no icon. Exceptions from either source
            // leave the icon as it was.
            if (dialog.Icon == null && DefaultIcon != null)
            {
                try { dialog.Icon = DefaultIcon(); } catch { }
            }
            // A null or empty title falls back to "AlraDex", and the heading in the body always
            // repeats the title bar text.
            dialog.Title = string.IsNullOrEmpty(title) ? "AlraDex" : title;
            dialog.TitleText.Text = dialog.Title;
            dialog.MessageText.Text = message ?? string.Empty;
            // For a question, OK is hidden and Yes/No are shown. Otherwise the window keeps the
            // button set defined in XAML.
            if (yesNo)
            {
                dialog.OkButton.Visibility = Visibility.Collapsed;
                dialog.YesButton.Visibility = Visibility.Visible;
                dialog.NoButton.Visibility = Visibility.Visible;
            }
            // The checkbox appears only with a non-empty caption, so Message and Confirm never
            // show it.
            if (!string.IsNullOrEmpty(rememberText))
            {
                dialog.RememberCheck.Content = rememberText;
                dialog.RememberCheck.Visibility = Visibility.Visible;
            }
            return dialog;
        }
    }
}
