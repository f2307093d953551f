/*
 * A WPF panel signs the user in to a remote platform, shows the remaining dictation quota, and
 * signs the user out. The only state it shares with the rest of the app is `host.Settings`:
 * `PlatformToken` decides whether the panel counts as signed in, and `PlatformUser` holds the name
 * it displays. `LoginAsync` stores a token and then calls `RefreshBalanceAsync`, which reads
 * `/api/me` and clears the token if the server answers 401. `LogoutAsync` clears the token before
 * it notifies the server. `UpdateState` runs after each token change and switches between the
 * login form and the account buttons.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Net;

namespace WelneZo;

public sealed class AccountPanel : UserControl
{
    /// <summary>
    /// The cast throws `InvalidCastException` if the running application is not `App`, so this
    /// panel can only be built inside it.
    /// </summary>
    private readonly App host = (App)Application.Current;
    private readonly TextBox email = new() { MaxLength = 254, MinWidth = 165, Margin = new Thickness(0, 3, 6, 3), Padding = new Thickness(8, 5, 8, 5) };
    private readonly PasswordBox password = new() { Margin = new Thickness(0, 3, 0, 3), Padding = new Thickness(8, 5, 8, 5) };
    private readonly TextBlock quota = new() { FontSize = 13, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBlock status = new() { FontSize = 11, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
    private readonly CheckBox consent = new() { Content = "同意使用说明与隐私说明中的云端处理方式", FontSize = 11, Margin = new Thickness(0, 4, 0, 4) };
    private readonly StackPanel form = new();
    private readonly WrapPanel accountActions = new() { HorizontalAlignment = HorizontalAlignment.Center };
    private readonly Button login;
    /// <summary>
    /// Holds the token whose balance request is in flight, or an empty string when no request is
    /// running.
    /// </summary>
    private string refreshing = "";
    public AccountPanel()
    {
        var panel = new StackPanel();
        Content = panel;
        panel.Children.Add(form);
        var fields = new Grid();
        fields.ColumnDefinitions.Add(new()); fields.ColumnDefinitions.Add(new());
        var emailPanel = new StackPanel();
        emailPanel.Children.Add(new TextBlock { Text = "邮箱", FontSize = 11 });
        emailPanel.Children.Add(email);
        var passwordPanel = new StackPanel();
        passwordPanel.Children.Add(new TextBlock { Text = "密码（至少 8 位）", FontSize = 11 });
        passwordPanel.Children.Add(password);
        Grid.SetColumn(passwordPanel, 1);
        fields.Children.Add(emailPanel); fields.Children.Add(passwordPanel);
        form.Children.Add(fields); form.Children.Add(consent);
        email.Text = host.Settings.PlatformUser;
        var actions = new WrapPanel(); form.Children.Add(actions);
        // The login button is kept in a field so `LoginAsync` can disable it while a request is
        // pending.
        login = Add(actions, "登录", async () => await LoginAsync());
        Add(actions, "注册账号", () => Open("#register"));
        Add(actions, "忘记密码", () => Open("#reset"));
        Add(accountActions, "充值", () => Open("#recharge"));
        Add(accountActions, "刷新额度", async () => await RefreshBalanceAsync());
        Add(accountActions, "退出账号", async () => await LogoutAsync());
        ((Button)accountActions.Children[^1]).Margin = new(0, 4, 0, 0);
        panel.Children.Add(accountActions);
        // `UpdateState` must run after `form`, `accountActions` and `quota` are in place, because
        // it sets their visibility and text.
        panel.Children.Add(quota); panel.Children.Add(status); UpdateState();
        // With no stored token, this refresh returns at once.
        Loaded += async (_, _) => await RefreshBalanceAsync();
    }
    private static Button Add(Panel panel, string text, Action action)
    {
        var b = new Button { Content = text, FontSize = 11, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 4, 6, 0) };
        b.Click += (_, _) => action(); panel.Children.Add(b); return b;
    }
    /// <summary>
    /// Any trailing slash is trimmed from the endpoint, so an endpoint ending in "/" still yields a
    /// single slash before "account.html". `UseShellExecute` hands the URL to the system's default
    /// handler.
    /// </summary>
    private void Open(string fragment) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(host.Settings.PlatformEndpoint.TrimEnd('/') + "/account.html" + fragment) { UseShellExecute = true });
    /// <summary>
    /// Each call builds a new client with a 15-second timeout, and callers dispose it. An empty
    /// token (as in login) sends no `Authorization` header.
    /// </summary>
    private System.Net.Http.HttpClient Client(string token)
    {
        var c = new System.Net.Http.HttpClient { BaseAddress = new(host.Settings.PlatformEndpoint), Timeout = TimeSpan.FromSeconds(15) };
        if (token.Length > 0) c.DefaultRequestHeaders.Authorization = new("Bearer", token); return c;
    }
    private void UpdateState()
    {
        bool signedIn = host.Settings.PlatformToken.Length > 0;
        form.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        accountActions.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        quota.Text = signedIn ? host.Settings.PlatformUser + " · 正在获取额度…" : "登录后即可长按说话";
    }

    /// <summary>
    /// Signed-out users get the form with focus on the email box, while signed-in users get a quota
    /// refresh instead.
    /// </summary>
    public void ShowLogin()
    {
        if (host.Settings.PlatformToken.Length == 0) { form.Visibility = Visibility.Visible; email.Focus(); return; }
        _ = RefreshBalanceAsync();
    }
    private async Task LoginAsync()
    {
        // The checks run in this order: an active dictation blocks first, then missing consent,
        // then a password under 8 characters.
        if (host.Controller.Busy) { status.Text = "请先结束本次听写。"; return; }
        if (consent.IsChecked != true) { status.Text = "请先同意使用说明与隐私说明。"; return; }
        if (password.Password.Length < 8) { status.Text = "密码至少 8 位。"; return; }
        login.IsEnabled = false; status.Text = "正在登录…";
        try
        {
            using var client = Client("");
            using var response = await client.PostAsync("/api/auth/login", new StringContent(System.Text.Json.JsonSerializer.Serialize(new { username = email.Text.Trim(), password = password.Password }), System.Text.Encoding.UTF8, "application/json"));
            if (!response.IsSuccessStatusCode) { status.Text = "登录失败，请核对邮箱与密码。"; return; }
            using var doc = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync()); var root = doc.RootElement;
            // An account whose role is not "user" is rejected before any token is stored.
            if (root.GetProperty("user").GetProperty("role").GetString() != "user") { status.Text = "请使用客户账号登录。"; return; }
            // The username comes from the server reply, not from the typed text. The provider
            // switches to "platform", the settings are saved, and the main window is told to
            // resync before the quota is fetched.
            host.Settings.PlatformToken = root.GetProperty("token").GetString()!; host.Settings.PlatformUser = root.GetProperty("user").GetProperty("username").GetString()!; host.Settings.Provider = "platform"; Store.SaveSettings(host.Settings); password.Clear(); ((MainWindow)host.MainWindow).SyncPlatformSetting(); UpdateState(); status.Text = "已登录"; await RefreshBalanceAsync();
        }
        catch { status.Text = "平台暂时连接不上，请稍后重试。"; }
        finally { login.IsEnabled = true; }
    }
    /// <summary>
    /// A missing `seconds` field, bad JSON or a timeout all land in the catch block.
    /// </summary>
    public async Task RefreshBalanceAsync()
    {
        var token = host.Settings.PlatformToken;
        // Only one refresh per token runs at a time; Loaded, the refresh button, ShowLogin and a successful
        // login can all trigger one.
        if (token.Length == 0 || refreshing == token) return;
        // The marker is set before the first await, so a second call for the same token returns
        // early.
        refreshing = token;
        try
        {
            using var client = Client(token);
            using var response = await client.GetAsync("/api/me");
            // If a logout or a new login changed the token during the request, the stale result is
            // dropped.
            if (token != host.Settings.PlatformToken) return;
            // A 401 signs the user out locally and shows the form again.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                host.Settings.PlatformToken = "";
                Store.SaveSettings(host.Settings); UpdateState();
                status.Text = "登录已失效，请重新登录。";
                return;
            }
            if (!response.IsSuccessStatusCode) { status.Text = "暂时无法获取额度，请稍后刷新。"; return; }
            var json = await response.Content.ReadAsStringAsync();
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            // The token is checked again because reading the body was another await.
            if (token != host.Settings.PlatformToken) return;
            int seconds = doc.RootElement.GetProperty("seconds").GetInt32();
            // For example, 125 seconds is shown as 2 minutes 5 seconds.
            quota.Text = host.Settings.PlatformUser + $" · 剩余 {seconds / 60} 分 {seconds % 60} 秒";
            status.Text = seconds == 0 ? "额度不足，请充值后使用。" : "";
        }
        catch
        {
            if (token == host.Settings.PlatformToken) status.Text = "无法获取额度，请检查网络。";
        }
        finally { if (refreshing == token) refreshing = ""; }
    }
    /// <summary>
    /// The token is cleared and saved before the server call, so the user is signed out even when
    /// the platform is unreachable. `PlatformUser` is kept.
    /// </summary>
    private async Task LogoutAsync()
    {
        if (host.Controller.Busy) { status.Text = "请先结束本次听写。"; return; }
        string token = host.Settings.PlatformToken;
        host.Settings.PlatformToken = "";
        Store.SaveSettings(host.Settings);
        UpdateState(); status.Text = "已退出账号";
        try
        {
            using var client = Client(token);
            // The response is ignored, and the catch block swallows any failure.
            await client.PostAsync("/api/auth/logout", new StringContent("{}", System.Text.Encoding.UTF8, "application/json"));
        }
        catch { }
    }
}
