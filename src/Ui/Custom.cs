/*
 * Builds dark-themed WPF controls and styles in code: a combo box, a flat list box, an
 * application-wide scroll bar style, and a text box with a placeholder. DarkComboBox builds one
 * template and one item style on its first construction and reuses them for every instance. Its
 * closed-state edge and popup brushes are bound to the ComboPalette singleton. On a glass change
 * that singleton recolours or replaces its brushes and raises PropertyChanged, so templates
 * already built pick up the new look. DarkListBox caches its item style the same way.
 * DarkScrollBar parses XAML strings into a Style keyed by the ScrollBar type, and HintTextBox
 * shows or hides a hint TextBlock over its TextBox as the text changes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;

namespace HugeLauncher.Ui
{
    /// <summary>
    /// Dark combo box: the popup and the closed-state edge ride the live
    /// ComboPalette brushes, so a glass toggle reskins every instance
    /// without rebuilding the template. One template serves all
    /// instances (shared); bindings resolve per instance, which is what
    /// makes that possible.
    /// </summary>
    internal class DarkComboBox : ComboBox
    {
        // one template / style for every instance, built lazily on first
        // use - app construction never pays the build. The brushes riding
        // the template read ComboPalette's live singletons, so glass changes
        // reskin built templates without visiting them.
        private static ControlTemplate sharedTemplate;
        /// <summary>
        /// Built alongside sharedTemplate under the same null check, so the two are always set
        /// together.
        /// </summary>
        private static Style sharedItemStyle;

        public DarkComboBox()
        {
            // Only the first construction pays for building; every later instance assigns the same
            // cached objects.
            if (sharedTemplate == null)
            {
                sharedTemplate = BuildTemplate();
                sharedItemStyle = BuildItemStyle();
            }
            // A static flag keeps this to a single GlassChanged handler. Without it, each new
            // combo would add another handler, and Refresh would run once per combo ever created
            // on every toggle. The handler touches only the singleton, so it holds no combo alive.
            if (!glassHooked)
            {
                glassHooked = true;
                ThemeManager.GlassChanged += delegate { ComboPalette.Instance.Refresh(); };
            }
            // live glass + translucent face. Glass OFF keeps the flat look:
            // Panel popup, Input closed view.
            ComboPalette.Instance.Refresh();
            // The Refresh call above runs on every construction, so the palette matches the
            // current Glass.On state before the shared template's bindings first read it.
            Template = sharedTemplate;
            ItemContainerStyle = sharedItemStyle;
            // Background is a per-instance local value. The template's toggle and border reach it
            // through TemplatedParent bindings, so each combo can carry its own face while sharing
            // one template.
            Background = FaceBrushForMode();
            Foreground = Palette.B(Palette.Text);
            FontSize = 12;
            MinHeight = 30;
            MaxDropDownHeight = 320;
            // The face is not bound to ComboPalette, so it is recomputed here through ThemeManager
            // while the control is loaded.
            ThemeManager.SubscribeWhileLoaded(this, delegate { Background = FaceBrushForMode(); }, null);
        }

        // glass: a translucent face (alpha 150); solid Input when glass is off
        private static Brush FaceBrushForMode()
        {
            // Glass.On is read at call time. Alpha 150 of 255 gives about 59% opacity over
            // whatever lies behind the combo.
            return Glass.On ? Palette.B(Color.FromArgb(150, 0x1e, 0x22, 0x2e))
                            : Palette.B(Palette.Input);
        }

        private static ControlTemplate BuildTemplate()
        {
            // The grid stacks every child in one cell, drawn in order: toggle, selection
            // presenter, editable text box, arrow, then popup.
            var t = new ControlTemplate(typeof(ComboBox));
            var grid = new FrameworkElementFactory(typeof(Grid));

            var toggle = new FrameworkElementFactory(typeof(ToggleButton));
            // Not focusable, so keyboard focus stays on the ComboBox itself. ClickMode.Press opens
            // the list on mouse down rather than on release.
            toggle.SetValue(UIElement.FocusableProperty, false);
            toggle.SetValue(ButtonBase.ClickModeProperty, ClickMode.Press);
            toggle.SetBinding(Control.BackgroundProperty,
                new Binding("Background") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            // TwoWay binding: pressing the toggle sets IsDropDownOpen on the combo, and a close
            // from elsewhere unchecks the toggle.
            toggle.SetBinding(ToggleButton.IsCheckedProperty,
                new Binding("IsDropDownOpen") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent), Mode = BindingMode.TwoWay });
            // `trigger` holds the ToggleButton's own ControlTemplate, not a Trigger; its only
            // element is the rounded border below.
            var trigger = new ControlTemplate(typeof(ToggleButton));
            var border = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            // Inside this inner template the TemplatedParent is the ToggleButton, whose Background
            // is itself bound to the combo's. The face therefore reaches the border through two
            // hops.
            border.SetBinding(System.Windows.Controls.Border.BackgroundProperty,
                new Binding("Background") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(4));
            // This binding's source is the singleton, not the combo. One PropertyChanged("Edge")
            // from Refresh updates every combo's edge, including when Swap returned a new brush
            // object.
            border.SetBinding(System.Windows.Controls.Border.BorderBrushProperty,
                new Binding("Edge") { Source = ComboPalette.Instance });
            border.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new Thickness(1));
            trigger.VisualTree = border;
            toggle.SetValue(Control.TemplateProperty, trigger);
            grid.AppendChild(toggle);

            // SelBox shows SelectionBoxItem. The right margin of 32 leaves room for the arrow, and
            // hit testing is off so clicks fall through to the toggle beneath it.
            var sel = new FrameworkElementFactory(typeof(ContentPresenter));
            sel.Name = "SelBox";
            sel.SetBinding(ContentPresenter.ContentProperty,
                new Binding("SelectionBoxItem") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            sel.SetValue(FrameworkElement.MarginProperty, new Thickness(9, 0, 32, 0));
            sel.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            sel.SetValue(UIElement.IsHitTestVisibleProperty, false);
            grid.AppendChild(sel);

            var edit = new FrameworkElementFactory(typeof(TextBox));
            // ComboBox looks for this part name in its template to drive editable text. The box
            // stays collapsed until the IsEditable trigger shows it.
            edit.Name = "PART_EditableTextBox";
            edit.SetValue(Control.BackgroundProperty, new SolidColorBrush(Colors.Transparent));
            edit.SetValue(Control.BorderThicknessProperty, new Thickness(0));
            edit.SetValue(FrameworkElement.MarginProperty, new Thickness(7, 0, 32, 0));
            edit.SetValue(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);
            // The caret brush is fixed when the template is built; unlike the edge and popup
            // brushes, it does not follow later changes.
            edit.SetValue(System.Windows.Controls.Primitives.TextBoxBase.CaretBrushProperty, Palette.B(Palette.Text));
            edit.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
            edit.SetBinding(Control.ForegroundProperty,
                new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            grid.AppendChild(edit);

            var arrow = new FrameworkElementFactory(typeof(TextBlock));
            // The chevron ignores hits for the same reason as SelBox: the press has to land on the
            // toggle.
            arrow.SetValue(TextBlock.TextProperty, "▾");
            arrow.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
            arrow.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            arrow.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
            arrow.SetValue(UIElement.IsHitTestVisibleProperty, false);
            // the chevron tints against TemplatedParent.Foreground
            arrow.SetBinding(TextElement.ForegroundProperty,
                new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            grid.AppendChild(arrow);

            var popup = new FrameworkElementFactory(typeof(Popup));
            // ComboBox uses this part name to find its drop-down popup.
            popup.Name = "PART_Popup";
            popup.SetBinding(Popup.IsOpenProperty,
                new Binding("IsDropDownOpen") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            popup.SetValue(Popup.PlacementProperty, PlacementMode.Bottom);
            var list = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            // The popup background and edge come from the singleton, so a glass toggle reskins
            // open and closed popups alike.
            list.SetBinding(System.Windows.Controls.Border.BackgroundProperty,
                new Binding("PopupBg") { Source = ComboPalette.Instance });
            list.SetBinding(System.Windows.Controls.Border.BorderBrushProperty,
                new Binding("PopupEdge") { Source = ComboPalette.Instance });
            list.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new Thickness(1));
            list.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(4));
            list.SetValue(System.Windows.Controls.Border.PaddingProperty, new Thickness(3));
            var scroll = new FrameworkElementFactory(typeof(ScrollViewer));
            scroll.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
            scroll.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
            // This cap of 320 is a constant in the shared template. It matches the constructor's
            // MaxDropDownHeight only by value, so changing MaxDropDownHeight on one instance does
            // not move it.
            scroll.SetValue(FrameworkElement.MaxHeightProperty, 320.0);
            // Items are generated into this presenter, and each container takes ItemContainerStyle
            // from the combo.
            scroll.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
            list.AppendChild(scroll);
            popup.AppendChild(list);
            grid.AppendChild(popup);

            t.VisualTree = grid;

            // In editable mode the text box takes the place of SelBox; otherwise SelBox shows and
            // the text box stays collapsed.
            var editable = new Trigger { Property = ComboBox.IsEditableProperty, Value = true };
            editable.Setters.Add(new Setter { TargetName = "PART_EditableTextBox", Property = UIElement.VisibilityProperty, Value = Visibility.Visible });
            editable.Setters.Add(new Setter { TargetName = "SelBox", Property = UIElement.VisibilityProperty, Value = Visibility.Collapsed });
            t.Triggers.Add(editable);
            // A disabled combo dims as a whole to 45% opacity instead of swapping colours.
            var dis = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            dis.Setters.Add(new Setter { Property = UIElement.OpacityProperty, Value = 0.45 });
            t.Triggers.Add(dis);
            return t;
        }

        private static Style BuildItemStyle()
        {
            var s = new Style(typeof(ComboBoxItem));
            s.Setters.Add(new Setter(Control.ForegroundProperty, Palette.B(Palette.Text)));
            s.Setters.Add(new Setter(Control.FontSizeProperty, 12.0));
            var t = new ControlTemplate(typeof(ComboBoxItem));
            // The trigger below targets this border by the name Bd.
            var b = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            b.Name = "Bd";
            b.SetValue(System.Windows.Controls.Border.BackgroundProperty, new SolidColorBrush(Colors.Transparent));
            b.SetValue(System.Windows.Controls.Border.PaddingProperty, new Thickness(9, 6, 9, 6));
            b.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(3));
            b.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            t.VisualTree = b;
            // Only the highlight state fills the row; the item template has no separate selected
            // fill.
            var hl = new Trigger { Property = ComboBoxItem.IsHighlightedProperty, Value = true };
            hl.Setters.Add(new Setter { TargetName = "Bd", Property = System.Windows.Controls.Border.BackgroundProperty, Value = Palette.B(Palette.Line) });
            t.Triggers.Add(hl);
            s.Setters.Add(new Setter(Control.TemplateProperty, t));
            return s;
        }

        private static bool glassHooked;

        // live face for the combo closed-state edge + its popup: flips
        // between the flat tokens (glass off) and translucent colours
        // (glass on) on GlassChanged, so a toggle updates without rebuild.
        private class ComboPalette : INotifyPropertyChanged
        {
            /// <summary>
            /// Created once, the first time the class is used. The field initializers below start
            /// it in the glass-off colours.
            /// </summary>
            public static readonly ComboPalette Instance = new ComboPalette();
            public event PropertyChangedEventHandler PropertyChanged;
            private SolidColorBrush edge = Palette.B(Palette.Line);
            private SolidColorBrush popupBg = Palette.B(Palette.Panel);
            private SolidColorBrush popupEdge = Palette.B(Palette.Line);
            public SolidColorBrush Edge { get { return edge; } }
            public SolidColorBrush PopupBg { get { return popupBg; } }
            public SolidColorBrush PopupEdge { get { return popupEdge; } }
            // Freeze-safe swap: a frozen brush is replaced, a mutable one
            // is recoloured in place.
            private static SolidColorBrush Swap(SolidColorBrush b, Color c)
            {
                // Setting Color on a frozen brush throws, so a frozen brush is replaced with a new
                // one. A mutable brush is recoloured in place, and anything already holding it
                // repaints without rebinding.
                if (b.IsFrozen) return Palette.B(c);
                b.Color = c;
                return b;
            }
            public void Refresh()
            {
                // With glass on, both edges become white at alpha 120 and the popup fill becomes a
                // dark tone at alpha 225 (about 88% opaque).
                if (Glass.On)
                {
                    edge = Swap(edge, Color.FromArgb(120, 255, 255, 255));
                    popupBg = Swap(popupBg, Color.FromArgb(225, 26, 29, 38));
                    popupEdge = Swap(popupEdge, Color.FromArgb(120, 255, 255, 255));
                }
                else
                {
                    edge = Swap(edge, Palette.Line);
                    popupBg = Swap(popupBg, Palette.Panel);
                    popupEdge = Swap(popupEdge, Palette.Line);
                }
                // Copying the handler first means an unsubscribe between the null check and the
                // calls cannot null it out.
                var h = PropertyChanged;
                if (h != null)
                {
                    // All three are raised because Swap may have returned a new object, and
                    // bindings only re-read a property when told it changed.
                    h(this, new PropertyChangedEventArgs("Edge"));
                    h(this, new PropertyChangedEventArgs("PopupBg"));
                    h(this, new PropertyChangedEventArgs("PopupEdge"));
                }
            }
        }
    }

    /// <summary>
    /// plain ListBox with a flat item template: no focus rectangle,
    /// only hover and selection fills.
    /// </summary>
    internal class DarkListBox : ListBox
    {
        /// <summary>
        /// Built on the first construction and shared by every DarkListBox.
        /// </summary>
        private static Style itemStyle;

        public DarkListBox()
        {
            if (itemStyle == null) itemStyle = BuildItemStyle();
            // A transparent background lets the parent's surface show through between and behind
            // items.
            Background = new SolidColorBrush(Colors.Transparent);
            BorderThickness = new Thickness(0);
            ItemContainerStyle = itemStyle;
            // With horizontal scrolling disabled, items are limited to the list's width, and the
            // Stretch alignment in the item style fills that width.
            SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
            SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
        }

        private static Style BuildItemStyle()
        {
            var s = new Style(typeof(ListBoxItem));
            s.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
            s.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0)));
            s.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            // A null FocusVisualStyle removes the dashed focus rectangle from items.
            s.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
            var t = new ControlTemplate(typeof(ListBoxItem));
            var b = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            b.Name = "Bd";
            b.SetValue(System.Windows.Controls.Border.BackgroundProperty, new SolidColorBrush(Colors.Transparent));
            b.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            t.VisualTree = b;
            // The selected trigger is added after the hover trigger. When both are true, the later
            // trigger wins, so a hovered selected row keeps the selection fill.
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter { TargetName = "Bd", Property = System.Windows.Controls.Border.BackgroundProperty, Value = Palette.B(Color.FromRgb(0x24, 0x28, 0x34)) });
            t.Triggers.Add(hover);
            var sel = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
            sel.Setters.Add(new Setter { TargetName = "Bd", Property = System.Windows.Controls.Border.BackgroundProperty, Value = Palette.B(Color.FromRgb(0x27, 0x2c, 0x3b)) });
            t.Triggers.Add(sel);
            s.Setters.Add(new Setter(Control.TemplateProperty, t));
            return s;
        }
    }

    /// <summary>
    /// Application-wide ScrollBar style: a slim track with a rounded
    /// thumb, registered in the application's resources.
    /// </summary>
    internal static class DarkScrollBar
    {
        public static void Register(Application app)
        {
            // Without a glass flag, the flat templates are registered.
            Register(app, false);
        }

        /// <summary>
        /// glass flag lays the slimmer translucent thumb templates at
        /// build time. Glass OFF assembles the flat templates.
        /// </summary>
        public static void Register(Application app, bool glass)
        {
            // The default Template is the vertical one; a Style trigger swaps in the horizontal
            // template when Orientation is Horizontal.
            string xaml = "<Style xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
                "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"{x:Type ScrollBar}\">" +
                "<Setter Property=\"SnapsToDevicePixels\" Value=\"True\"/>" +
                "<Setter Property=\"Template\"><Setter.Value>" + TemplateXaml(true, glass) + "</Setter.Value></Setter>" +
                "<Style.Triggers><Trigger Property=\"Orientation\" Value=\"Horizontal\">" +
                "<Setter Property=\"Template\"><Setter.Value>" + TemplateXaml(false, glass) + "</Setter.Value></Setter>" +
                "</Trigger></Style.Triggers></Style>";
            var style = (Style)System.Windows.Markup.XamlReader.Parse(xaml);
            // Keyed by the ScrollBar type, so the style applies implicitly to every ScrollBar in
            // the application. A second call on the same app throws, because
            // ResourceDictionary.Add rejects an existing key; switching glass therefore needs the
            // old entry removed first.
            app.Resources.Add(typeof(ScrollBar), style);
        }

        private static string TemplateXaml(bool vertical, bool glass)
        {
            // glass: a thinner track with a translucent thumb
            string size = vertical ? (glass ? "Width=\"5\"" : "Width=\"8\"") : (glass ? "Height=\"5\"" : "Height=\"8\"");
            // For example, glass with vertical gives Width 5 and Margin 1, while flat gives Width
            // 8 and Margin 2.
            string inset = glass ? "Margin=\"1\"" : "Margin=\"2\"";
            // Glass thumbs are translucent white that brightens on hover (alpha 0x59 to 0x88).
            // Flat thumbs are opaque, with lower RGB values on hover.
            string thumb = glass ? "#59FFFFFF" : "#3A3F4E";
            string thumbHover = glass ? "#88FFFFFF" : "#353A49";
            return "<ControlTemplate TargetType=\"{x:Type ScrollBar}\">" +
                "<Grid " + size + " " + inset + " SnapsToDevicePixels=\"True\">" +
                "<Track x:Name=\"PART_Track\" IsDirectionReversed=\"" + (vertical ? "true" : "false") +
                "\" Orientation=\"{Binding Orientation, RelativeSource={RelativeSource TemplatedParent}}\">" +
                "<Track.DecreaseRepeatButton>" + RepeatXaml(vertical ? "ScrollBar.PageUpCommand" : "ScrollBar.PageLeftCommand") + "</Track.DecreaseRepeatButton>" +
                "<Track.Thumb>" +
                "<Thumb><Thumb.Template><ControlTemplate TargetType=\"{x:Type Thumb}\">" +
                "<Border x:Name=\"Bd\" CornerRadius=\"4\" Background=\"" + thumb + "\"/>" +
                "<ControlTemplate.Triggers><Trigger Property=\"IsMouseOver\" Value=\"True\">" +
                "<Setter TargetName=\"Bd\" Property=\"Background\" Value=\"" + thumbHover + "\"/>" +
                "</Trigger></ControlTemplate.Triggers>" +
                "</ControlTemplate></Thumb.Template></Thumb>" +
                "</Track.Thumb>" +
                "<Track.IncreaseRepeatButton>" + RepeatXaml(vertical ? "ScrollBar.PageDownCommand" : "ScrollBar.PageRightCommand") + "</Track.IncreaseRepeatButton>" +
                "</Track></Grid></ControlTemplate>";
        }

        private static string RepeatXaml(string cmd)
        {
            // Not focusable, so clicking the track does not pull focus from the scrolled content.
            // The Transparent (not null) background keeps the empty track area clickable.
            return "<RepeatButton Command=\"" + cmd + "\" Focusable=\"False\"><RepeatButton.Template>" +
                "<ControlTemplate TargetType=\"{x:Type RepeatButton}\"><Border Background=\"Transparent\"/></ControlTemplate>" +
                "</RepeatButton.Template></RepeatButton>";
        }
    }

    /// <summary>
    /// Lays a hint TextBlock over a TextBox in one grid cell; the hint is visible only while the
    /// box is empty.
    /// </summary>
    internal class HintTextBox : UserControl
    {
        /// <summary>
        /// Exposed directly so callers can attach events or set properties on the inner TextBox.
        /// </summary>
        public readonly TextBox Box;
        private TextBlock hint;

        public HintTextBox(string hintText)
        {
            var grid = new Grid();
            Box = new TextBox
            {
                Background = Palette.B(Palette.Input),
                Foreground = Palette.B(Palette.Text),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(9, 6, 9, 6),
                FontSize = 12,
                CaretBrush = Palette.B(Palette.Text),
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            // The hint starts visible, which matches the initially empty box. Its left margin of
            // 10 sits just past the box's left padding of 9, and it ignores hits so clicks reach
            // the box.
            hint = new TextBlock
            {
                Text = hintText,
                Foreground = Palette.B(Palette.Dim),
                FontSize = 12,
                IsHitTestVisible = false,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0),
            };
            grid.Children.Add(Box);
            grid.Children.Add(hint);
            // Visibility is updated only on TextChanged, which setting Text also raises. For
            // example, typing "a" collapses the hint, and deleting it shows the hint again.
            Box.TextChanged += delegate { hint.Visibility = Box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; };
            Content = grid;
        }

        /// <summary>
        /// Reads and writes go straight to Box, so setting this property also updates the hint
        /// through TextChanged.
        /// </summary>
        public string Text { get { return Box.Text; } set { Box.Text = value; } }
    }
}
