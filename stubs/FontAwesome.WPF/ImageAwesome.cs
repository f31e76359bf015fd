// Stand-in for the FontAwesome.WPF icon package: an image that draws the icon it names, for the
// icons the kiosk uses.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.fontawesome.io/icons/", "FontAwesome.WPF")]

namespace FontAwesome.WPF
{
    public enum FontAwesomeIcon
    {
        Eye,
        EyeSlash
    }

    public class ImageAwesome : Image
    {
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
            nameof(Icon), typeof(FontAwesomeIcon), typeof(ImageAwesome),
            new PropertyMetadata(FontAwesomeIcon.Eye, (d, _) => ((ImageAwesome)d).Draw()));

        public ImageAwesome() => Draw();

        public FontAwesomeIcon Icon
        {
            get => (FontAwesomeIcon)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        /// <summary>
        /// An eye's outline and pupil on a 16 by 16 square; the slashed eye adds a stroke across.
        /// </summary>
        private void Draw()
        {
            var pen = new Pen(Brushes.Black, 1.5);
            var drawing = new DrawingGroup();
            drawing.Children.Add(new GeometryDrawing(null, pen, Geometry.Parse("M0,8 C4,1 12,1 16,8 C12,15 4,15 0,8 Z")));
            drawing.Children.Add(new GeometryDrawing(Brushes.Black, null, new EllipseGeometry(new Point(8, 8), 3, 3)));
            if (Icon == FontAwesomeIcon.EyeSlash)
                drawing.Children.Add(new GeometryDrawing(null, pen, Geometry.Parse("M2,15 L14,1")));
            Source = new DrawingImage(drawing);
        }
    }
}
