/*
 * A login dialog that gives three ways in: save an API key, sign in with phone and password, or
 * sign in with phone and an SMS code. The constructor builds every control and all three lane
 * panels up front. It then wires the radio buttons to `UpdateLane`, which swaps the matching panel
 * into one host and relabels the primary button. The primary button sends control to the handler
 * for the checked lane. On success a handler sets `Result` and closes the dialog; on failure it
 * writes an error into the shared status panel. `SetBusy` locks every input while a request is in
 * flight.
 */
using System;
using System.IO;
using Eto.Drawing;
using Eto.Forms;

namespace ModelingCommands;

internal sealed class PluginLoginDialog : Dialog<PluginLoginResult>
{
    private const string PortalUrl = "https://portal.example";
    private const string PluginOnboardingUrl = "https://portal.example/plugin-guide-onboarding.html";
    private const int ContentWidth = 560;
    private const int InputWidth = 420;

    private static readonly Color PageBackground = Color.FromArgb(9, 18, 31);
    private static readonly Color ShellBackground = Color.FromArgb(7, 13, 23);
    private static readonly Color CardBackground = Color.FromArgb(16, 28, 48);
    private static readonly Color CardMutedBackground = Color.FromArgb(18, 33, 56);
    private static readonly Color AccentColor = Color.FromArgb(96, 211, 148);
    private static readonly Color AccentStrongColor = Color.FromArgb(47, 179, 255);
    private static readonly Color PrimaryTextColor = Color.FromArgb(229, 238, 247);
    private static readonly Color SecondaryTextColor = Color.FromArgb(154, 176, 197);
    private static readonly Color ErrorTextColor = Color.FromArgb(255, 139, 139);
    private static readonly Color SuccessPanelColor = Color.FromArgb(20, 41, 58);
    private static readonly Color ErrorPanelColor = Color.FromArgb(56, 24, 30);
    private static readonly Color MutedButtonColor = Color.FromArgb(22, 34, 52);

    /// <summary>
    /// Sends the password, SMS, account and onboarding requests; the constructor stores it without
    /// a null check.
    /// </summary>
    private readonly PluginAuthClient _client;
    private readonly string _deviceName;
    private readonly string _pluginVersion;
    private readonly Image _logoImage;
    private readonly Image _qrImage;
    private readonly RadioButton _apiLaneRadio;
    private readonly RadioButton _passwordLaneRadio;
    private readonly RadioButton _smsLaneRadio;
    private readonly PasswordBox _apiKeyBox;
    private readonly TextBox _passwordPhoneBox;
    private readonly PasswordBox _passwordBox;
    private readonly TextBox _smsPhoneBox;
    private readonly TextBox _smsCodeBox;
    private readonly Label _statusLabel;
    private readonly Panel _statusPanel;
    private readonly Panel _laneHost;
    private readonly Button _openPortalButton;
    private readonly Button _sendSmsButton;
    private readonly Button _primaryButton;
    private readonly Button _cancelButton;
    private readonly Control _apiLanePanel;
    private readonly Control _passwordLanePanel;
    private readonly Control _smsLanePanel;

    /// <summary>
    /// Set by `SendSmsAsync` and read by `LoginWithSmsAsync`, so a code can only be submitted after
    /// a send has returned an id. It starts empty and is replaced on every send.
    /// </summary>
    private string _verificationId;

