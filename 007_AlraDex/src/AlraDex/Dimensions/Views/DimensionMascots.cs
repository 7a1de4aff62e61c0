using System.Windows;
using System.Windows.Controls;
using AlraDex.Core.Views;

namespace AlraDex.Dimensions.Views
{
    /// <summary>
    /// Картинки окон панели «Размеры». Листок чертежа под ногами держит
    /// смысл размеров: отметки, выноски, линии выравнивания.
    /// </summary>
    public static class DimensionMascots
    {
        /// <summary>Оси: указка и три оси сетки с литерами по концу.</summary>
        public static UIElement Grids()
        {
            // Axis coordinates are in the 240 by 160 stage space. The axes are 30 units apart and
            // run from y 146 up to y 30, so the mark sits at the top end.
            return Stage(new MascotArt { Pose = MascotPose.Paw, Prop = MascotProp.Sheet },
                         new SchemeAxis { X1 = 160, Y1 = 146, X2 = 160, Y2 = 30, Mark = "1" },
                         new SchemeAxis { X1 = 190, Y1 = 146, X2 = 190, Y2 = 30, Mark = "2" },
                         new SchemeAxis { X1 = 220, Y1 = 146, X2 = 220, Y2 = 30, Mark = "3" });
        }

        /// <summary>Соединить: листок в руках и такой же листок на фоне.</summary>
        public static UIElement Merge()
        {
            return new MascotArt
            {
                Pose = MascotPose.Paw,
                Prop = MascotProp.Sheet,
                Backdrop = MascotProp.Sheet,
                BackdropMark = SchemeMark.None
            };
        }

        /// <summary>Разбить: три листка веером.</summary>
        public static UIElement Split()
        {
            return new MascotArt { Pose = MascotPose.Sit, Prop = MascotProp.Sheet, PropCount = 3 };
        }

        /// <summary>Сдвинуть: толчок со стрелкой на полке размера.</summary>
        public static UIElement Move()
        {
            // The arrow is horizontal at y 134, 24 units long, and points right from x 172 to x
            // 196.
            return Stage(new MascotArt { Pose = MascotPose.Pull, Prop = MascotProp.Sheet },
                         new SchemeArrow { X1 = 172, Y1 = 134, X2 = 196, Y2 = 134 });
        }

        /// <summary>Отметки верха: карандаш у арки.</summary>
        public static UIElement Tops()
        {
            return new MascotArt { Pose = MascotPose.Paw, Prop = MascotProp.Tape, Backdrop = MascotProp.Building };
        }

        /// <summary>Отметки проёмов: два карандаша у арки.</summary>
        public static UIElement Openings()
        {
            return new MascotArt
            {
                Pose = MascotPose.Stand,
                Prop = MascotProp.Tape,
                PropCount = 2,
                Hold = MascotHold.Front,
                Backdrop = MascotProp.Building
            };
        }

        /// <summary>Холст 240 на 160 с картинкой и пометками поверх неё.</summary>
        public static Canvas Stage(MascotArt art, params UIElement[] signs)
        {
            // Hit testing is off so the picture never takes mouse clicks from the controls around
            // it.
            var stage = new Canvas { Width = 240, Height = 160, IsHitTestVisible = false };
            stage.Children.Add(art);
            foreach (var sign in signs) stage.Children.Add(sign);
            return stage;
        }

        /// <summary>
        /// NaN for width or height leaves that size automatic in WPF; the element is returned so it
        /// can be placed and passed on in one expression.
        /// </summary>
        public static T At<T>(T sign, double left, double top, double width = double.NaN, double height = double.NaN)
            where T : FrameworkElement
        {
            Canvas.SetLeft(sign, left);
            Canvas.SetTop(sign, top);
            sign.Width = width;
            sign.Height = height;
            return sign;
        }
    }
}
