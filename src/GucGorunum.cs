/*
 * Groups two colors and a brush as bindable properties for WPF display.
 */
using System.Windows.Media;

namespace DPIKalkan
{
    public class GucGorunum
    {
        public Color Renk1 { get; set; }
        public Color Renk2 { get; set; }
        public Brush Simge { get; set; }
    }
}