    public PluginLoginDialog(PluginAuthClient client, string deviceName, string pluginVersion)
    {
        _client = client;
        // Null device name and version become empty strings, which `BuildInfoCard` later shows as
        // "-".
        _deviceName = deviceName ?? string.Empty;
        _pluginVersion = pluginVersion ?? string.Empty;
        _apiLaneRadio = new RadioButton { Text = "LORLARIA API Key 直连" };
        // Passing the first radio button as the controller puts all three buttons in one group, so
        // checking one unchecks the others.
        _passwordLaneRadio = new RadioButton(_apiLaneRadio) { Text = "手机号 + 密码" };
        _smsLaneRadio = new RadioButton(_apiLaneRadio) { Text = "手机号 + 验证码" };
        _apiKeyBox = new PasswordBox();
        _passwordPhoneBox = new TextBox { PlaceholderText = "输入手机号" };
        _passwordBox = new PasswordBox();
        _smsPhoneBox = new TextBox { PlaceholderText = "输入手机号" };
        _smsCodeBox = new TextBox { PlaceholderText = "短信验证码" };
        _statusLabel = new Label
        {
            Text = "默认使用现有 LORLARIA API Key 直连；也支持手机号密码和短信登录。",
            TextColor = SecondaryTextColor,
            TextAlignment = TextAlignment.Left,
            Wrap = WrapMode.Word,
            Width = ContentWidth
        };
        _statusPanel = new Panel();
        _laneHost = new Panel();
        _openPortalButton = new Button { Text = "打开官网" };
        _sendSmsButton = new Button { Text = "发送验证码" };
        _primaryButton = new Button { Text = "保存并进入" };
        _cancelButton = new Button { Text = "取消" };
        _verificationId = string.Empty;

        Title = "画图匠插件访问";
        Resizable = true;
        MinimumSize = new Size(620, 720);
        ClientSize = new Size(680, 820);
        Padding = Padding.Empty;
        BackgroundColor = PageBackground;

        _logoImage = TryLoadBrandImage("画图匠logo.png");
        _qrImage = TryLoadBrandImage("qrcode_for_gh_64344cd4a6a3_1280.jpg");

        ConfigureTextBox(_passwordPhoneBox);
        ConfigureTextBox(_smsPhoneBox);
        // The code box is narrower than the default input width so the send button fits beside it
        // on the same row.
        ConfigureTextBox(_smsCodeBox, 160);
        ConfigurePasswordBox(_apiKeyBox);
        ConfigurePasswordBox(_passwordBox);
        // `ConfigurePasswordBox` already sets this width and height; the tooltip is the only
        // setting the password box gets beyond what the API key box gets.
        _passwordBox.Width = InputWidth;
        _passwordBox.Height = 36;
        _passwordBox.ToolTip = "输入账号密码";

        _statusPanel.BackgroundColor = SuccessPanelColor;
        _statusPanel.Padding = new Padding(10, 8);
        _statusPanel.Content = _statusLabel;

        _openPortalButton.BackgroundColor = MutedButtonColor;
        _openPortalButton.TextColor = PrimaryTextColor;
        _sendSmsButton.BackgroundColor = MutedButtonColor;
        _sendSmsButton.TextColor = PrimaryTextColor;
        _primaryButton.BackgroundColor = AccentStrongColor;
        _primaryButton.TextColor = ShellBackground;
        _cancelButton.BackgroundColor = MutedButtonColor;
        _cancelButton.TextColor = PrimaryTextColor;

        // The three lane panels must exist before `UpdateLane` runs, because it only assigns
        // prebuilt panels to the host and never creates them.
        _apiLanePanel = BuildApiLanePanel();
        _passwordLanePanel = BuildPasswordLanePanel();
        _smsLanePanel = BuildSmsLanePanel();

        _apiLaneRadio.CheckedChanged += (_, __) => UpdateLane();
        _passwordLaneRadio.CheckedChanged += (_, __) => UpdateLane();
        _smsLaneRadio.CheckedChanged += (_, __) => UpdateLane();
        _openPortalButton.Click += (_, __) => OpenPortal();
        // `ConfigureAwait(true)` keeps each continuation on the UI thread, which matters because
        // the handlers touch controls after every await.
        _sendSmsButton.Click += async (_, __) => await SendSmsAsync().ConfigureAwait(true);
        _primaryButton.Click += async (_, __) => await HandlePrimaryActionAsync().ConfigureAwait(true);
        // Cancelling closes with a null result; this is the one path that closes without setting
        // `Result`.
        _cancelButton.Click += (_, __) => Close(null);

        // `UpdateLane` is also called directly, so the host holds the API panel even if setting
        // `Checked` raises no change event.
        _apiLaneRadio.Checked = true;
        UpdateLane();

        // The root layout is built last because it adds `_laneHost` and `_statusPanel`, which are
        // already filled in by this point.
        Content = BuildRootLayout();
    }

