/*
 * Shows a short notice in a single window at the top-right corner of the work area, with the same
 * card look as the call strip. ShowNotice sets the text, shows the window, pins it on top, fades
 * it in over 180 ms and restarts a 5.5-second timer. When the timer fires, it stops and hides the
 * window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Dordetix.App
{
    // Avisos breves, mismo diseño que la tira.
    internal sealed class NoticeWindow : OverlayWindowBase
    {
        readonly TextBlock _title = Ui.Text("", 14, "Text", FontWeights.Bold, wrap: true);
        readonly TextBlock _text = Ui.Text("", 12.5, "TextSoft", wrap: true);
        /// <summary>
        /// A one-shot countdown; the Tick handler stops it before hiding the window.
        /// </summary>
        readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5.5) };

        public NoticeWindow()
        {
            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(238, 28, 25, 33)),
                BorderBrush = Ui.Brush("Gold"), BorderThickness = new Thickness(0, 0, 0, 3),
                CornerRadius = new CornerRadius(14), Padding = new Thickness(16, 12, 18, 12), Width = 320,
                Child = Ui.Row(
                    new Image { Source = Art.Logo, Width = 36, Height = 36, VerticalAlignment = VerticalAlignment.Top },
                    Ui.M(Ui.Col(_title, Ui.M(_text, 0, 3, 0, 0)), 12, 0, 0, 0)),
            };
            Content = card;
            ((StackPanel)card.Child).Children[1].SetValue(FrameworkElement.WidthProperty, 236d);

            _timer.Tick += (s, e) => { _timer.Stop(); Hide(); };
        }

        public void ShowNotice(string title, string text)
        {
            _title.Text = title;
            _text.Text = text;
            var screen = SystemParameters.WorkArea;
            // Uses the card's fixed 320 width to leave 24 px from the right edge of the work area.
            Left = screen.Right - 320 - 24;
            Top = screen.Top + 24;
            Show();
            StayOnTop();
            BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
            // Stopping before starting restarts the countdown, so a notice shown while another is
            // up stays the full 5.5 seconds.
            _timer.Stop();
            _timer.Start();
        }
    }
}
