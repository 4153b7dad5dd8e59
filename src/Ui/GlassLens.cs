/*
 * Plain state holder for a lens effect: brush, source visual, edge margin, zoom and last
 * rectangle.
 */
using System.Windows;
using System.Windows.Media;

namespace HugeLauncher.Ui {
    internal class GlassLens {
        public VisualBrush Brush;
        public Visual Source;
        public double ExpandPx; // 每边向外多取多少裸元素像素
        public double Zoom;     // 玻璃容器缩放系数
        public Rect Last;
        public bool HasLast;
    }
}
