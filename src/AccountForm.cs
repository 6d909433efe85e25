/*
 * Account dialog that drives sign-up and licensing through AccountApi and saves each successful
 * result with AccountStore. RefreshUi picks one of two layouts from the current profile.
 * Unregistered shows the name, Gmail, privacy and code controls for the send-code-then-register
 * sequence. Registered shows pay and refresh, plus a button that closes with OK once the
 * subscription is active. Every handler calls the gateway synchronously on the UI thread under a
 * wait cursor, writes failures into _error, and replaces _profile only when a call succeeds.
 */
using System.Diagnostics;

namespace RenneVik.Desktop;

internal sealed class AccountForm : Form
{
    /// <summary>
    /// May be a different instance from the one passed in, since registering and refreshing replace
    /// _profile.
    /// </summary>
    public AccountProfile Profile => _profile;

    private AccountProfile _profile;
    /// <summary>
    /// Set only by DoPay and kept for the life of the form; while it is null or blank, DoRefresh
    /// skips payment polling.
    /// </summary>
    private string? _lastPaymentRef;

    private readonly Label _lblName = new();
    private readonly Label _lblGmail = new();
    private readonly Label _lblCode = new();
    private readonly TextBox _name = new();
    private readonly TextBox _gmail = new();
    private readonly TextBox _code = new();
    private readonly CheckBox _privacy = new();
    private readonly Label _info = new();
    private readonly Label _error = new();
    private readonly Button _sendCode;
    private readonly Button _register;
    private readonly Button _pay;
    private readonly Button _refresh;
    private readonly Button _continue;
    private readonly LinkLabel _privacyLink = new();

    public AccountForm(AccountProfile profile)
    {
        _profile = profile;
        Text = "RenneVik — Compte";
        ClientSize = new Size(480, 640);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Color.FromArgb(15, 118, 110);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10F);

        var title = new Label
        {
            Text = "RenneVik",
            Font = new Font("Segoe UI", 26F, FontStyle.Bold),
            AutoSize = true,
            Left = 24,
            Top = 18,
            ForeColor = Color.White,
        };

        var subtitle = new Label
        {
            Text = "Essai 2 jours. Ensuite 2,99 USD / mois. Inscription via code Gmail.",
            AutoSize = false,
            Left = 24,
            Top = 62,
            Width = 430,
            Height = 24,
            ForeColor = Color.FromArgb(204, 251, 241),
        };

        _info.Left = 24;
        _info.Top = 86;
        _info.Width = 430;
        // Three lines (name, Gmail, access state), ending where "Nom complet" starts.
        _info.Height = 54;
        _info.ForeColor = Color.FromArgb(153, 246, 228);

        // Each box sits 24 pixels below its caption, so name spans 140 to 198 and Gmail 205 to
        // 263, above the privacy box at 280.
        AddLabeledField(_lblName, _name, "Nom complet", 140);
        AddLabeledField(_lblGmail, _gmail, "Compte Gmail (@gmail.com)", 205);

        _privacy.Text = "  J'accepte la politique de confidentialité";
        _privacy.Left = 24;
        _privacy.Top = 280;
        _privacy.Width = 430;
        _privacy.Height = 28;
        _privacy.ForeColor = Color.White;
        _privacy.BackColor = Color.FromArgb(15, 118, 110);
        _privacy.UseVisualStyleBackColor = false;
        _privacy.FlatStyle = FlatStyle.Flat;

        _privacyLink.Text = "Lire la politique de confidentialité";
        _privacyLink.Left = 48;
        _privacyLink.Top = 308;
        _privacyLink.AutoSize = true;
        _privacyLink.LinkColor = Color.FromArgb(94, 234, 212);
        _privacyLink.LinkClicked += (_, _) =>
        {
            // A failure to launch the browser is swallowed, leaving the form usable.
            try { Process.Start(new ProcessStartInfo { FileName = AccountApi.PrivacyUrl, UseShellExecute = true }); }
            catch { }
        };

        _sendCode = MakeButton("Envoyer le code à mon Gmail", 340, Color.FromArgb(30, 41, 59), Color.White);
        _sendCode.Click += (_, _) => DoSendCode();

