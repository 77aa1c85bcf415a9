/*
 * Signs a user in to the Supabase auth endpoint with email and password, renews an expired access
 * token with the stored refresh token, and signs out. The resulting session is kept as JSON,
 * encrypted with Windows DPAPI, in one file under DemoMode.DataDirectory. Sign-in and refresh both
 * go through SendAuthRequestAsync, then CreateSession checks the reply and SaveSessionAsync writes
 * it. ValidateLocalSessionAsync reads that file back and chooses between reusing, refreshing or
 * deleting it. Each network send and each session-file operation first calls
 * DemoMode.EnsureNoExternalAccess.
 */
namespace ProductivityTimesheetApp.Services;

using System.Buffers.Text;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using ProductivityTimesheetApp.Infrastructure;
using ProductivityTimesheetApp.Models;

public sealed class SupabaseAuthService
{
    /// <summary>
    /// Used only when the assembly carries no SupabaseUrl metadata entry; see GetAssemblyMetadata.
    /// </summary>
    private const string DefaultSupabaseUrl = "https://țzpemopauttpptokheej.supabase.co";
    /// <summary>
    /// Used only when the assembly carries no SupabaseAnonKey metadata entry.
    /// </summary>
    private const string DefaultSupabaseAnonKey = "sb_publishable_EV7CqH5NaN5cwANrJ_UW6A_Qc68KqkQ";
    /// <summary>
    /// A token counts as expired one minute early, so one about to lapse is refreshed instead of
    /// reused. For example, a token expiring at 10:00:30 checked at 09:59:45 fails, because
    /// 09:59:45 plus one minute is 10:00:45.
    /// </summary>
    private static readonly TimeSpan ExpirySkew = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Web defaults read property names case-insensitively, and the same options serialize both
    /// request bodies and the saved session file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };
    /// <summary>
    /// One client serves every request from this instance; the parameterless constructor gives it a
    /// 15-second timeout, which surfaces as TaskCanceledException in SignInAsync.
    /// </summary>
    private readonly HttpClient _httpClient;

    public SupabaseAuthService()
        : this(new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
    {
    }

    /// <summary>
    /// The supplied client is stored as is; this class never disposes it, so its timeout and
    /// lifetime stay with the caller.
    /// </summary>
    public SupabaseAuthService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// The checks run in this order: no file means failure; a token valid past the skew succeeds
    /// without any network call; a missing refresh token deletes the file; otherwise the token is
    /// refreshed.
    /// </summary>
    public async Task<SupabaseAuthResult> ValidateLocalSessionAsync()
    {
        try
        {
            var session = await LoadSessionAsync();
            if (session is null)
            {
                return SupabaseAuthResult.Failure("Please sign in.");
            }

            if (IsAccessTokenStillValid(session))
            {
                return SupabaseAuthResult.Success(session.Email, "You are signed in.");
            }

            if (string.IsNullOrWhiteSpace(session.RefreshToken))
            {
                DeleteSession();
                return SupabaseAuthResult.Failure("Your session has expired. Please sign in again.");
            }

            return await RefreshSessionAsync(session.RefreshToken);
        }
        catch
        {
            // Any exception while reading, decrypting or parsing the file removes it, so the next
            // start asks for a fresh sign-in instead of failing again on the same file.
            DeleteSession();
            return SupabaseAuthResult.Failure("Your saved sign-in could not be read. Please sign in again.");
        }
    }

    public async Task<SupabaseAuthResult> SignInAsync(string email, string password)
    {
        // The email is trimmed but the password is not, so any whitespace in a password is sent
        // exactly as typed.
        email = email?.Trim() ?? string.Empty;
        password ??= string.Empty;
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            return SupabaseAuthResult.Failure("Please enter both email and password.");
        }

        try
        {
            var response = await SendAuthRequestAsync(
                "password",
                new
                {
                    email,
                    password,
                });
            // CreateSession throws InvalidDataException when the email or a token is missing; the
            // last catch reports that with a "Sign in failed" prefix.
            var session = CreateSession(response);
            // The session is written only after it has passed CreateSession's checks, so a partial
            // reply never replaces the stored file.
            await SaveSessionAsync(session);
            return SupabaseAuthResult.Success(session.Email, "Signed in.");
        }
        catch (TaskCanceledException)
        {
            // An HttpClient timeout is raised as TaskCanceledException, which is why it gets its
            // own message.
            return SupabaseAuthResult.Failure("The sign-in service did not respond. Please check your internet connection and try again.");
        }
        catch (HttpRequestException exception)
        {
            // SendAuthRequestAsync puts the raw response body in the exception message, which
            // CreateFriendlyAuthError tries to parse. Network-level HttpRequestExceptions also
            // land here, and their text is shown as is.
            return SupabaseAuthResult.Failure(CreateFriendlyAuthError(exception.Message));
        }
        catch (Exception exception)
        {
            return SupabaseAuthResult.Failure($"Sign in failed: {exception.Message}");
        }
    }

