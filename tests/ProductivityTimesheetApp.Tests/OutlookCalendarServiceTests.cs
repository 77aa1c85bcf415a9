/*
 * Checks that OutlookCalendarService refuses to work before it can sign in, throwing
 * InvalidOperationException with a message telling the user what to do. With no signed-in email,
 * reading events and sending mail fail with the same message; with an email but an empty
 * GraphClientId, the message names the client id instead.
 */
using ProductivityTimesheetApp.Services;

namespace ProductivityTimesheetApp.Tests;

public class OutlookCalendarServiceTests
{
    [Fact]
    public async Task CallsSayWhatToDoBeforeAnyRequest()
    {
        var settings = AppSettingsService.CreateWithDefaults();
        var service = new OutlookCalendarService(settings);

        var events = await Assert.ThrowsAsync<InvalidOperationException>(() => service.GetEventsForDateAsync(new DateTime(2025, 3, 5)));
        var mail = await Assert.ThrowsAsync<InvalidOperationException>(() => service.SendMailAsync("me@example.com", "Report", "<p>Hi</p>"));
        Assert.Contains("Sign in with Microsoft from Settings", events.Message);
        Assert.Equal(events.Message, mail.Message);

        // Signed in, but with no client id to sign in with.
        settings.Current.SignedInEmail = "me@example.com";
        // The same service instance picks up these changes, so it reads settings.Current when it
        // is called, not when it is built.
        settings.Current.GraphClientId = string.Empty;
        var noClient = await Assert.ThrowsAsync<InvalidOperationException>(() => service.GetEventsForDateAsync(new DateTime(2025, 3, 5)));
        Assert.Contains("client id", noClient.Message);
    }
}
