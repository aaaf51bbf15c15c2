// Stand-in for DNBSoft's WPF window resizer: drags a window by an element, and resizes it from the
// bottom-right corner by another.
using System;
using System.Windows;
using System.Windows.Input;

namespace DNBSoft.WPF
{
    public class WindowResizer
    {
        private readonly Window window;
        private Point? dragStart;

        public WindowResizer(Window window)
        {
            this.window = window;
        }

        public void AddWindowMove(FrameworkElement element)
        {
            element.MouseLeftButtonDown += (sender, e) => this.window.DragMove();
        }

        public void AddResizerRightDown(FrameworkElement element)
        {
            element.MouseLeftButtonDown += (sender, e) =>
            {
                this.dragStart = e.GetPosition(this.window);
                element.CaptureMouse();
                e.Handled = true;
            };
            element.MouseMove += (sender, e) =>
            {
                if (this.dragStart == null)
                    return;
                var position = e.GetPosition(this.window);
                this.window.Width = Math.Max(this.window.MinWidth, this.window.ActualWidth + position.X - this.dragStart.Value.X);
                this.window.Height = Math.Max(this.window.MinHeight, this.window.ActualHeight + position.Y - this.dragStart.Value.Y);
                this.dragStart = position;
            };
            element.MouseLeftButtonUp += (sender, e) =>
            {
                this.dragStart = null;
                element.ReleaseMouseCapture();
            };
        }
    }
}
