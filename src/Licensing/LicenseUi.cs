/*
 * Provides the shared WPF styling helpers for the license windows and a modal prompt that gates a
 * paid feature. LockDialog builds its layout from LicenseUi's text, button, box and card helpers.
 * Clicking "Start free trial" or "Enter key" sets the mode and reveals a hidden input form. Go
 * passes the entered value to LicenseManager through LicenseUi.Run, which makes the call on a pool
 * thread and applies the result on the window's dispatcher. The form is disabled while the call is
 * in flight, and a success closes the window after 900 ms.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

/// Shared look + helpers for RALRETEC's license windows.
namespace RalreTec.Licensing
{
    internal static class LicenseUi
    {
        /// <summary>
        /// The template is built on the first Btn call on a thread and reused by every later button
        /// on that thread; ThreadStatic keeps a template made on one thread from being handed to
        /// buttons on another.
        /// </summary>
        [System.ThreadStatic] private static ControlTemplate btnTpl;

        /// Own a child window to Revit (so it stays above and follows Revit). Falls back to a caller's owner, then center screen — never inherits a Revit that isn't actually displayed.
        public static void Own(Window w, Window owner = null)
        {
            // A WPF owner is used only when it is visible and on the same dispatcher, because
            // setting Owner across threads throws; any exception here falls through to the
            // fallback below.
            try { if (owner != null && owner.Dispatcher == w.Dispatcher && owner.IsVisible) { w.Owner = owner; w.WindowStartupLocation = WindowStartupLocation.CenterOwner; return; } } catch { }
            w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // The native Revit handle is set as owner through WindowInteropHelper when it is
            // non-zero; if that fails, the window still opens, centered and unowned.
            try { if (License.RevitWindow != System.IntPtr.Zero) new System.Windows.Interop.WindowInteropHelper(w).Owner = License.RevitWindow; } catch { }
        }
        /// <summary>
        /// Checks the Arabic Unicode block U+0600 to U+06FF; null returns false.
        /// </summary>
        public static bool HasArabic(string s) => s != null && System.Linq.Enumerable.Any(s, c => c >= 0x0600 && c <= 0x06FF);

        public static TextBlock Text(string s, double size = 13, bool bold = false, Brush color = null) =>
            new TextBlock { Text = s ?? "", FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                            Foreground = color ?? Theme.Ink, TextWrapping = TextWrapping.Wrap };

        /// <summary>
        /// Colors the text green on success and red on failure, and switches to right-to-left with
        /// right alignment when the text contains Arabic, for example an Arabic server message;
        /// null shows empty left-to-right text.
        /// </summary>
        public static void SetMessage(TextBlock t, string s, bool ok)
        {
            t.Text = s ?? "";
            t.Foreground = ok ? new SolidColorBrush(Color.FromRgb(0x15, 0x80, 0x3d)) : new SolidColorBrush(Color.FromRgb(0xB4, 0x23, 0x18));
            t.FlowDirection = HasArabic(s) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            t.TextAlignment = HasArabic(s) ? TextAlignment.Right : TextAlignment.Left;
        }

        /// Rounded, modern button matching the RALRETEC site.
        public static Button Btn(string text, Brush bg, Brush fg, Brush border = null)
        {
            // The template is a Border with 8 px corners whose background, border brush and
            // padding bind to the button's own properties, so each button's colors from Btn show
            // through; the content is centered inside it.
            if (btnTpl == null)
            {
                var border0 = new FrameworkElementFactory(typeof(Border));
                border0.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
                border0.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
                border0.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
                border0.SetValue(Border.BorderThicknessProperty, new Thickness(1));
                border0.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
                var pres = new FrameworkElementFactory(typeof(ContentPresenter));
                pres.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                pres.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                border0.AppendChild(pres);
                btnTpl = new ControlTemplate(typeof(Button)) { VisualTree = border0 };
            }
            // Without an explicit border the border takes the background color, so it blends in.
            var btn = new Button { Content = text, Template = btnTpl, Background = bg, Foreground = fg, BorderBrush = border ?? bg,
                                   Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(0, 0, 8, 0), FontSize = 13,
                                   FontWeight = FontWeights.SemiBold, Cursor = System.Windows.Input.Cursors.Hand, MinWidth = 90 };
            // Dims the button to 0.55 opacity when disabled, because the replacement template has
            // no disabled look of its own.
            btn.IsEnabledChanged += (s, e) => btn.Opacity = btn.IsEnabled ? 1.0 : .55;
            return btn;
        }
        public static Button Primary(string t) => Btn(t, Theme.Blue, Brushes.White);
        public static Button Accent(string t) => Btn(t, Theme.Orange, Brushes.White);
        /// <summary>
        /// A plain button gets the Line border, since its white fill would otherwise vanish on a
        /// white card.
        /// </summary>
        public static Button Plain(string t) => Btn(t, Theme.White, Theme.Ink, Theme.Line);

        /// <summary>
        /// The hint is shown only as a tooltip, not as placeholder text.
        /// </summary>
        public static TextBox Box(string hint) => new TextBox { FontSize = 14, Padding = new Thickness(8, 6, 8, 6),
            BorderBrush = Theme.Line, Background = Theme.White, ToolTip = hint, MinWidth = 260, VerticalContentAlignment = VerticalAlignment.Center };

        public static Border Card(UIElement child) => new Border { Background = Theme.White, BorderBrush = Theme.Line,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(18), Margin = new Thickness(0, 0, 0, 12), Child = child };

        /// Run an HTTP/IO call off the UI thread, then apply the result on it (one place for the busy+result pattern).
        public static void Run(Window w, System.Func<System.Tuple<bool, string>> work, System.Action<bool, string> done)
        {
            // Exceptions thrown by work are turned into (false, message) inside the task, so the
            // continuation always receives a result.
            Task.Run(() => { try { return work(); } catch (System.Exception ex) { return System.Tuple.Create(false, ex.Message); } })
                .ContinueWith(t =>
                {
                    // A faulted task or a null tuple from work becomes a generic failure message.
                    var res = (t.IsFaulted || t.Result == null) ? System.Tuple.Create(false, "Something went wrong. Please try again.") : t.Result;
                    // done is queued on the window's dispatcher; exceptions from done, or from a
                    // dispatcher that can no longer accept work, are swallowed and not shown.
                    try { w.Dispatcher.BeginInvoke((System.Action)(() => { try { done(res.Item1, res.Item2); } catch { } })); } catch { }
                });
        }
    }

    /// Friendly "this is a Pro feature" prompt.
    public class LockDialog : Window
    {
        private readonly StackPanel form; private readonly TextBlock msg; private readonly TextBox input; private readonly Button go; private readonly TextBlock label;
        /// <summary>
        /// Null until a mode button is clicked; "trial" selects StartTrial, and any other value
        /// selects Activate.
        /// </summary>
        private string mode;

        public LockDialog(string feature)
        {
            Title = "RALRETEC Pro"; Width = 560; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
            Theme.Apply(this);

            // Starts collapsed and becomes visible only once Show picks a mode.
            form = new StackPanel { Margin = new Thickness(0, 14, 0, 0), Visibility = Visibility.Collapsed };
            msg = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), FontSize = 13 };
            input = LicenseUi.Box(""); go = LicenseUi.Primary("OK"); label = LicenseUi.Text("", 12, true, Theme.Muted);

            var panel = new StackPanel { Margin = new Thickness(24) };
            panel.Children.Add(new TextBlock { Text = "🔒  This is a Pro feature", FontSize = 20, FontWeight = FontWeights.Bold, Foreground = Theme.Ink });
            panel.Children.Add(LicenseUi.Text($"{Features.NameOf(feature)} is part of RALRETEC Pro.\nStart a 14-day free trial or enter a license key.", 14, false, Theme.Muted));
            ((TextBlock)panel.Children[1]).Margin = new Thickness(0, 8, 0, 16);

            var actions = new WrapPanel();
            var trial = LicenseUi.Accent("Start free trial");
            var key = LicenseUi.Primary("Enter key");
            var buy = LicenseUi.Plain("Buy");
            var cancel = LicenseUi.Plain("Cancel");
            actions.Children.Add(trial); actions.Children.Add(key); actions.Children.Add(buy); actions.Children.Add(cancel);
            panel.Children.Add(actions);

            form.Children.Add(label);
            var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            DockPanel.SetDock(go, Dock.Right); go.Margin = new Thickness(8, 0, 0, 0);
            row.Children.Add(go); row.Children.Add(input);
            form.Children.Add(row);
            panel.Children.Add(form);
            panel.Children.Add(msg);

            Content = panel;
            // Calls the private Show(string) overload, not Window.Show.
            trial.Click += (s, e) => Show("trial");
            key.Click += (s, e) => Show("key");
            buy.Click += (s, e) => License.BuyPage();
            cancel.Click += (s, e) => Close();
            go.Click += (s, e) => Go();
            // Pressing Enter in the box submits the form, the same as clicking go.
            input.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) Go(); };
        }

        private void Show(string m)
        {
            // Switching modes clears the previous message and the previous input.
            mode = m; form.Visibility = Visibility.Visible; msg.Text = "";
            label.Text = m == "trial" ? "Your email (one trial per computer)" : "License key";
            go.Content = m == "trial" ? "Start trial" : "Activate";
            input.Text = ""; input.Focus();
        }

        private void Go()
        {
            // Go does nothing until a mode is chosen, for example when Enter is pressed before
            // either button.
            if (mode == null) return;
            // The text and mode are copied into locals because the work lambda runs on a pool
            // thread, where it can't read the controls, and mode can change if the user clicks
            // another button mid-call.
            var value = input.Text; var m = mode;
            // Disabling go and input blocks duplicate submissions while the request is in flight.
            go.IsEnabled = false; input.IsEnabled = false; LicenseUi.SetMessage(msg, "Contacting RALRETEC…", true);
            LicenseUi.Run(this,
                () => { string r; bool ok = m == "trial" ? LicenseManager.StartTrial(value, out r) : LicenseManager.Activate(value, out r); return System.Tuple.Create(ok, r); },
                (ok, r) =>
                {
                    // Runs on the UI thread for both outcomes, so the controls are re-enabled even
                    // on failure.
                    go.IsEnabled = true; input.IsEnabled = true; LicenseUi.SetMessage(msg, r, ok);
                    // On success, briefly show the message then close so the user can run what they clicked.
                    if (ok)
                    {
                        // The DispatcherTimer ticks on the UI thread, and the handler stops it
                        // first so Close runs only once.
                        var t = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(900) };
                        t.Tick += (s, e) => { t.Stop(); Close(); };
                        t.Start();
                    }
                });
        }
    }
}