    private Control BuildRootLayout()
    {
        // Stacks the header labels, cards, lane host, status panel and action row from top to
        // bottom, 14 px apart.
        var root = new DynamicLayout
        {
            Padding = new Padding(24),
            Spacing = new Size(0, 14)
        };

        AddCenteredRow(root, CreateLabel("GUIDE ACCESS", AccentColor, TextAlignment.Center, ContentWidth));
        AddCenteredRow(root, CreateLabel("画图匠插件登录 / 访问入口", PrimaryTextColor, TextAlignment.Center, ContentWidth));
        AddCenteredRow(root, CreateLabel("默认使用现有 LORLARIA API Key 直连。短信首次注册后会在 Rhino 内嵌网页中强制设密码，并自动恢复到可用状态。", SecondaryTextColor, TextAlignment.Center, ContentWidth));
        root.Add(BuildBrandCard());
        root.Add(BuildInfoStrip());
        root.Add(BuildLaneSelectorCard());
        root.Add(_laneHost);
        root.Add(_statusPanel);
        root.Add(BuildActionRow());
        // A trailing null row soaks up spare height, so the content stays at the top when the
        // window is taller than needed.
        root.Add(null);

        // The layout is wrapped in a scroll view, so content below the minimum window height can
        // still be reached; `ExpandContentWidth` stretches it to the window width.
        return new Scrollable
        {
            Border = BorderType.None,
            ExpandContentWidth = true,
            BackgroundColor = ShellBackground,
            Content = root
        };
    }

    /// <summary>
    /// Shows the logo and QR images side by side above a text card. Either image is left out if it
    /// failed to load.
    /// </summary>
    private Control BuildBrandCard()
    {
        var content = new DynamicLayout
        {
            Padding = new Padding(0),
            Spacing = new Size(0, 8)
        };
        content.Add(CreateLabel("访问模式", AccentStrongColor, TextAlignment.Left, 488));
        content.Add(CreateLabel("API Key 和 Guide Auth 账号状态保持分离。remote 命令继续走原有 API Key / billing 路径。", SecondaryTextColor, TextAlignment.Left, 488));

        var imageRow = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 24
        };

        if (_logoImage != null)
            imageRow.Items.Add(new StackLayoutItem(new ImageView { Image = _logoImage, Size = new Size(112, 112) }));

        if (_qrImage != null)
            imageRow.Items.Add(new StackLayoutItem(new ImageView { Image = _qrImage, Size = new Size(112, 112) }));

        var imageLayout = new DynamicLayout
        {
            Padding = new Padding(0),
            Spacing = new Size(0, 14)
        };
        // If both images failed to load, the empty image row is skipped, so no blank gap is left
        // above the text card.
        if (imageRow.Items.Count > 0)
            AddCenteredRow(imageLayout, imageRow);
        imageLayout.Add(new Panel
        {
            BackgroundColor = CardBackground,
            Padding = new Padding(14),
            Content = content
        });

