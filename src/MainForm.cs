/*
 * Shows the main window and a tray icon for switching the hosts protection on and off and for
 * managing the account. The orb, the toggle button and the tray menu all call Toggle, and Toggle
 * then calls RefreshUi. RefreshUi and the orb's paint handler ask HostsProtector for the real file
 * state instead of keeping a flag. The account profile is replaced after each AccountForm dialog
 * and saved right away. When the user closes the window it only hides to the tray; the tray's
 * "Quitter" entry is what ends the application.
 */
using System.Drawing.Drawing2D;

namespace RenneVik.Desktop;

internal sealed class MainForm : Form
{
    /// <summary>
    /// Not readonly because OpenAccount replaces it with the profile returned by the dialog.
    /// </summary>
    private AccountProfile _profile;
    private readonly HostsProtector _protector = new();
    private readonly NotifyIcon _tray = new();
    private readonly Label _brand = new();
    private readonly Label _tagline = new();
    private readonly Label _status = new();
    private readonly Label _detail = new();
    private readonly Label _accountLine = new();
    private readonly Button _toggle = new();
    private readonly Button _accountBtn = new();
    private readonly Panel _orb = new();

    public MainForm(AccountProfile profile)
    {
        _profile = profile;
        Text = "RenneVik";
        ClientSize = new Size(440, 620);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        BackColor = Color.FromArgb(15, 118, 110);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10f);

        _brand.Text = "RenneVik";
        _brand.Font = new Font("Segoe UI", 34f, FontStyle.Bold);
        _brand.AutoSize = true;
        _brand.Left = 28;
        _brand.Top = 24;
        _brand.ForeColor = Color.White;

        _tagline.Text = "Protection active — pubs bloquées (PC)";
        _tagline.AutoSize = false;
        _tagline.Left = 28;
        _tagline.Top = 78;
        _tagline.Width = 380;
        _tagline.Height = 28;
        _tagline.ForeColor = Color.FromArgb(204, 251, 241);