    /// <summary>
    /// Returns whatever is on disk without checking expiry. Decryption or parse errors reach the
    /// caller, unlike in ValidateLocalSessionAsync.
    /// </summary>
    public Task<SupabaseAuthSession?> GetCurrentSessionAsync()
    {
        return LoadSessionAsync();
    }

    public void ClearLocalSession()
    {
        DeleteSession();
    }

    /// <summary>
    /// The server-side logout is best effort: its errors are swallowed, and the finally block
    /// deletes the local file whether or not the request succeeded.
    /// </summary>
    public async Task SignOutAsync()
    {
        try
        {
            var session = await LoadSessionAsync();
            if (session is not null && !string.IsNullOrWhiteSpace(session.AccessToken))
            {
                using var request = new HttpRequestMessage(
                    HttpMethod.Post,
                    $"{GetSupabaseUrl()}/auth/v1/logout?scope=local");
                request.Headers.Add("apikey", GetSupabaseAnonKey());
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                DemoMode.EnsureNoExternalAccess();
                // The response is disposed unread; its status does not affect the outcome.
                using var _ = await _httpClient.SendAsync(request);
            }
        }
        catch
        {
        }
        finally
        {
            DeleteSession();
        }
    }

    /// <summary>
    /// Any failure, including a rejected refresh token, deletes the stored session, so the same
    /// dead token is not retried on the next start.
    /// </summary>
    private async Task<SupabaseAuthResult> RefreshSessionAsync(string refreshToken)
    {
        try
        {
            var response = await SendAuthRequestAsync(
                "refresh_token",
                new
                {
                    refresh_token = refreshToken,
                });
            var session = CreateSession(response);
            await SaveSessionAsync(session);
            return SupabaseAuthResult.Success(session.Email, "Your sign-in was refreshed.");
        }
        catch
        {
            DeleteSession();
            return SupabaseAuthResult.Failure("Your sign-in expired. Please sign in again.");
        }
    }