        return new Panel
        {
            BackgroundColor = CardMutedBackground,
            Padding = new Padding(18),
            Content = imageLayout
        };
    }

    /// <summary>
    /// Two equal-width cells show device name and plugin version; the `true` on each cell lets both
    /// scale to share the row width.
    /// </summary>
    private Control BuildInfoStrip()
    {
        var table = new TableLayout();
        table.Padding = new Padding(0);
        table.Spacing = new Size(10, 0);
        table.Rows.Add(new TableRow(
            new TableCell(BuildInfoCard("当前设备", _deviceName), true),
            new TableCell(BuildInfoCard("插件版本", _pluginVersion), true))
        { ScaleHeight = true });
        return table;
    }

    private static Control BuildInfoCard(string title, string value)
    {
        var layout = new DynamicLayout
        {
            Padding = new Padding(12, 10),
            Spacing = new Size(0, 4)
        };
        layout.Add(CreateLabel(title, SecondaryTextColor, TextAlignment.Left, 263));
        // A blank or whitespace value is shown as "-", so an empty card always still shows
        // something.
        layout.Add(CreateLabel(string.IsNullOrWhiteSpace(value) ? "-" : value, PrimaryTextColor, TextAlignment.Left, 263));

        return new Panel
        {
            BackgroundColor = CardBackground,
            Content = layout
        };
    }

    private Control BuildLaneSelectorCard()
    {
        var layout = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Items =
            {
                new StackLayoutItem(_apiLaneRadio),
                new StackLayoutItem(_passwordLaneRadio),
                new StackLayoutItem(_smsLaneRadio)
            }
        };

        return new Panel
        {
            BackgroundColor = CardBackground,
            Padding = new Padding(16, 14),
            Content = layout
        };
    }

    private Control BuildApiLanePanel()
    {
        var layout = CreateCardLayout();
        layout.Add(CreateLabel("默认入口", AccentColor, TextAlignment.Left, ContentWidth));
        layout.Add(CreateLabel("继续使用现有 LORLARIA API Key。该路径不会写入 Guide Auth 会话，也不会影响 remote 计费逻辑。", SecondaryTextColor, TextAlignment.Left, ContentWidth));
        layout.Add(CreateFieldBlock("LORLARIA API Key", _apiKeyBox));
        layout.Add(CreateLabel("若本机已保存 API Key，可直接点击“保存并进入”。", SecondaryTextColor, TextAlignment.Left, ContentWidth));
        return WrapCard(layout);
    }

    private Control BuildPasswordLanePanel()
    {
        var layout = CreateCardLayout();
        layout.Add(CreateLabel("手机号 + 密码", AccentColor, TextAlignment.Left, ContentWidth));
        layout.Add(CreateLabel("已有账号可直接用手机号和密码进入插件。", SecondaryTextColor, TextAlignment.Left, ContentWidth));
        layout.Add(CreateFieldBlock("手机号", _passwordPhoneBox));
        layout.Add(CreateFieldBlock("密码", _passwordBox));
        return WrapCard(layout);
    }

    private Control BuildSmsLanePanel()
    {
        var layout = CreateCardLayout();
        layout.Add(CreateLabel("手机号 + 验证码", AccentColor, TextAlignment.Left, ContentWidth));
        layout.Add(CreateLabel("短信首次注册后必须先设密码。设密码和可跳过的公司/邮箱页都会在 Rhino 内嵌网页里完成。", SecondaryTextColor, TextAlignment.Left, ContentWidth));
        layout.Add(CreateFieldBlock("手机号", _smsPhoneBox));
        layout.Add(CreateSmsCodeBlock());
        return WrapCard(layout);
    }

    private static DynamicLayout CreateCardLayout()
    {
        return new DynamicLayout
        {
            Padding = new Padding(18),
            Spacing = new Size(0, 10)
        };
    }

    private static Control WrapCard(DynamicLayout layout)
    {
        return new Panel
        {
            BackgroundColor = CardBackground,
            Content = layout
        };
    }

    /// <summary>
    /// Puts a caption label above any editor, 6 px apart. The editor keeps its own size.
    /// </summary>
    private static Control CreateFieldBlock(string label, Control editor)
    {
        var block = new DynamicLayout
        {
            Padding = new Padding(0),
            Spacing = new Size(0, 6)
        };
        block.Add(CreateLabel(label, SecondaryTextColor, TextAlignment.Left, ContentWidth));
        block.Add(editor);
        return block;
    }

    /// <summary>
    /// Like `CreateFieldBlock`, but the code box and send button share one row. The trailing null
    /// item is a spacer that keeps both on the left.
    /// </summary>
    private Control CreateSmsCodeBlock()
    {
        var block = new DynamicLayout
        {
            Padding = new Padding(0),
            Spacing = new Size(0, 6)
        };
        block.Add(CreateLabel("验证码", SecondaryTextColor, TextAlignment.Left, ContentWidth));
        block.Add(new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Items =
            {
                new StackLayoutItem(_smsCodeBox),
                new StackLayoutItem(_sendSmsButton),
                null
            }
        });
        return block;
    }

    private Control BuildActionRow()
    {
        // The null item between the buttons is a spacer: it keeps the portal button at the left
        // and pushes cancel and primary to the right edge.
        return new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Items =
            {
                new StackLayoutItem(_openPortalButton),
                null,
                new StackLayoutItem(_cancelButton),
                new StackLayoutItem(_primaryButton)
            }
        };
    }

    /// <summary>
    /// Checks the password lane, then the SMS lane, and falls back to the API lane when neither is
    /// checked. The portal button shows only in the API lane.
    /// </summary>
    private void UpdateLane()
    {
        if (_passwordLaneRadio.Checked)
        {
            _laneHost.Content = _passwordLanePanel;
            _primaryButton.Text = "登录并进入";
            _openPortalButton.Visible = false;
            return;
        }

        if (_smsLaneRadio.Checked)
        {
            _laneHost.Content = _smsLanePanel;
            _primaryButton.Text = "验证并继续";
            _openPortalButton.Visible = false;
            return;
        }

        _laneHost.Content = _apiLanePanel;
        _primaryButton.Text = "保存并进入";
        _openPortalButton.Visible = true;
    }

    /// <summary>
    /// Dispatches on the same radio order as `UpdateLane`, so the button label and the action it
    /// runs always match.
    /// </summary>
    private async System.Threading.Tasks.Task HandlePrimaryActionAsync()
    {
        if (_passwordLaneRadio.Checked)
        {
            await LoginWithPasswordAsync().ConfigureAwait(true);
            return;
        }

        if (_smsLaneRadio.Checked)
        {
            await LoginWithSmsAsync().ConfigureAwait(true);
            return;
        }

        await SaveApiKeyAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Runs synchronously inside a Task-returning method: validation and saving happen on the
    /// calling thread, and a completed task is returned on every path.
    /// </summary>
    private System.Threading.Tasks.Task SaveApiKeyAsync()
    {
        // A null box text becomes empty before trimming, so a key made only of spaces fails the
        // check below.
        var apiKey = (_apiKeyBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            SetStatus("请输入 LORLARIA API Key。", true);
            return System.Threading.Tasks.Task.CompletedTask;
        }

        SetBusy(true, "正在校验 API Key...");
        try
        {
            // The key is stored only when validation returns without throwing; any exception skips
            // saving and shows its message instead.
            LorlariaRemoteApiClient.ValidateApiKey(apiKey);
            LorlariaRemoteSettings.SetApiKey(apiKey);
            Result = new PluginLoginResult
            {
                AccessKind = PluginAccessKind.ApiKeyOnly
            };
            // `Close` runs before the `finally`, so `SetBusy(false)` still re-enables the controls
            // of a dialog that is already closing.
            Close(Result);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
        }
        finally
        {
            // `SetBusy` is called with no message here, so it leaves the status text alone and any
            // error set in the catch stays on screen.
            SetBusy(false);
        }

        return System.Threading.Tasks.Task.CompletedTask;
    }

    private async System.Threading.Tasks.Task LoginWithPasswordAsync()
    {
        var phone = (_passwordPhoneBox.Text ?? string.Empty).Trim();
        // The password is trimmed like the phone number, so leading or trailing spaces typed into
        // the password are not sent.
        var password = (_passwordBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(phone) || string.IsNullOrWhiteSpace(password))
        {
            SetStatus("手机号和密码不能为空。", true);
            return;
        }

        SetBusy(true, "正在登录...");
        try
        {
            var response = await _client.PasswordLoginAsync(phone, password).ConfigureAwait(true);
            // The account lookup only enriches the user record; if it fails, login still completes
            // with a fallback record built from the phone number.
            var user = await HydrateAccountAsync(response, phone).ConfigureAwait(true);
            CompleteGuideLogin(response, user);
        }
        catch (PluginAuthApiException ex)
        {
            SetStatus(ex.Message, true);
        }
        catch (Exception ex)
        {
            SetStatus("登录失败: " + ex.Message, true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async System.Threading.Tasks.Task SendSmsAsync()
    {
        var phone = (_smsPhoneBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(phone))
        {
            SetStatus("请先输入手机号。", true);
            return;
        }

        SetBusy(true, "验证码发送中...");
        try
        {
            // No lane or cooldown check happens here; each click sends a new request and
            // overwrites the stored verification id.
            var response = await _client.SendSMSAsync(phone).ConfigureAwait(true);
            _verificationId = response?.verification_id ?? string.Empty;
            // A null response or cooldown counts as 0. For example, a cooldown of 60 gives the
            // message naming 60 seconds, while 0 gives the plain sent message.
            var cooldown = response?.cooldown_seconds ?? 0;
            SetStatus(cooldown > 0
                ? $"验证码已发送，请在 {cooldown} 秒后重试。"
                : "验证码已发送。");
        }
        catch (PluginAuthApiException ex)
        {
            SetStatus(ex.Message, true);
        }
        catch (Exception ex)
        {
            SetStatus("发送验证码失败: " + ex.Message, true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async System.Threading.Tasks.Task LoginWithSmsAsync()
    {
        var phone = (_smsPhoneBox.Text ?? string.Empty).Trim();
        var smsCode = (_smsCodeBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(phone) || string.IsNullOrWhiteSpace(smsCode))
        {
            SetStatus("手机号和验证码不能为空。", true);
            return;
        }

        // This check runs after the empty-field check, so a user who typed a code without sending
        // one is told to send a code first.
        if (string.IsNullOrWhiteSpace(_verificationId))
        {
            SetStatus("请先发送验证码。", true);
            return;
        }

        SetBusy(true, "正在验证短信并登录...");
        try
        {
            var response = await _client.LoginAsync(phone, _verificationId, smsCode).ConfigureAwait(true);
            var user = await HydrateAccountAsync(response, phone).ConfigureAwait(true);
            // An account without a password must finish embedded onboarding before login
            // completes; returning early on failure leaves the dialog open with an error.
            if (!user.has_password)
            {
                var onboardingResult = await RunMandatoryOnboardingAsync(response, phone).ConfigureAwait(true);
                if (!onboardingResult.Success)
                {
                    SetStatus(string.IsNullOrWhiteSpace(onboardingResult.Message) ? "设密码流程未完成。" : onboardingResult.Message, true);
                    return;
                }

                // Onboarding returns a new token set that replaces the one from the SMS login, and
                // every later step uses the new tokens.
                response.access_token = onboardingResult.AccessToken;
                response.refresh_token = onboardingResult.RefreshToken;
                response.token_type = onboardingResult.TokenType;
                response.expires_in = onboardingResult.ExpiresInSeconds;
                user = await HydrateAccountAsync(response, phone).ConfigureAwait(true);
                // Forced to true because onboarding set the password, and the re-fetch may fail
                // and return the fallback record, whose flag is false.
                user.has_password = true;
            }

            CompleteGuideLogin(response, user);
        }
        catch (PluginAuthApiException ex)
        {
            SetStatus(ex.Message, true);
        }
        catch (Exception ex)
        {
            SetStatus("登录失败: " + ex.Message, true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Always returns a user and never throws. It starts from a record with the given phone and an
    /// "active" status. Any failure, or a response without a user, keeps that record. A server user
    /// with a blank phone or status gets the same fallbacks filled in.
    /// </summary>
    private async System.Threading.Tasks.Task<PluginAuthUserInfo> HydrateAccountAsync(PluginAuthLoginResponse response, string fallbackPhone)
    {
        var user = new PluginAuthUserInfo
        {
            phone = fallbackPhone,
            status = "active"
        };

        try
        {
            var accountResponse = await _client.GetCurrentAccountAsync(response.access_token, response.token_type).ConfigureAwait(true);
            if (accountResponse?.user != null)
            {
                user = accountResponse.user;
                if (string.IsNullOrWhiteSpace(user.phone))
                    user.phone = fallbackPhone;
                if (string.IsNullOrWhiteSpace(user.status))
                    user.status = "active";
            }
        }
        catch
        {
        }

        return user;
    }

    private async System.Threading.Tasks.Task<PluginEmbeddedOnboardingResult> RunMandatoryOnboardingAsync(PluginAuthLoginResponse response, string phone)
    {
        // Needs the plugin instance and a non-blank web interface URL; without them a failed
        // result comes back and no embedded page opens.
        if (ModelingCommandsPlugin.Instance == null ||
            !ModelingCommandsPlugin.Instance.TryEnsureWebInterface(out string webInterfaceUrl) ||
            string.IsNullOrWhiteSpace(webInterfaceUrl))
            return new PluginEmbeddedOnboardingResult { Success = false, Message = "无法启动 Rhino 内嵌网页回调服务。" };

        string sessionId = PluginEmbeddedOnboardingRegistry.CreateSessionId();
        // The session id is escaped into the callback query so the callback can be matched to this
        // onboarding run. The base URL is joined with no separator, so it has to end with a slash
        // for the path to form.
        string callbackUrl = webInterfaceUrl + "api/plugin-auth/callback?session=" + Uri.EscapeDataString(sessionId);
        string startUrl = BuildOnboardingUrl(response, phone, callbackUrl);
        return await PluginEmbeddedOnboardingFlow.RunAsync(new PluginEmbeddedOnboardingRequest
        {
            SessionId = sessionId,
            StartUrl = startUrl,
            Title = "设置密码并完成资料"
        }).ConfigureAwait(true);
    }

    /// <summary>
    /// Non-secret values (callback, phone, step) go in the query string, while the tokens go in the
    /// fragment. A URI fragment is not sent to the server in the HTTP request.
    /// </summary>
    private static string BuildOnboardingUrl(PluginAuthLoginResponse response, string phone, string callbackUrl)
    {
        var builder = new UriBuilder(PluginOnboardingUrl)
        {
            Query =
                "callback=" + Uri.EscapeDataString(callbackUrl) +
                "&phone=" + Uri.EscapeDataString(phone ?? string.Empty) +
                "&step=set-password"
        };

        builder.Fragment =
            "access_token=" + Uri.EscapeDataString(response.access_token ?? string.Empty) +
            "&refresh_token=" + Uri.EscapeDataString(response.refresh_token ?? string.Empty) +
            "&token_type=" + Uri.EscapeDataString(string.IsNullOrWhiteSpace(response.token_type) ? "Bearer" : response.token_type) +
            "&expires_in=" + Uri.EscapeDataString(response.expires_in.ToString());

        return builder.Uri.ToString();
    }

    /// <summary>
    /// Shared by the password and SMS lanes. It copies the token fields as they are and replaces a
    /// null user with an empty record, so consumers never receive a null `User`.
    /// </summary>
    private void CompleteGuideLogin(PluginAuthLoginResponse response, PluginAuthUserInfo user)
    {
        Result = new PluginLoginResult
        {
            AccessKind = PluginAccessKind.GuideSession,
            AccessToken = response.access_token,
            RefreshToken = response.refresh_token,
            TokenType = response.token_type,
            ExpiresInSeconds = response.expires_in,
            User = user ?? new PluginAuthUserInfo()
        };
        Close(Result);
    }

    /// <summary>
    /// Toggles every input, radio and button together, cancel included, so the dialog cannot be
    /// dismissed or changed while a request runs. A blank message leaves the current status
    /// untouched.
    /// </summary>
    private void SetBusy(bool busy, string message = "")
    {
        _apiLaneRadio.Enabled = !busy;
        _passwordLaneRadio.Enabled = !busy;
        _smsLaneRadio.Enabled = !busy;
        _apiKeyBox.Enabled = !busy;
        _passwordPhoneBox.Enabled = !busy;
        _passwordBox.Enabled = !busy;
        _smsPhoneBox.Enabled = !busy;
        _smsCodeBox.Enabled = !busy;
        _openPortalButton.Enabled = !busy;
        _sendSmsButton.Enabled = !busy;
        _primaryButton.Enabled = !busy;
        _cancelButton.Enabled = !busy;

        if (!string.IsNullOrWhiteSpace(message))
            SetStatus(message);
    }

    /// <summary>
    /// The error flag sets both the text color and the panel background; non-error messages reset
    /// both to the neutral colors.
    /// </summary>
    private void SetStatus(string message, bool isError = false)
    {
        _statusLabel.Text = message ?? string.Empty;
        _statusLabel.TextColor = isError ? ErrorTextColor : SecondaryTextColor;
        _statusPanel.BackgroundColor = isError ? ErrorPanelColor : SuccessPanelColor;
    }

    private void OpenPortal()
    {
        // On success nothing changes in the dialog; on failure the launcher's error text is
        // appended to the message when one is given.
        if (ExternalBrowserLauncher.TryOpen(PortalUrl, out var error))
            return;

        SetStatus(string.IsNullOrWhiteSpace(error) ? "打开官网失败。" : $"打开官网失败：{error}", true);
    }

    private static void ConfigureTextBox(TextBox textBox, int width = InputWidth)
    {
        textBox.Width = width;
        textBox.Height = 36;
        textBox.TextColor = PrimaryTextColor;
    }

    /// <summary>
    /// Unlike `ConfigureTextBox`, this sets no text color, so password boxes keep the platform's
    /// default text color.
    /// </summary>
    private static void ConfigurePasswordBox(PasswordBox textBox, int width = InputWidth)
    {
        textBox.Width = width;
        textBox.Height = 36;
    }

    private static Label CreateLabel(string text, Color color, TextAlignment alignment = TextAlignment.Left, int width = ContentWidth)
    {
        return new Label
        {
            Text = text ?? string.Empty,
            TextColor = color,
            TextAlignment = alignment,
            Wrap = WrapMode.Word,
            Width = width
        };
    }

    private static void AddCenteredRow(DynamicLayout layout, Control control)
    {
        // The nulls on both sides act as expanding spacers in their own row, which centers the
        // control horizontally.
        layout.AddSeparateRow(null, control, null);
    }

    private static Image TryLoadBrandImage(string fileName)
    {
        // The plugin assembly's folder is tried before the application base folder, and blank
        // roots are skipped. The first file that exists and loads wins.
        var roots = new[]
        {
            Path.GetDirectoryName(typeof(ModelingCommandsPlugin).Assembly.Location) ?? string.Empty,
            AppDomain.CurrentDomain.BaseDirectory ?? string.Empty
        };

        foreach (var root in roots)
        {
            if (string.IsNullOrWhiteSpace(root))
                continue;
            var path = Path.Combine(root, "EmbeddedResources", "画图匠 logo", fileName);
            if (!File.Exists(path))
                continue;

            try
            {
                // A file that exists but fails to load is skipped quietly and the next root is
                // tried; null comes back when no root yields an image.
                return new Bitmap(path);
            }
            catch
            {
            }
        }

        return null;
    }
}
