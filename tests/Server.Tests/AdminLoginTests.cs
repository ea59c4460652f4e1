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
        var after = await admin.Http.GetAsync("/admin");
        Assert.Equal(HttpStatusCode.Redirect, after.StatusCode);
        Assert.Equal("/admin/login", after.Headers.Location!.OriginalString);
    }
}
