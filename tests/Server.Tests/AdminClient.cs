using System.Net;
using System.Text.RegularExpressions;

namespace Server.Tests;

/// <summary>
/// An HTTP client with a logged-in admin session: registers a game account over the protocol,
/// raises its role in the database, and logs in through /admin/login. Keeps cookies, and finds the
/// antiforgery token of the last page for posts.
/// </summary>
public sealed class AdminClient : IDisposable
{
    public HttpClient Http { get; }
    public string Username { get; }
    public ulong AccountId { get; private set; }
    public string Token { get; private set; } = "";
    private readonly ServerFixture _f;

    private AdminClient(ServerFixture f, string username)
    {
        _f = f;
        Username = username;
        Http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false })
        { BaseAddress = new Uri(f.BaseUrl) };
    }

    public static async Task<AdminClient> LoginAsync(ServerFixture f, int role = 30)
    {
        var c = new AdminClient(f, "adm" + Guid.NewGuid().ToString("N")[..10]);
        await using (var game = await GameClient.ConnectAsync(f))
            (c.Token, c.AccountId) = await game.RegisterAndLoginAsync(c.Username);
        await f.ExecuteAsync("UPDATE accounts SET Role=@r WHERE Id=@id", ("@r", role), ("@id", c.AccountId));
        var res = await c.PostFormAsync("/admin/login", new Dictionary<string, string> { ["Username"] = c.Username, ["Password"] = "password123" });
        if (res.StatusCode != HttpStatusCode.Redirect) throw new InvalidOperationException("admin login failed: " + await res.Content.ReadAsStringAsync());
        return c;
    }

    public static string? AntiforgeryToken(string html) =>
        Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"") is { Success: true } m ? m.Groups[1].Value : null;

    public async Task<string> GetStringAsync(string url)
    {
        var res = await Http.GetAsync(url);
        var body = await res.Content.ReadAsStringAsync();
        if (res.StatusCode != HttpStatusCode.OK) throw new HttpRequestException($"GET {url}: {(int)res.StatusCode} {body}");
        return body;
    }

    /// <summary>Posts a form to a page (with ?handler=X where given), taking the antiforgery token from a GET of formPage (default: url).</summary>
    public Task<HttpResponseMessage> PostFormAsync(string url, Dictionary<string, string> fields, string? formPage = null)
        => PostFormAsync(url, fields.ToList(), formPage);

    /// <summary>Posts repeated keys (such as resist_name[]) as well.</summary>
    public async Task<HttpResponseMessage> PostFormAsync(string url, List<KeyValuePair<string, string>> fields, string? formPage = null)
    {
        var page = await Http.GetAsync(formPage ?? url.Split('?')[0]);
        var token = AntiforgeryToken(await page.Content.ReadAsStringAsync());
        if (token != null) fields = new(fields) { new("__RequestVerificationToken", token) };
        return await Http.PostAsync(url, new FormUrlEncodedContent(fields));
    }

    public void Dispose() => Http.Dispose();
}
