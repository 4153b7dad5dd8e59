/*
 * Builds a sidebar tab from a grid that layers a rounded background border, a thin accent
 * indicator bar on the left and a text label, all animated through Ani. Hover, selection and
 * glass-mode changes drive the background brush color. Selection also drives label color, weight
 * and, outside glass mode, indicator height. ApplyModeFace restyles the tab whenever glass mode
 * toggles, and Click is raised on left-button release.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace HugeLauncher.Ui
{
    internal class SideTabItem : UserControl
    {
        public event EventHandler Click;

        SolidColorBrush backBrush;
        SolidColorBrush labelBrush;
        Border indicator;
        Border back;
        TextBlock label;
        bool isSelected;
        string aniKey;
        Spring selectSpring;

        public SideTabItem(string text)
        {
            // Animation keys are this prefix plus a suffix: h for the background brush, t for the
            // label brush, i for the indicator height.
            aniKey = "st" + GetHashCode();
            selectSpring = new Spring(1.0) { Stiffness = 240, Damping = 13 };
            Height = 34;
            var g = new Grid();

            backBrush = Palette.B(Colors.Transparent);
            back = new Border();
            back.Background = backBrush;
            back.CornerRadius = new CornerRadius(6);
            g.Children.Add(back);

            indicator = new Border();
            indicator.Width = 3;
            indicator.Height = 0;
            indicator.CornerRadius = new CornerRadius(1.5);
            indicator.Background = ThemeManager.Accent;
            indicator.HorizontalAlignment = HorizontalAlignment.Left;
            indicator.VerticalAlignment = VerticalAlignment.Center;
            indicator.Margin = new Thickness(4, 0, 0, 0);
            indicator.IsHitTestVisible = false;
            g.Children.Add(indicator);

            labelBrush = Palette.B(Palette.Dim);
            label = new TextBlock();
            label.Text = text;
            label.Foreground = labelBrush;
            label.FontSize = 12.5;
            label.VerticalAlignment = VerticalAlignment.Center;
            label.Margin = new Thickness(15, 0, 6, 0);
            label.IsHitTestVisible = false;
            g.Children.Add(label);

            Content = g;
            Cursor = Cursors.Hand;
            // Hover effects are skipped while selected, so they do not overwrite the selected
            // background color.
            MouseEnter += (s, e) => { if (!isSelected) Ani.Start(aniKey + "h", Ani.AaColor(backBrush, HoverColor(), 100)); };
            MouseLeave += (s, e) => { if (!isSelected) Ani.Start(aniKey + "h", Ani.AaColor(backBrush, Colors.Transparent, 180)); };
            // The handler is copied to a local before the null check, so a concurrent unsubscribe
            // cannot null it between check and call.
            MouseLeftButtonUp += (s, e) => { var h = Click; if (h != null) h(this, EventArgs.Empty); };
            ThemeManager.GlassChanged += (s, e) => ApplyModeFace();
            ApplyModeFace();
        }

        Color HoverColor()
        {
            if (Glass.On) return Color.FromArgb(22, 255, 255, 255);
            return Palette.Btn;
        }
        Color SelectedColor()
        {
            if (Glass.On) return Color.FromArgb(46, 255, 255, 255);
            return Palette.Btn;
        }
        void ApplyModeFace()
        {
            if (Glass.On)
            {
                back.CornerRadius = new CornerRadius(9);
                back.BorderBrush = null; back.BorderThickness = new Thickness(0);
                indicator.Visibility = Visibility.Collapsed;
            }
            else
            {
                back.CornerRadius = new CornerRadius(6);
                back.BorderThickness = new Thickness(0);
                indicator.Visibility = Visibility.Visible;
                indicator.Height = isSelected ? 16 : 0;   // 玻璃模式下切换的选中不走指示条动画，这里补上
            }
            // Outside glass mode a selected tab fades to SelectedColor; in glass mode every tab
            // fades to transparent.
            Ani.Start(aniKey + "h", Ani.AaColor(backBrush, isSelected && !Glass.On ? SelectedColor() : Colors.Transparent, 120));
        }

        public bool Selected { get { return isSelected; } }

        public void SetSelected(bool v)
        {
            // Repeated calls with the same value return early and start no animations.
            if (isSelected == v) return;
            isSelected = v;
            label.FontWeight = v ? FontWeights.SemiBold : FontWeights.Normal;
            Ani.Start(aniKey + "h", Ani.AaColor(backBrush, v && !Glass.On ? SelectedColor() : Colors.Transparent, 120));
            Ani.Start(aniKey + "t", Ani.AaColor(labelBrush, v ? Palette.Text : Palette.Dim, 150));
            // In glass mode the indicator is collapsed and its height is left alone; ApplyModeFace
            // sets it when glass mode turns off.
            if (Glass.On) return;
            // Starting from the current height lets an interrupted animation carry on: selecting
            // at height 6 gives 6 + 10e, so 11 at e = 0.5 and 16 at e = 1.
            double from = indicator.Height;
            if (v)
            {
                Ani.Start(aniKey + "i", Ani.AaProgress((e) => indicator.Height = from + (16 - from) * e, 300, new AniEaseOutBack(2)));
            }
            else
            {
                // Deselecting shrinks the height toward zero, for example from 16 to 8 at e = 0.5.
                Ani.Start(aniKey + "i", Ani.AaProgress((e) => indicator.Height = from * (1 - e), 120, new AniEaseInFluent(2)));
            }
        }
    }
}