        AddLabeledField(_lblCode, _code, "Code reçu par e-mail (6 chiffres)", 390);
        // Matches the six digits Register requires; the content itself is still checked there.
        _code.MaxLength = 6;

        _error.Left = 24;
        _error.Top = 470;
        _error.Width = 430;
        _error.Height = 36;
        _error.ForeColor = Color.FromArgb(254, 202, 202);

        // _register and _pay share a position because RefreshUi never shows both: one appears only
        // before registration, the other only after.
        _register = MakeButton("Valider le code & créer mon compte", 510, Color.FromArgb(94, 234, 212));
        _register.Click += (_, _) => DoRegister();

        _pay = MakeButton("Payer 2,99 USD / mois", 510, Color.FromArgb(94, 234, 212));
        _pay.Click += (_, _) => DoPay();

        // _refresh and _continue start at the same spot; RefreshUi moves both in the registered
        // layout, where they can be visible together.
        _refresh = MakeButton("Actualiser la licence", 560, Color.FromArgb(30, 41, 59), Color.White);
        _refresh.Click += (_, _) => DoRefresh();

        _continue = MakeButton("Continuer vers la protection", 560, Color.FromArgb(45, 212, 191), Color.FromArgb(4, 47, 46));
        _continue.Click += (_, _) =>
        {
            // Reachable only with an active subscription, since RefreshUi hides the button
            // otherwise.
            DialogResult = DialogResult.OK;
            Close();
        };

        Controls.Add(title);
        Controls.Add(subtitle);
        Controls.Add(_info);
        Controls.Add(_lblName);
        Controls.Add(_name);
        Controls.Add(_lblGmail);
        Controls.Add(_gmail);
        Controls.Add(_privacy);
        Controls.Add(_privacyLink);
        Controls.Add(_sendCode);
        Controls.Add(_lblCode);
        Controls.Add(_code);
        Controls.Add(_error);
        Controls.Add(_register);
        Controls.Add(_pay);
        Controls.Add(_refresh);
        Controls.Add(_continue);

