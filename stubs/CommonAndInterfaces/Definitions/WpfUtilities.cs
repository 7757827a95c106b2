// Stand-in for the maker's WPF utilities (cursors and skin resources), which cannot be had. The
// maker's cursors follow the skin; the stand-in hands out the stock cursors of the same shape.
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Lornevia.CommonAndInterfaces.Utility
{
    /// <summary>The cursors of the views.</summary>
    public static class OurCursors
    {
        public static Cursor Cross
        {
            get { return Cursors.Cross; }
        }

        public static Cursor Hand
        {
            get { return Cursors.Hand; }
        }

        /// <summary>Resizes from the top-left or bottom-right corner.</summary>
        public static Cursor ResizeNWSE
        {
            get { return Cursors.SizeNWSE; }
        }

        /// <summary>Resizes from the top-right or bottom-left corner.</summary>
        public static Cursor ResizeNESW
        {
            get { return Cursors.SizeNESW; }
        }
    }

    /// <summary>Looks up the resources of the current skin.</summary>
    public static class WpfResources
    {
        /// <summary>
        /// The brush the application's resources hold under <paramref name="key"/>, or a solid
        /// brush of <paramref name="fallback"/> when there is none.
        /// </summary>
        public static Brush GetBrush(string key, Color fallback)
        {
            Brush brush = null;
            if (Application.Current != null)
                brush = Application.Current.TryFindResource(key) as Brush;
            return brush ?? new SolidColorBrush(fallback);
        }
    }
}
