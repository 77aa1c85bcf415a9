/*
 * Runs the sign-in, subscription, trial and update clients against the in-process HTTP servers
 * that StandInsFixture starts, shared with this class through the Collection attribute. Server
 * state is set through static helpers such as HostedAccountStandIn.AddUser and
 * UpdateFeedStandIn.SetVersion, and the tests find the servers through the SupabaseUrl metadata.
 * SignInAsync gets a real token over HTTP, so subscription and trial calls carry a session the
 * server knows.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using ProductivityTimesheetApp.Infrastructure;
using ProductivityTimesheetApp.Models;
using ProductivityTimesheetApp.Services;
using StandIns;

namespace ProductivityTimesheetApp.Tests;

[Collection(StandInsCollection.Name)]
public class ShellTests
{
    /// <summary>
    /// Read from the assembly metadata; StandInsFixture listens on the same host and port.
    /// </summary>
    private static readonly string ServiceUrl = ApplicationInfo.GetMetadata("SupabaseUrl");

    /// <summary>
    /// A session as the program holds one after signing in; the stand-in issues its token.
    /// </summary>
    private static async Task<SupabaseAuthSession> SignInAsync(string email, string password)
    {
        // The user must exist on the server before the token request below, or the request has no
        // account to match.
        HostedAccountStandIn.AddUser(email, password);
        using var client = new HttpClient();
        client.DefaultRequestHeaders.Add("apikey", "test");
        using var response = await client.PostAsJsonAsync($"{ServiceUrl}/auth/v1/token?grant_type=password", new { email, password });
        var body = (await response.Content.ReadFromJsonAsync<JsonObject>())!;
        // The user id and access token are taken from the JSON reply; the ! operators throw if
        // either is missing.
        return new SupabaseAuthSession { Email = email, UserId = (string)body["user"]!["id"]!, AccessToken = (string)body["access_token"]! };
    }

    [Fact]
    public async Task SignInIsRefusedForAWrongPasswordAndForEmptyFields()
    {
        HostedAccountStandIn.AddUser("ann@example.com", "right-password");
        var auth = new SupabaseAuthService();

        var wrong = await auth.SignInAsync("ann@example.com", "wrong-password");
        // A whitespace-only email counts as empty, giving the fixed message checked below.
        var empty = await auth.SignInAsync(" ", "");

        Assert.False(wrong.IsValid);
        Assert.Contains("Invalid login credentials", wrong.Message);
        Assert.Equal((false, "Please enter both email and password."), (empty.IsValid, empty.Message));
    }

    [Fact]
    public async Task SubscriptionIsUnpaidByDefaultAndValidOnceAnActiveRowExists()
    {
        var session = await SignInAsync("bob@example.com", "secret");
        var subscriptions = new SupabaseSubscriptionService();

        var unpaid = await subscriptions.ValidateSubscriptionAsync(session);
        HostedAccountStandIn.AddSubscription("bob@example.com", "active");
        // The same service instance answers differently once an active row exists, so it asks the
        // server on each call.
        var paid = await subscriptions.ValidateSubscriptionAsync(session);

        Assert.Equal((false, "No active subscription was found for this account."), (unpaid.IsValid, unpaid.Message));
        Assert.True(paid.IsValid);
    }

    [Fact]
    public async Task TrialStartIsRefusedAndAnUnknownSessionMustSignInAgain()
    {
        var session = await SignInAsync("cy@example.com", "secret");
        var trials = new IndividualTrialService();

        var refused = await trials.StartTrialAsync(session);
        // A token the server does not know sets IsInvalidSession, while a known account that is
        // refused does not, so callers can tell a session that needs a new sign-in from a trial
        // that is not allowed.
        var stale = await trials.StartTrialAsync(new SupabaseAuthSession { AccessToken = "expired" });

        Assert.False(refused.IsValid);
        Assert.False(refused.IsInvalidSession);
        Assert.Equal("A free trial cannot be started for this account.", refused.Message);
        Assert.True(stale.IsInvalidSession);
    }

    [Fact]
    public async Task UpdateCheckAnswersAvailableUpToDateSkippedAndFailed()
    {
        try
        {
            var settings = AppSettingsService.CreateWithDefaults();
            var updates = new UpdateCheckService(settings);
            // With default settings no check has been recorded, so a check is due.
            Assert.True(updates.IsCheckDue(DateTimeOffset.UtcNow));

            UpdateFeedStandIn.SetVersion("9.1.0");
            var (available, update) = await updates.CheckAsync();
            Assert.Equal(UpdateCheckStatus.Available, available);
            Assert.Equal("9.1.0", update!.LatestVersion);
            Assert.EndsWith("/downloads/9.1.0", update.DownloadUri.AbsoluteUri);
            // A finished check records its time: another is not due now, but is due one day later.
            Assert.False(updates.IsCheckDue(DateTimeOffset.UtcNow));
            Assert.True(updates.IsCheckDue(DateTimeOffset.UtcNow.AddDays(1)));

            settings.Current.SkippedUpdateVersion = "9.1.0";
            // A feed version equal to SkippedUpdateVersion is reported as Skipped rather than
            // Available.
            Assert.Equal(UpdateCheckStatus.Skipped, (await updates.CheckAsync()).Status);

            UpdateFeedStandIn.SetVersion(ApplicationInfo.Version.ToString(3));
            // A feed version equal to the first three parts of the running version is reported as
            // UpToDate.
            Assert.Equal(UpdateCheckStatus.UpToDate, (await updates.CheckAsync()).Status);

            UpdateFeedStandIn.SetVersion(null);
            // With no version in the feed the check reports Failed instead of throwing.
            Assert.Equal(UpdateCheckStatus.Failed, (await updates.CheckAsync()).Status);
        }
        finally
        {
            // Reset in finally so a failed assertion cannot leave a version or settings file
            // behind for later tests.
            UpdateFeedStandIn.SetVersion(null);
            TestEnvironment.WriteSettings(null);
        }
    }
}