        RefreshUi();
    }

    /// <summary>
    /// Positions and styles a caption and its box but does not add them to Controls; the
    /// constructor does that.
    /// </summary>
    private void AddLabeledField(Label label, TextBox box, string caption, int top)
    {
        label.Text = caption;
        label.Left = 24;
        label.Top = top;
        label.AutoSize = true;
        label.ForeColor = Color.White;
        label.Font = new Font("Segoe UI", 10F, FontStyle.Bold);

        box.Left = 24;
        box.Top = top + 24;
        box.Width = 430;
        box.Height = 34;
        box.Font = new Font("Segoe UI", 11F);
        box.BackColor = Color.White;
        box.ForeColor = Color.FromArgb(15, 23, 42);
        box.BorderStyle = BorderStyle.FixedSingle;
    }

    /// <summary>
    /// Every button is full-width, 40 pixels high and borderless, and fg defaults to a dark text
    /// colour suited to the light backgrounds.
    /// </summary>
    private Button MakeButton(string text, int top, Color bg, Color? fg = null)
    {
        var button = new Button
        {
            Text = text,
            Left = 24,
            Top = top,
            Width = 430,
            Height = 40,
            FlatStyle = FlatStyle.Flat,
            BackColor = bg,
            ForeColor = fg ?? Color.FromArgb(6, 42, 39),
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
        };
        button.FlatAppearance.BorderSize = 0;
        return button;
    }

    private void RefreshUi()
    {
        // Same registered test AccountApi uses: either a Gmail or a device code is enough.
        var registered = !string.IsNullOrWhiteSpace(_profile.Gmail) || !string.IsNullOrWhiteSpace(_profile.DeviceCode);
        // The fields are reloaded on every call, so after registering they show the server's
        // version of the name and Gmail.
        _name.Text = _profile.FullName;
        _gmail.Text = _profile.Gmail;

        _privacy.Visible = !registered;
        _privacyLink.Visible = !registered;
        _sendCode.Visible = !registered;
        _lblCode.Visible = !registered;
        _code.Visible = !registered;
        _register.Visible = !registered;
        // Registered, _error moves into the space of the hidden sign-up controls, so it no longer
        // covers _refresh.
        _error.Top = registered ? 300 : 470;

        _pay.Visible = registered;
        _refresh.Visible = registered;
        // _continue needs an active subscription, so an ended trial leaves only paying and
        // refreshing.
        _continue.Visible = registered && _profile.SubscriptionActive;

        if (!registered)
        {
            _info.Text = "1) Recevez un code sur Gmail  2) Validez pour créer le compte.";
            // Returns to the full sign-up size of 640 pixels of client height.
            Height = 680;
            ClientSize = new Size(480, 640);
            return;
        }

        if (_profile.SubscriptionActive)
        {
            // Active case: _continue joins the stack at 510 to 550, and the client area shrinks to
            // 580 to fit it.
            _info.Text = $"{_profile.FullName}\r\n{_profile.Gmail}\r\nAccès actif jusqu'au {_profile.SubscriptionEndsAt}";
            _info.ForeColor = Color.FromArgb(94, 234, 212);
            _pay.Top = 410;
            _refresh.Top = 460;
            _continue.Top = 510;
            ClientSize = new Size(480, 580);
        }
        else
        {
            // Trial-over case: _continue stays hidden, the stack ends with _refresh at 460 to 500,
            // and the client area is 540 high.
            _info.Text = $"{_profile.FullName}\r\n{_profile.Gmail}\r\nEssai terminé — abonnez-vous pour continuer";
            _info.ForeColor = Color.FromArgb(254, 202, 202);
            _pay.Top = 410;
            _refresh.Top = 460;
            ClientSize = new Size(480, 540);
        }
    }

    private void DoSendCode()
    {
        // Cleared first so an earlier message doesn't linger during the blocking call.
        _error.Text = "";
        try
        {
            UseWaitCursor = true;
            var message = AccountApi.SendVerificationCode(
                _name.Text, _gmail.Text, _profile.Fingerprint, _privacy.Checked);
            // _error doubles as the status line, so success switches it to teal and each failure
            // path sets red again.
            _error.ForeColor = Color.FromArgb(153, 246, 228);
            _error.Text = message;
        }
        catch (Exception ex)
        {
            _error.ForeColor = Color.FromArgb(254, 202, 202);
            _error.Text = ex.Message;
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    private void DoRegister()
    {
        _error.Text = "";
        try
        {
            UseWaitCursor = true;
            _profile = AccountApi.Register(
                _name.Text,
                _gmail.Text,
                _profile.Fingerprint,
                _privacy.Checked,
                _code.Text.Trim());
            // Saved before the layout changes, so the registered state survives a restart even if
            // the dialog is closed right away.
            AccountStore.Save(_profile);
            RefreshUi();
        }
        catch (Exception ex)
        {
            _error.ForeColor = Color.FromArgb(254, 202, 202);
            _error.Text = ex.Message;
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    private void DoRefresh()
    {
        _error.Text = "";
        try
        {
            UseWaitCursor = true;
            // Saved before polling, so if the payment check throws, the licence result is already
            // stored and in _profile, though the layout is not redrawn.
            _profile = AccountApi.RefreshLicense(_profile);
            AccountStore.Save(_profile);
            if (!string.IsNullOrWhiteSpace(_lastPaymentRef))
            {
                // The payment status overrides the subscription fields from the licence reply.
                _profile = AccountApi.PollPayment(_lastPaymentRef!, _profile);
                AccountStore.Save(_profile);
            }
            RefreshUi();
        }
        catch (Exception ex)
        {
            _error.ForeColor = Color.FromArgb(254, 202, 202);
            _error.Text = ex.Message;
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    private void DoPay()
    {
        _error.Text = "";
        try
        {
            UseWaitCursor = true;
            // The reference is kept before the browser opens, so DoRefresh can poll it even if
            // launching the link fails.
            var (reference, url) = AccountApi.StartCheckout(_profile);
            _lastPaymentRef = reference;
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            MessageBox.Show(
                this,
                "Paiement ouvert dans le navigateur.\nPuis cliquez sur « Actualiser la licence ».",
                "RenneVik",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            _error.ForeColor = Color.FromArgb(254, 202, 202);
            _error.Text = ex.Message;
        }
        finally
        {
            UseWaitCursor = false;
        }
    }
}
