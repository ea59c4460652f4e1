using System.Net;
using Xunit;

namespace Server.Tests;

[Collection("server")]
public class HealthTests
{
    private readonly ServerFixture _f;
    public HealthTests(ServerFixture f) => _f = f;

    [Fact]
    public async Task LiveAndReadyAnswer200AndWsRefusesPlainHttp()
    {
        using var http = new HttpClient();
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync(_f.BaseUrl + "/health/live")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync(_f.BaseUrl + "/health/ready")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync(_f.BaseUrl + "/ws")).StatusCode);
    }
}
