/*
 * Shows the licence state and runs the licence actions from one shared window. Open reuses a
 * single static instance: if called from another thread it re-posts itself to that window's
 * dispatcher, and it builds a new window once the old one has closed. Every action button sends
 * its LicenseManager call through Do, which locks the action buttons, shows a waiting message and
 * hands the work to LicenseUi.Run, whose callback shows the result and calls Update. Update
 * rebuilds the status text and button states from LicenseManager.Evaluate and Store.Load. It also
 * runs whenever LicenseManager.Changed fires, posted to the window's thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace RalreTec.Licensing
{
    // Licence + trial: status, activate, start trial, deactivate, refresh.
    public class AccountWindow : Window
    {
        /// <summary>
        /// The single shared instance. Open reuses it, and the Closed handler resets it to null.
        /// </summary>
        static AccountWindow current;

        readonly TextBlock status, detail, msg;
        readonly TextBox key, email;
        readonly Button activate, trial, deactivate, buy, refresh;
        readonly Border trialCard;
        /// <summary>
        /// Set when Closed fires. Open checks it together with IsLoaded to decide whether the
        /// current instance can still be shown.
        /// </summary>
        bool closed;

        public static void Open()
        {
            // A call from a thread other than the window's is re-posted to the window's
            // dispatcher, so Show and Update run on the thread that owns the controls.
            if (current != null && !current.Dispatcher.CheckAccess())
            {
                current.Dispatcher.BeginInvoke(new Action(Open));
                return;
            }
            // A closed WPF window cannot be shown again, so a closed instance is replaced with a
            // fresh one.
            if (current == null || (!current.IsLoaded && current.closed))
                { current = new AccountWindow(); LicenseUi.Own(current); }
            current.Show();
            // A minimized window is restored before Activate so that it comes to the front.
            if (current.WindowState == WindowState.Minimized)
                current.WindowState = WindowState.Normal;
            current.Activate();
            // Status is re-read on every Open, even when the window was already showing.
            current.Update();
        }

        AccountWindow()
        {
            Title = "RALRETEC · Account";
            Width = 620; Height = 720; MinWidth = 520;
            ResizeMode = ResizeMode.CanResize;
            Theme.Apply(this);

            status = new TextBlock { FontSize = 22, FontWeight = FontWeights.Bold };
            detail = LicenseUi.Text("", 13, false, Theme.Muted);
            msg = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13, Margin = new Thickness(0, 4, 0, 0) };
            key = LicenseUi.Box("RALRETEC license key");
            email = LicenseUi.Box("Email address");
            activate = LicenseUi.Primary("Activate");
            trial = LicenseUi.Accent("Start 14-day free trial");
            deactivate = LicenseUi.Plain("Deactivate this PC");
            buy = LicenseUi.Plain("Buy / Manage subscription");
            refresh = LicenseUi.Plain("↻ Refresh");

            var root = new StackPanel { Margin = new Thickness(24) };

            var head = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
            head.Children.Add(new TextBlock
                { Text = "RALRETEC Account", FontSize = 24,
                  FontWeight = FontWeights.Bold, Foreground = Theme.Ink });
            // Only the first eight characters of the machine id are shown, followed by an
            // ellipsis.
            head.Children.Add(LicenseUi.Text(
                "Plugin v" + Api.PluginVersion + " · this computer: " + MachineId.Value.Substring(0, 8) + "…"
                + (Keys.IsTestBuild ? "  ·  TEST BUILD (test key)" : ""), 12, false, Theme.Muted));
            root.Children.Add(head);

            var statusCard = new StackPanel();
            statusCard.Children.Add(status);
            statusCard.Children.Add(detail);
            detail.Margin = new Thickness(0, 6, 0, 10);
            var row = new WrapPanel();
            row.Children.Add(refresh); row.Children.Add(deactivate); row.Children.Add(buy);
            statusCard.Children.Add(row);
            root.Children.Add(LicenseUi.Card(statusCard));

            var key2 = new StackPanel();
            key2.Children.Add(LicenseUi.Text("License key", 15, true));
            key2.Children.Add(LicenseUi.Text("Paste the key from your RALRETEC account e-mail.", 12, false, Theme.Muted));
            var krow = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            // In a DockPanel the last child fills the remaining space. The button is therefore
            // added first and docked right, which leaves the key box free to stretch.
            DockPanel.SetDock(activate, Dock.Right);
            activate.Margin = new Thickness(8, 0, 0, 0);
            krow.Children.Add(activate); krow.Children.Add(key);
            key2.Children.Add(krow);
            root.Children.Add(LicenseUi.Card(key2));

            var t2 = new StackPanel();
            t2.Children.Add(LicenseUi.Text("Free trial", 15, true));
            t2.Children.Add(LicenseUi.Text("14 days, every Pro tool unlocked. One trial per computer.", 12, false, Theme.Muted));
            var trow = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            DockPanel.SetDock(trial, Dock.Right);
            trial.Margin = new Thickness(8, 0, 0, 0);
            trow.Children.Add(trial); trow.Children.Add(email);
            t2.Children.Add(trow);
            // Kept as a field so that Update can collapse the whole trial card on the Pro plan.
            trialCard = LicenseUi.Card(t2);
            root.Children.Add(trialCard);

            root.Children.Add(msg);
            var list = LicenseUi.Text(
                "Free: Split Layers, Edit Type Layers, Names, Join/Unjoin, Shared Parameters, In-Place to Family, Family Library, Code Reference, Live View walk. Limited in Free: Finish Details, Model Patterns, Views & Sheets, Sheets & Export, Live View, Material Library (10 / month), Tag Library. Pro only: Paste Detail, Sheet Maker, Openings, Facade Patterns.",
                11, false, Theme.Muted);
            list.Margin = new Thickness(0, 14, 0, 0);
            root.Children.Add(list);

            Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

            // The key text is read on the UI thread before Do, so the work delegate uses only the
            // captured string. The out message and the success flag are packed into a Tuple for
            // Do.
            activate.Click += (s, e) => { var k = key.Text; Do(() => Tuple.Create(LicenseManager.Activate(k, out var m), m)); };
            // Pressing Enter in the key box raises the Activate button's Click event and runs the
            // same handler.
            key.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Enter) activate.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); };
            trial.Click += (s, e) => { var em = email.Text; Do(() => Tuple.Create(LicenseManager.StartTrial(em, out var m), m)); };
            deactivate.Click += (s, e) =>
            {
                // Only a Yes answer goes on to Deactivate. Any other answer returns without doing
                // anything.
                if (MessageBox.Show(this, "Deactivate RALRETEC on this computer? Pro tools will be locked until you activate again.", "RALRETEC",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                Do(() => Tuple.Create(LicenseManager.Deactivate(out var m), m));
            };
            refresh.Click += (s, e) => Do(() => Tuple.Create(LicenseManager.Refresh(true, out var m), m));
            // Buy does not go through Do, so no buttons are disabled and no message is shown.
            buy.Click += (s, e) => License.BuyPage();

            // Update is posted through BeginInvoke rather than called directly, so it runs on the
            // window's thread whichever thread raises Changed. Any exception from posting is
            // swallowed.
            Action onChange = () => { try { Dispatcher.BeginInvoke(new Action(Update)); } catch { } };
            LicenseManager.Changed += onChange;
            // Unsubscribing stops the static Changed event from keeping a closed window alive and
            // updating it. Nulling current makes the next Open build a new window.
            Closed += (s, e) => { closed = true; LicenseManager.Changed -= onChange; current = null; };
            Update();
        }

        void Do(Func<Tuple<bool, string>> work)
        {
            // The four action buttons are disabled while work runs, and Buy stays enabled. Nothing
            // re-enables them here; the Update call in the callback recomputes their state.
            foreach (var b in new[] { activate, trial, deactivate, refresh }) b.IsEnabled = false;
            LicenseUi.SetMessage(msg, "Contacting RALRETEC…", true);
            // The callback gets the Tuple's bool as ok and its string as r. r replaces the waiting
            // message, and ok is passed as its flag.
            LicenseUi.Run(this, work, (ok, r) =>
            {
                LicenseUi.SetMessage(msg, r, ok);
                Update();
            });
        }

        void Update()
        {
            var st = LicenseManager.Evaluate();
            var lic = Store.Load();

            string head, body;
            switch (st.Plan)
            {
                case Plan.Pro:
                    head = "Pro";
                    status.Foreground = Theme.Blue;
                    // Both Pro and Trial read st.Exp.Value, so these plans rely on an expiry being
                    // present. The key hint is appended only when it is non-empty; a hint of
                    // "AB12" gives " · key …AB12".
                    body = "Active until " + st.Exp.Value.ToLocalTime().ToString("d MMM yyyy")
                        + (st.KeyHint.Length > 0 ? " · key …" + st.KeyHint : "");
                    break;
                case Plan.Trial:
                    // DaysLeft 1 gives "Trial: 1 day left", while 3 gives "Trial: 3 days left" and
                    // 0 gives "Trial: 0 days left".
                    head = "Trial: " + st.DaysLeft + (st.DaysLeft == 1 ? " day left" : " days left");
                    status.Foreground = Theme.Orange;
                    body = "Every tool is unlocked until " + st.Exp.Value.ToLocalTime().ToString("d MMM yyyy") + ".";
                    break;
                // The default case covers Free and any other plan value. A non-empty Why replaces
                // the standard Free text.
                default:
                    head = "Free";
                    status.Foreground = Theme.Ink;
                    body = string.IsNullOrEmpty(st.Why)
                        ? "Free tools work without an account. Pro tools need a trial or a license key."
                        : st.Why;
                    break;
            }
            // The grace line appears only when the state is paid, offline and has a known grace
            // end.
            if (st.IsPaid && st.Offline && st.OfflineUntil.HasValue)
                body += "\nOffline grace: could not reach the server; RALRETEC keeps working until "
                    + st.OfflineUntil.Value.ToLocalTime().ToString("d MMM yyyy HH:mm") + ".";
            // LastOnlineOk is a Unix time. A value of zero or less leaves the line out.
            if (lic.LastOnlineOk > 0)
                body += "\nLast online check: "
                    + Clock.FromUnix(lic.LastOnlineOk).ToLocalTime().ToString("d MMM yyyy HH:mm");

            status.Text = head;
            detail.Text = body;

            // Deactivate needs a stored key or token. Refresh needs a stored key or trial e-mail.
            bool any = lic.Key.Length > 0 || lic.Token.Length > 0;
            deactivate.IsEnabled = any;
            refresh.IsEnabled = lic.Key.Length > 0 || lic.TrialEmail.Length > 0;
            activate.IsEnabled = true;
            // A trial can only be started from Free. During a trial the card stays visible with
            // its button disabled, and on Pro the card is collapsed.
            trial.IsEnabled = st.Plan == Plan.Free;
            trialCard.Visibility = st.Plan == Plan.Pro ? Visibility.Collapsed : Visibility.Visible;

            // The boxes are filled from storage only when empty, so an Update triggered by Changed
            // never overwrites text the user has typed.
            if (lic.Key.Length > 0 && key.Text.Length == 0) key.Text = lic.Key;
            if (lic.TrialEmail.Length > 0 && email.Text.Length == 0) email.Text = lic.TrialEmail;
        }
    }
}