        _orb.Left = 145;
        _orb.Top = 130;
        _orb.Width = 150;
        _orb.Height = 150;
        _orb.BackColor = Color.FromArgb(51, 65, 85);
        _orb.Cursor = Cursors.Hand;
        _orb.Click += (_, _) => Toggle();
        _orb.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var brush = new SolidBrush(_orb.BackColor);
            e.Graphics.FillEllipse(brush, 0, 0, _orb.Width - 1, _orb.Height - 1);
            // Reads the hosts file on every repaint, so the label follows the file even if
            // something else changes it.
            var label = _protector.IsActive() ? "ON" : "OFF";
            using var f = new Font("Segoe UI", 20f, FontStyle.Bold);
            var sz = e.Graphics.MeasureString(label, f);
            e.Graphics.DrawString(label, f, Brushes.White,
                (_orb.Width - sz.Width) / 2f,
                (_orb.Height - sz.Height) / 2f);
        };

        _status.AutoSize = true;
        _status.Left = 28;
        _status.Top = 300;
        _status.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
        _status.ForeColor = Color.FromArgb(94, 234, 212);

        _detail.Left = 28;
        _detail.Top = 335;
        _detail.Width = 380;
        _detail.Height = 60;
        _detail.ForeColor = Color.FromArgb(226, 232, 240);

        _accountLine.Left = 28;
        _accountLine.Top = 400;
        _accountLine.Width = 380;
        _accountLine.Height = 40;
        _accountLine.ForeColor = Color.FromArgb(153, 246, 228);

        _toggle.Left = 28;
        _toggle.Top = 455;
        _toggle.Width = 380;
        _toggle.Height = 44;
        _toggle.FlatStyle = FlatStyle.Flat;
        _toggle.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
        _toggle.FlatAppearance.BorderSize = 0;
        _toggle.Click += (_, _) => Toggle();

        _accountBtn.Text = "Compte & abonnement";
        _accountBtn.Left = 28;
        _accountBtn.Top = 510;
        _accountBtn.Width = 380;
        _accountBtn.Height = 40;
        _accountBtn.FlatStyle = FlatStyle.Flat;
        _accountBtn.BackColor = Color.FromArgb(4, 47, 46);
        _accountBtn.ForeColor = Color.FromArgb(153, 246, 228);
        _accountBtn.FlatAppearance.BorderColor = Color.FromArgb(45, 212, 191);
        _accountBtn.Click += (_, _) => OpenAccount();

        Controls.Add(_brand);
        Controls.Add(_tagline);
        Controls.Add(_orb);
        Controls.Add(_status);
        Controls.Add(_detail);
        Controls.Add(_accountLine);
        Controls.Add(_toggle);
        Controls.Add(_accountBtn);

        SetupTray();
        FormClosing += OnClosing;
        // Runs on Shown rather than in the constructor, so the account dialog opens over a window
        // that is already visible and owns it.
        Shown += (_, _) => EnsureAccessOrAccount();
        // Sets the initial status texts, including the hint in _detail, from the current hosts
        // file state.
        RefreshUi();
    }

    private void SetupTray()
    {
        try
        {
            var iconPath = Path.Combine(AppContext.BaseDirectory, "rennevik.ico");
            // Falls back to the shield icon when rennevik.ico is missing. The catch covers an icon
            // file that cannot be loaded.
            Icon = File.Exists(iconPath) ? new Icon(iconPath) : SystemIcons.Shield;
            _tray.Icon = Icon;
        }
        catch { _tray.Icon = SystemIcons.Shield; }
        _tray.Text = "RenneVik";
        _tray.Visible = true;
        // Restores the window after OnClosing has hidden it.
        _tray.DoubleClick += (_, _) => { Show(); WindowState = FormWindowState.Normal; Activate(); };
        var menu = new ContextMenuStrip();
        menu.Items.Add("Ouvrir", null, (_, _) => { Show(); WindowState = FormWindowState.Normal; Activate(); });
        menu.Items.Add("Compte", null, (_, _) => OpenAccount());
        menu.Items.Add("Activer / Couper", null, (_, _) => Toggle());
        // Hides the tray icon before exiting. Application.Exit does not report UserClosing, so
        // OnClosing lets this close go through.
        menu.Items.Add("Quitter", null, (_, _) => { _tray.Visible = false; Application.Exit(); });
        _tray.ContextMenuStrip = menu;
    }

    private void EnsureAccessOrAccount()
    {
        // Forces the account dialog when the profile has neither a Gmail nor a device code, or
        // when the subscription is inactive.
        if ((string.IsNullOrWhiteSpace(_profile.Gmail) && string.IsNullOrWhiteSpace(_profile.DeviceCode)) ||
            !_profile.SubscriptionActive)
            OpenAccount(force: true);
    }

    /// <summary>
    /// Whatever profile the dialog returns is saved, however the dialog was closed. In forced mode,
    /// each time the user answers Yes while the subscription is still inactive, this method calls
    /// itself to reopen the dialog.
    /// </summary>
    private void OpenAccount(bool force = false)
    {
        using var form = new AccountForm(_profile);
        form.ShowDialog(this);
        _profile = form.Profile;
        AccountStore.Save(_profile);
        RefreshUi();
        if (force && !_profile.SubscriptionActive)
        {
            var retry = MessageBox.Show(this,
                "Sans abonnement (ou essai), la protection ne peut pas être activée.\nOuvrir à nouveau le compte ?",
                "RenneVik", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (retry == DialogResult.Yes) OpenAccount(force: true);
        }
    }

    private void OnClosing(object? sender, FormClosingEventArgs e)
    {
        // Only a close by the user is turned into hiding; other close reasons, such as
        // Application.Exit from the tray menu, let the form close.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            _tray.ShowBalloonTip(1600, "RenneVik", "Toujours actif dans la barre des tâches.", ToolTipIcon.Info);
        }
    }

    private void Toggle()
    {
        // Only enabling is blocked. If protection is already on, it can still be turned off
        // without an active subscription.
        if (!_profile.SubscriptionActive && !_protector.IsActive())
        {
            MessageBox.Show(this, "Essai terminé ou compte manquant.\nOuvrez Compte & abonnement pour continuer.",
                "RenneVik", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            OpenAccount();
            return;
        }
        try
        {
            if (_protector.IsActive())
            {
                _protector.Disable();
                // Cleared so that RefreshUi, which writes its hint only when the text is empty,
                // replaces the last count.
                _detail.Text = "";
            }
            else
            {
                var count = _protector.Enable();
                _detail.Text = $"{count} domaines pub bloqués (filtre hosts local).";
            }
        }
        catch (Exception ex)
        {
            // Any exception from Enable or Disable ends up here, including the empty-blocklist
            // InvalidOperationException, and its message is added to the admin hint.
            MessageBox.Show(this, "Impossible de modifier la protection.\nLancez RenneVik en administrateur.\n\n" + ex.Message,
                "RenneVik", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        // Called after a failure too, so the labels match whatever state the hosts file is
        // actually in.
        RefreshUi();
    }

    private void RefreshUi()
    {
        var active = _protector.IsActive();
        _status.Text = active ? "PROTECTÉ" : "INACTIF";
        _status.ForeColor = active ? Color.FromArgb(94, 234, 212) : Color.FromArgb(148, 163, 184);
        _tagline.Text = active
            ? "Protection active — pubs bloquées sur Windows"
            : "Bloquez les pubs dans navigateurs et apps Windows";
        _toggle.Text = active ? "Couper la protection" : "Activer la protection";
        _toggle.BackColor = active ? Color.FromArgb(20, 184, 166) : Color.FromArgb(94, 234, 212);
        _toggle.ForeColor = Color.FromArgb(6, 42, 39);
        _orb.BackColor = active ? Color.FromArgb(20, 184, 166) : Color.FromArgb(51, 65, 85);
        _orb.Invalidate();
        // The hint is written only when inactive and _detail is empty, so the text from a previous
        // enable is not overwritten here.
        if (!active && string.IsNullOrWhiteSpace(_detail.Text))
            _detail.Text = "Appuie sur le cercle ou le bouton pour activer le filtre local.";

        // Only Gmail is checked here, so a profile with just a device code still shows the
        // no-account text.
        if (string.IsNullOrWhiteSpace(_profile.Gmail))
            _accountLine.Text = "Aucun compte — créez-en un pour l'essai 2 jours.";
        else if (_profile.SubscriptionActive)
            _accountLine.Text = $"{_profile.Gmail} · actif jusqu'au {_profile.SubscriptionEndsAt}";
        else
            _accountLine.Text = $"{_profile.Gmail} · essai terminé — abonnement requis";
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The tray icon is hidden before disposal so it does not linger in the notification
            // area.
            _tray.Visible = false;
            _tray.Dispose();
        }
        base.Dispose(disposing);
    }
}
