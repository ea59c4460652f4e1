/*
 * Drives the admin web panel through a logged-in AdminClient against the shared server fixture.
 * One test checks the dashboard content and that logging out sends /admin back to the login page.
 * The other follows the layout's stylesheet link and checks that the served CSS contains some
 * expected utility classes.
 */
using System.Net;
using Xunit;

namespace Server.Tests;

[Collection("server")]
public class AdminLoginTests
{
    private readonly ServerFixture _f;
    public AdminLoginTests(ServerFixture f) => _f = f;

    [Fact]
    public async Task LoginShowsDashboardAndLogoutEndsSession()
    {
        using var admin = await AdminClient.LoginAsync(_f);
        var html = await admin.GetStringAsync("/admin");
        Assert.Contains("Dashboard", html);
        Assert.Contains(admin.Username, html);
        Assert.Contains("id=\"item-count\">19<", html);

        var logout = await admin.Http.GetAsync("/admin/logout");
        Assert.Equal(HttpStatusCode.Redirect, logout.StatusCode);
        // After logout the same client no longer gets the dashboard, and /admin answers with a
        // redirect to the login page.
        var after = await admin.Http.GetAsync("/admin");
        Assert.Equal(HttpStatusCode.Redirect, after.StatusCode);
        Assert.Equal("/admin/login", after.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task LayoutLinksTheServedTailwindStylesheet()
    {
        using var admin = await AdminClient.LoginAsync(_f);
        // Group 1 captures the href of the first stylesheet link on the items page, so the test
        // fetches whatever path the layout actually emits.
        var href = System.Text.RegularExpressions.Regex.Match(await admin.GetStringAsync("/admin/items"), "<link rel=\"stylesheet\" href=\"([^\"]+)\"").Groups[1].Value;
        var css = await admin.Http.GetAsync(href);
        Assert.Equal(HttpStatusCode.OK, css.StatusCode);
        Assert.Equal("text/css", css.Content.Headers.ContentType!.MediaType);
        var body = await css.Content.ReadAsStringAsync();
        foreach (var utility in new[] { ".inset-0", ".grid-cols-", ".bg-green-500", ".h-5" }) Assert.Contains(utility, body);
    }
}