    /// <summary>
    /// grantType is inserted into the query string unescaped; the two callers pass only fixed
    /// words.
    /// </summary>
    private async Task<SupabaseAuthResponse> SendAuthRequestAsync(string grantType, object body)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            $"{GetSupabaseUrl()}/auth/v1/token?grant_type={grantType}");
        var anonKey = GetSupabaseAnonKey();
        request.Headers.Add("apikey", anonKey);
        // The anon key also serves as the bearer token because no user token exists yet during
        // sign-in or refresh.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", anonKey);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Content = new StringContent(
            JsonSerializer.Serialize(body, JsonOptions),
            Encoding.UTF8,
            "application/json");

        DemoMode.EnsureNoExternalAccess();
        using var response = await _httpClient.SendAsync(request);
        var responseContent = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            // A non-success status throws with the response body as the message; this is the text
            // that CreateFriendlyAuthError later parses.
            throw new HttpRequestException(responseContent);
        }

        // A body of JSON null deserializes to null and is turned into InvalidDataException.
        return JsonSerializer.Deserialize<SupabaseAuthResponse>(responseContent, JsonOptions)
            ?? throw new InvalidDataException("The sign-in service returned an empty response.");
    }

    /// <summary>
    /// The email and both tokens are required, but UserId may be empty; the subscription check then
    /// filters by email instead.
    /// </summary>
    private static SupabaseAuthSession CreateSession(SupabaseAuthResponse response)
    {
        var email = response.User?.Email?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(email))
        {
            throw new InvalidDataException("The sign-in response did not include a user email.");
        }

        if (string.IsNullOrWhiteSpace(response.AccessToken) || string.IsNullOrWhiteSpace(response.RefreshToken))
        {
            throw new InvalidDataException("The sign-in response did not include a complete session.");
        }

        return new SupabaseAuthSession
        {
            UserId = response.User?.Id?.Trim() ?? string.Empty,
            Email = email,
            AccessToken = response.AccessToken,
            RefreshToken = response.RefreshToken,
            ExpiresAtUtc = GetExpiresAt(response),
            SavedAtUtc = DateTimeOffset.UtcNow,
        };
    }

    /// <summary>
    /// The absolute expires_at (Unix seconds) wins when it is positive; otherwise expires_in counts
    /// from now, defaulting to 3600 seconds. For example, expires_in 1800 received at 12:00 UTC
    /// gives 12:30 UTC.
    /// </summary>
    private static DateTimeOffset GetExpiresAt(SupabaseAuthResponse response)
    {
        if (response.ExpiresAt is > 0)
        {
            return DateTimeOffset.FromUnixTimeSeconds(response.ExpiresAt.Value);
        }

        var expiresIn = response.ExpiresIn is > 0 ? response.ExpiresIn.Value : 3600;
        return DateTimeOffset.UtcNow.AddSeconds(expiresIn);
    }

    /// <summary>
    /// A session with no email is also treated as invalid, so it goes down the refresh path.
    /// </summary>
    private static bool IsAccessTokenStillValid(SupabaseAuthSession session)
    {
        return !string.IsNullOrWhiteSpace(session.AccessToken) &&
            !string.IsNullOrWhiteSpace(session.Email) &&
            session.ExpiresAtUtc > DateTimeOffset.UtcNow.Add(ExpirySkew);
    }

    /// <summary>
    /// Returns null only when the file is absent; a decrypt or JSON failure throws.
    /// </summary>
    private static async Task<SupabaseAuthSession?> LoadSessionAsync()
    {
        DemoMode.EnsureNoExternalAccess();
        var path = GetSessionPath();
        if (!File.Exists(path))
        {
            return null;
        }

        var protectedBytes = await File.ReadAllBytesAsync(path);
        // DPAPI under the current-user scope can decrypt only data protected by the same Windows
        // user.
        var bytes = WindowsUserDataProtection.Unprotect(protectedBytes);
        var json = Encoding.UTF8.GetString(bytes);
        return JsonSerializer.Deserialize<SupabaseAuthSession>(json, JsonOptions);
    }

    private static async Task SaveSessionAsync(SupabaseAuthSession session)
    {
        DemoMode.EnsureNoExternalAccess();
        var json = JsonSerializer.Serialize(session, JsonOptions);
        var unprotected = Encoding.UTF8.GetBytes(json);
        var protectedBytes = WindowsUserDataProtection.Protect(unprotected);
        var path = GetSessionPath();
        // The directory is created first so the write works on first run; an existing file is
        // overwritten.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllBytesAsync(path, protectedBytes);
    }

    /// <summary>
    /// Errors while deleting are swallowed so that callers in catch and finally blocks cannot throw
    /// from here; the DemoMode guard sits outside the try and can still throw.
    /// </summary>
    private static void DeleteSession()
    {
        DemoMode.EnsureNoExternalAccess();
        try
        {
            var path = GetSessionPath();
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    private static string GetSessionPath()
    {
        return Path.Combine(DemoMode.DataDirectory, "supabase-auth-session.bin");
    }

    private static string GetSupabaseUrl()
    {
        // The trailing slash is trimmed because callers append paths that start with "/".
        return GetAssemblyMetadata("SupabaseUrl", DefaultSupabaseUrl).TrimEnd('/');
    }

    private static string GetSupabaseAnonKey()
    {
        return GetAssemblyMetadata("SupabaseAnonKey", DefaultSupabaseAnonKey);
    }

    /// <summary>
    /// Takes the first AssemblyMetadataAttribute whose key matches exactly (case-sensitive) and
    /// trims its value; the fallback applies when no match exists or its value is null.
    /// </summary>
    private static string GetAssemblyMetadata(string key, string fallback)
    {
        return Assembly.GetExecutingAssembly()
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => string.Equals(attribute.Key, key, StringComparison.Ordinal))
            ?.Value
            ?.Trim()
            ?? fallback;
    }

    /// <summary>
    /// A JSON error body yields its best message field. When the body is not JSON or has no
    /// message, the raw text is returned, or a generic message if that text is blank.
    /// </summary>
    private static string CreateFriendlyAuthError(string responseContent)
    {
        try
        {
            var error = JsonSerializer.Deserialize<SupabaseAuthError>(responseContent, JsonOptions);
            var message = error?.BestMessage;
            if (!string.IsNullOrWhiteSpace(message))
            {
                return message;
            }
        }
        catch
        {
        }

        return string.IsNullOrWhiteSpace(responseContent)
            ? "The sign-in service rejected the request."
            : responseContent;
    }

    /// <summary>
    /// Maps the token endpoint's snake_case reply; absent strings stay empty and absent numbers
    /// stay null.
    /// </summary>
    private sealed class SupabaseAuthResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("access_token")]
        public string AccessToken { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("refresh_token")]
        public string RefreshToken { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("expires_in")]
        public int? ExpiresIn { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("expires_at")]
        public long? ExpiresAt { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("user")]
        public SupabaseAuthUser? User { get; set; }
    }

    private sealed class SupabaseAuthUser
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("email")]
        public string Email { get; set; } = string.Empty;
    }

    /// <summary>
    /// Error replies name their text in different fields, so all three are read.
    /// </summary>
    private sealed class SupabaseAuthError
    {
        [System.Text.Json.Serialization.JsonPropertyName("msg")]
        public string Msg { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("message")]
        public string Message { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("error_description")]
        public string ErrorDescription { get; set; } = string.Empty;

        /// <summary>
        /// The preference order is message, then msg, then error_description; the first non-blank
        /// one wins.
        /// </summary>
        public string BestMessage => new[] { Message, Msg, ErrorDescription }
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    /// <summary>
    /// Wraps the DPAPI CryptProtectData and CryptUnprotectData calls with no entropy and no machine
    /// flag, so the data is bound to the current Windows user.
    /// </summary>
    internal static class WindowsUserDataProtection
    {
        /// <summary>
        /// Makes DPAPI fail instead of showing any prompt.
        /// </summary>
        private const int CryptProtectUiForbidden = 0x1;

        public static byte[] Protect(byte[] bytes)
            => CryptProtect(bytes, protect: true);

        public static byte[] Unprotect(byte[] bytes)
            => CryptProtect(bytes, protect: false);

        /// <summary>
        /// Copies the input into unmanaged memory, calls DPAPI, copies the output into a managed
        /// array, and then frees both buffers. The input is freed with FreeHGlobal because it came
        /// from AllocHGlobal; the output is freed with LocalFree because DPAPI allocated it.
        /// </summary>
        private static byte[] CryptProtect(byte[] bytes, bool protect)
        {
            var dataIn = CreateBlob(bytes);
            var dataOut = new DataBlob();
            try
            {
                var ok = protect
                    ? CryptProtectData(ref dataIn, null, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CryptProtectUiForbidden, ref dataOut)
                    : CryptUnprotectData(ref dataIn, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CryptProtectUiForbidden, ref dataOut);
                if (!ok)
                {
                    // SetLastError on the imports makes GetLastWin32Error report this call's error
                    // code.
                    throw new InvalidOperationException($"Windows data protection failed with error {Marshal.GetLastWin32Error()}.");
                }

                var result = new byte[dataOut.DataLength];
                Marshal.Copy(dataOut.DataPointer, result, 0, result.Length);
                return result;
            }
            finally
            {
                if (dataIn.DataPointer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(dataIn.DataPointer);
                }

                if (dataOut.DataPointer != IntPtr.Zero)
                {
                    LocalFree(dataOut.DataPointer);
                }
            }
        }

        private static DataBlob CreateBlob(byte[] bytes)
        {
            var pointer = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, pointer, bytes.Length);
            return new DataBlob
            {
                DataLength = bytes.Length,
                DataPointer = pointer,
            };
        }

        /// <summary>
        /// The description is passed as null, so no label is stored with the data.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptProtectData(
            ref DataBlob dataIn,
            string? description,
            IntPtr optionalEntropy,
            IntPtr reserved,
            IntPtr promptStruct,
            int flags,
            ref DataBlob dataOut);

        /// <summary>
        /// The description out-parameter is passed as zero, so no description is returned.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptUnprotectData(
            ref DataBlob dataIn,
            IntPtr description,
            IntPtr optionalEntropy,
            IntPtr reserved,
            IntPtr promptStruct,
            int flags,
            ref DataBlob dataOut);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr handle);

        /// <summary>
        /// Field order must stay length then pointer, matching the native DATA_BLOB layout that the
        /// imports marshal by reference.
        /// </summary>
        private struct DataBlob
        {
            public int DataLength;
            public IntPtr DataPointer;
        }
    }
}
