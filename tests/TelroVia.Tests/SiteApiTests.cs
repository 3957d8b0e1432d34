/*
 * Runs ClientApi against one stubs/site process that the Site class fixture shares, so every test
 * in the class sees the same server state. Tests sign in with the stub's demo account. They check
 * account fields and the Status, Code and localized Message that ApiException carries. They also
 * cover the server list and tunnel config, the public version, plans and tutorials, and the ticket
 * lifecycle.
 */
namespace TelroVia.Tests;

/// <summary>ClientApi (the app's own client) against the running stubs/site.</summary>
public sealed class SiteApiTests(Site site) : IClassFixture<Site>
{
    const string User = "demo@example.com", Password = "demo1234";

    /// <summary>
    /// Gives each caller a new client and its token, and drops the account returned with it.
    /// </summary>
    async Task<(ClientApi Api, string Token)> SignIn()
    {
        var api = site.Api();
        var (token, _) = await api.Login(User, Password, "install-1", "test-pc");
        return (api, token);
    }

    [Fact]
    public async Task Login_reads_account_and_logout_revokes_the_token()
    {
        var api = site.Api();
        var (token, account) = await api.Login(User, Password, "install-1", "test-pc");
        Assert.Equal("Sara", account.FirstName);
        Assert.Equal("test-pc", account.DeviceName);
        Assert.Equal("active", account.Traffic.Status);
        // The stub's quota of 50 GiB (53687091200 bytes) minus 1 GiB used (1073741824 bytes).
        Assert.Equal(53687091200 - 1073741824, account.Traffic.RemainingBytes);
        Assert.Equal("gold", account.Subscription?.PlanTier);
        Assert.Equal(site.Base + "/dashboard", account.DashboardUrl);
        // A second stub account whose traffic is used up reports the exhausted status.
        Assert.Equal("exhausted", (await api.Login("spent@example.com", Password, "install-2", "pc")).account.Traffic.Status);

        Assert.Equal(User, (await api.Account(token)).Identifier);
        // After Logout the same token is refused with 401 and the site's access-denied text.
        await api.Logout(token);
        var e = await Assert.ThrowsAsync<ApiException>(() => api.Account(token));
        Assert.Equal(401, e.Status);
        Assert.Equal("دسترسی رد شد؛ دوباره وارد شو", e.Message);
    }

    [Fact]
    public async Task Wrong_password_gives_the_sites_error()
    {
        var e = await Assert.ThrowsAsync<ApiException>(() => site.Api().Login(User, "nope", "install-1", "pc"));
        Assert.Equal("invalid_credentials", e.Code);
        Assert.Equal("ایمیل/موبایل یا رمز عبور درست نیست", e.Message);
    }

    [Fact]
    public async Task Servers_and_config_give_a_tunnel_for_this_device()
    {
        var (api, token) = await SignIn();
        var server = Assert.Single(await api.Servers(token));
        // Config is sent both keys of a fresh pair, and the returned config carries the private
        // key back.
        var (priv, pub) = Keys.NewKeyPair();
        var cfg = await api.Config(token, server.Id, pub, priv);
        Assert.Equal(server.Id, cfg.Id);
        Assert.Equal(priv, cfg.PrivateKey);
        // The assigned tunnel address must lie inside Plan.TunNet.
        Assert.True(WinNet.InNet(cfg.Address, Plan.TunNet));
        Assert.True(cfg.HasFec);
        Assert.Equal("4", cfg.Awg.Single(kv => kv.Key == "Jc").Value);
        // A repeated request for the same server and key gives the same address.
        Assert.Equal(cfg.Address, (await api.Config(token, server.Id, pub, priv)).Address);

        // An unknown server id is answered with 404.
        var e = await Assert.ThrowsAsync<ApiException>(() => api.Config(token, "nowhere", pub, priv));
        Assert.Equal(404, e.Status);
    }

    [Fact]
    public async Task Latest_plans_and_tutorials_are_read()
    {
        var api = site.Api();
        var latest = await api.Latest();
        // Newer compares version strings, so the site's latest version must rank above 1.0.0.
        Assert.True(ClientApi.Newer(latest!.Version, "1.0.0"));
        var plans = await api.Plans();
        var plan = Assert.Single(plans.Plans);
        Assert.Equal(10, plans.VatPercent);
        Assert.Equal(225000, plan.FinalPriceToman);
        // SiteUrl must turn the plan's image path into a usable address.
        Assert.NotNull(api.SiteUrl(plan.ImageUrl));
        var tutorials = await api.Tutorials();
        Assert.Equal(["t1", "t2"], tutorials.Select(t => t.Id));
        Assert.Equal("image", tutorials[1].Kind);
    }

    [Fact]
    public async Task Ticket_is_created_read_answered_and_closed()
    {
        var (api, token) = await SignIn();
        var thread = await api.CreateTicket(token, "Lag", "Ping jumps");
        var id = thread.Ticket.Id;
        Assert.Equal("open", thread.Ticket.Status);
        await api.Reply(token, id, "Still there");
        var read = await api.Ticket(token, id);
        // Messages keep their order: the opening body first, then the reply.
        Assert.Equal(["Ping jumps", "Still there"], read.Messages.Select(m => m.Body));
        Assert.Contains((await api.Tickets(token)).Tickets, t => t.Id == id);

        Assert.Equal("closed", (await api.CloseTicket(token, id)).Status);
        // A closed ticket refuses replies with the code ticket_closed.
        var e = await Assert.ThrowsAsync<ApiException>(() => api.Reply(token, id, "again"));
        Assert.Equal("ticket_closed", e.Code);

        // A token the site never issued gets the same access-denied message as a revoked one.
        var anon = await Assert.ThrowsAsync<ApiException>(() => api.Tickets("not-a-token"));
        Assert.Equal("دسترسی رد شد؛ دوباره وارد شو", anon.Message);
    }
}
