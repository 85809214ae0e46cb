// Stand-in for the web portal the app fronts: device registration (with a memorable word or an
// authenticator code as second factor), the dashboard's PIN registration, PIN checks, the web
// login form, access tokens and document downloads. Accounts, internal domains and documents
// come from portal-data.json beside it; what it learns is kept while it runs.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Portal
{
    /// <summary>The app's DeviceRegistrationModel, as JSON.</summary>
    public class Reg
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string MfaType { get; set; }
        public string MfaToken { get; set; }
        public List<int> LetterPositions { get; set; }
        public string MfaResponse { get; set; }
        public string RegistrationPin { get; set; }
        public string ConfirmationCode { get; set; }
        public string ResponseCode { get; set; }
        public string Platform { get; set; }
        public string Description { get; set; }
        public string Model { get; set; }
        public string DeviceId { get; set; }
        public string PushNotificationToken { get; set; }
        public string LoginRef { get; set; }
        public string ApplicationId { get; set; }
        public string Pin { get; set; }
        public string Error { get; set; }
        public string ClientName { get; set; }
        public int? PinLength { get; set; }
        public string Message { get; set; }
    }

    public class Account
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string ClientName { get; set; }
        public string MemorableWord { get; set; }
        public string Authenticator { get; set; }
    }

    public class Document
    {
        public int Id { get; set; }
        public string File { get; set; }
        public string ContentType { get; set; }
    }

    public class PortalData
    {
        public List<string> InternalDomains { get; set; } = new();
        public List<Account> Accounts { get; set; } = new();
        public List<Document> Documents { get; set; } = new();
    }

    class Challenge
    {
        public Account Account;
        public List<int> Positions;
        public bool Passed;
    }

    class Registration
    {
        public Account Account;
        public Reg Device;
        public string PinHash;
    }

    class PendingDevice
    {
        public Account Account;
        public string RegistrationPin, ConfirmationCode, ResponseCode, LoginRef;
        public bool ResponseEntered, Used;
    }

    public class PortalServer
    {
        static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

        readonly PortalData data;
        readonly string dataDir, auditLog;
        readonly ConcurrentDictionary<string, Challenge> challenges = new();
        readonly ConcurrentDictionary<string, Registration> registrations = new();
        readonly ConcurrentDictionary<string, PendingDevice> pending = new();
        readonly ConcurrentDictionary<string, string> sessions = new();

        public PortalServer(string dataFile, string auditLog)
        {
            dataDir = Path.GetDirectoryName(Path.GetFullPath(dataFile));
            data = JsonSerializer.Deserialize<PortalData>(File.ReadAllText(dataFile), Json);
            this.auditLog = auditLog;
        }

        /// <summary>Options: --data FILE (portal-data.json beside the program), --audit FILE.</summary>
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var portal = new PortalServer(
                builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "portal-data.json"),
                builder.Configuration["audit"] ?? Path.Combine(Path.GetTempPath(), "alnovo-portal-audit.log"));
            builder.Services.AddSingleton(portal);
            var app = builder.Build();
            app.UseRouting();
            portal.Map(app);
            return app;
        }

        void Map(WebApplication app)
        {
            app.MapPost("/Device/InternalDomains", () => Results.Json(data.InternalDomains, Json));
            Post(app, "/Device/CheckDeviceRegistration", CheckDeviceRegistration);
            Post(app, "/Device/CheckDevicePinRegistration", CheckDevicePinRegistration);
            Post(app, "/Account/RegisterNewDevice", RegisterNewDevice);
            Post(app, "/Account/EnterResponseCode", EnterResponseCode);
            Post(app, "/Device/RegisterDevice", RegisterDevice);
            Post(app, "/Device/ValidatePin", m => Validate(m) != null ? new Reg() : Refuse("The pin is incorrect."));
            Post(app, "/Device/RemoveDeviceLogin", m => m.LoginRef != null && registrations.TryRemove(m.LoginRef, out _) ? new Reg() : Refuse("Unknown device login."));
            Post(app, "/Device/UpdatePushNotificationToken", UpdatePushNotificationToken);
            app.MapPost("/Device/LogAudit", async (HttpRequest request) =>
            {
                var model = await JsonSerializer.DeserializeAsync<Reg>(request.Body, Json);
                lock (auditLog) File.AppendAllText(auditLog, $"--- {DateTime.UtcNow:O}\n{model?.Message}\n");
                return Results.Json("ok", Json);
            });
            app.MapPost("/Home/GenerateAccessToken", () => Results.Json(new { token = Random(32) }));
            app.MapGet("/Documents/Download", (int id) =>
            {
                var document = data.Documents.FirstOrDefault(d => d.Id == id);
                if (document == null) return Results.NotFound();
                return Results.File(File.ReadAllBytes(Path.Combine(dataDir, document.File)), document.ContentType, Path.GetFileName(document.File));
            });
            app.MapPost("/Device/DeviceLogin", DeviceLogin);
            // Any other page of the portal: a plain page for the web view.
            app.MapFallback((HttpRequest request) =>
            {
                var signedIn = sessions.TryGetValue(request.Cookies["PortalSession"] ?? "", out var loginRef) && registrations.TryGetValue(loginRef, out var r) ? r.Account.ClientName : "not signed in";
                return Results.Content($"<html><body><h1>{System.Net.WebUtility.HtmlEncode(request.Path)}</h1><p>{System.Net.WebUtility.HtmlEncode(signedIn)}</p></body></html>", "text/html");
            });
        }

        static void Post(WebApplication app, string path, Func<Reg, Reg> handler) =>
            app.MapPost(path, async (HttpRequest request) =>
                Results.Json(handler(await JsonSerializer.DeserializeAsync<Reg>(request.Body, Json) ?? new Reg()), Json));

        static Reg Refuse(string error) => new() { Error = error };

        Reg CheckDeviceRegistration(Reg m)
        {
            // (d) a pending registration made in the dashboard
            if (!string.IsNullOrEmpty(m.RegistrationPin) || !string.IsNullOrEmpty(m.ConfirmationCode))
            {
                var p = pending.Values.FirstOrDefault(p => !p.Used && p.RegistrationPin == m.RegistrationPin && p.ConfirmationCode == m.ConfirmationCode);
                return p == null ? Refuse("The registration pin or confirmation code is incorrect.") : new Reg { ResponseCode = p.ResponseCode, LoginRef = p.LoginRef };
            }

            Account account;
            if (!string.IsNullOrEmpty(m.MfaToken))
            {
                // (b) the answer to a second factor
                if (!challenges.TryGetValue(m.MfaToken, out var challenge) || challenge.Account.Username != m.Username)
                    return Refuse("Your login has expired, please start again.");
                if (!Answered(challenge, m.MfaResponse))
                {
                    challenges.TryRemove(m.MfaToken, out _);
                    return Challenge(challenge.Account);
                }
                challenge.Passed = true;
                account = challenge.Account;
            }
            else
            {
                // (a) username and password
                account = Login(m);
                if (account == null) return Refuse("Your username or password is incorrect.");
                if (account.MemorableWord != null || account.Authenticator != null) return Challenge(account);
            }

            // (c) through: this device's registration for the account, if it has one
            var existing = registrations.FirstOrDefault(r => r.Value.Account == account && r.Value.Device.DeviceId == m.DeviceId);
            return existing.Value == null ? new Reg() : Reply(existing.Key, existing.Value);
        }

        Account Login(Reg m) => data.Accounts.FirstOrDefault(a => a.Username == m.Username && a.Password == m.Password && !string.IsNullOrEmpty(m.Password));

        Reg Challenge(Account account)
        {
            var challenge = new Challenge { Account = account };
            if (account.MemorableWord != null)
                challenge.Positions = Enumerable.Range(1, account.MemorableWord.Length).OrderBy(_ => RandomNumberGenerator.GetInt32(int.MaxValue)).Take(3).OrderBy(p => p).ToList();
            var token = Random(32);
            challenges[token] = challenge;
            return new Reg { MfaType = account.MemorableWord != null ? "MemorableWord" : "Authenticator", MfaToken = token, LetterPositions = challenge.Positions };
        }

        static bool Answered(Challenge challenge, string response)
        {
            if (string.IsNullOrEmpty(response)) return false;
            if (challenge.Account.MemorableWord != null)
                return string.Equals(response, string.Concat(challenge.Positions.Select(p => challenge.Account.MemorableWord[p - 1])), StringComparison.OrdinalIgnoreCase);
            var step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
            return new[] { step - 1, step, step + 1 }.Any(s => Totp(challenge.Account.Authenticator, s) == response.Trim());
        }

        /// <summary>RFC 6238: HMAC-SHA1 of the 30 s step, 6 digits.</summary>
        public static string Totp(string base32Secret, long step)
        {
            var bits = string.Concat(base32Secret.TrimEnd('=').ToUpperInvariant().Select(c => Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c), 2).PadLeft(5, '0')));
            var key = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
            var counter = BitConverter.GetBytes(step);
            if (BitConverter.IsLittleEndian) Array.Reverse(counter);
            var hash = HMACSHA1.HashData(key, counter);
            var offset = hash[^1] & 0x0F;
            var code = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
            return (code % 1000000).ToString("D6");
        }

        Reg RegisterDevice(Reg m)
        {
            Account account;
            PendingDevice viaDashboard = null;
            if (!string.IsNullOrEmpty(m.LoginRef) && !string.IsNullOrEmpty(m.ResponseCode))
            {
                viaDashboard = pending.Values.FirstOrDefault(p => p.LoginRef == m.LoginRef && p.ResponseCode == m.ResponseCode && p.ResponseEntered && !p.Used);
                if (viaDashboard == null) return Refuse("This registration has expired or already been used.");
                account = viaDashboard.Account;
            }
            else
            {
                account = Login(m);
                if (account == null) return Refuse("Your username or password is incorrect.");
                if (account.MemorableWord != null || account.Authenticator != null)
                {
                    if (m.MfaToken == null || !challenges.TryGetValue(m.MfaToken, out var challenge) || challenge.Account != account || !Answered(challenge, m.MfaResponse))
                        return Refuse("Your second factor details are incorrect.");
                }
            }
            if (m.Pin == null || m.Pin.Length < 6 || m.Pin.Length > 10 || !m.Pin.All(char.IsDigit))
                return Refuse("The pin must be 6 to 10 digits.");

            if (viaDashboard != null) viaDashboard.Used = true;
            if (m.MfaToken != null) challenges.TryRemove(m.MfaToken, out _);
            var loginRef = Random(32);
            var registration = new Registration
            {
                Account = account,
                PinHash = Hash(loginRef, m.Pin),
                Device = new Reg { DeviceId = m.DeviceId, Platform = m.Platform, Model = m.Model, ApplicationId = m.ApplicationId, Description = m.Description, PinLength = m.Pin.Length, PushNotificationToken = m.PushNotificationToken },
            };
            registrations[loginRef] = registration;
            return Reply(loginRef, registration);
        }

        static Reg Reply(string loginRef, Registration r) => new() { LoginRef = loginRef, ClientName = r.Account.ClientName, PinLength = r.Device.PinLength };

        static string Hash(string salt, string pin) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(salt + ":" + pin)));

        Registration Validate(Reg m) =>
            m.LoginRef != null && registrations.TryGetValue(m.LoginRef, out var r) && r.Device.DeviceId == m.DeviceId && m.Pin != null && r.PinHash == Hash(m.LoginRef, m.Pin) ? r : null;

        /// <summary>The devices registered to an account, as the dashboard lists them.</summary>
        public IEnumerable<Reg> DevicesOf(string username) => registrations.Values.Where(r => r.Account.Username == username).Select(r => r.Device);

        Reg UpdatePushNotificationToken(Reg m)
        {
            if (m.LoginRef == null || !registrations.TryGetValue(m.LoginRef, out var r)) return Refuse("Unknown device login.");
            r.Device.PushNotificationToken = m.PushNotificationToken;
            return new Reg();
        }

        Reg RegisterNewDevice(Reg m)
        {
            var account = data.Accounts.FirstOrDefault(a => a.Username == m.Username);
            if (account == null) return Refuse("Unknown user.");
            var p = new PendingDevice
            {
                Account = account,
                RegistrationPin = Digits(8),
                ConfirmationCode = Digits(6),
                ResponseCode = Digits(9),
                LoginRef = Random(32),
            };
            pending[p.LoginRef] = p;
            return new Reg { RegistrationPin = p.RegistrationPin, ConfirmationCode = p.ConfirmationCode };
        }

        Reg EnterResponseCode(Reg m)
        {
            var p = pending.Values.FirstOrDefault(p => p.ResponseCode == m.ResponseCode && !p.Used);
            if (p == null) return Refuse("Unknown response code.");
            p.ResponseEntered = true;
            return new Reg();
        }

        Reg CheckDevicePinRegistration(Reg m)
        {
            if (m.LoginRef == null || !pending.TryGetValue(m.LoginRef, out var p) || p.RegistrationPin != m.RegistrationPin || p.ConfirmationCode != m.ConfirmationCode)
                return Refuse("UnknownRegistration");
            if (p.Used) return Refuse("RegistrationUsed");
            return Refuse(p.ResponseEntered ? "CompletionEntryRequired" : "ResponseEntryRequired");
        }

        /// <summary>The web view's login form: a session cookie, then the page asked for.</summary>
        async Task<IResult> DeviceLogin(HttpRequest request)
        {
            var form = await request.ReadFormAsync();
            var registration = Validate(new Reg { LoginRef = form["LoginRef"], DeviceId = form["DeviceId"], Pin = form["Pin"] });
            if (registration == null) return Results.Redirect("/Device/LoggedOff");
            var session = Random(32);
            sessions[session] = form["LoginRef"];
            request.HttpContext.Response.Cookies.Append("PortalSession", session, new CookieOptions { HttpOnly = true });
            string returnUrl = request.Query["returnUrl"];
            return Results.Redirect(!string.IsNullOrEmpty(returnUrl) && returnUrl.StartsWith("/") && !returnUrl.StartsWith("//") ? returnUrl : "/Account/ClientDefault");
        }

        static string Random(int hexDigits) => Convert.ToHexString(RandomNumberGenerator.GetBytes(hexDigits / 2)).ToLowerInvariant();

        static string Digits(int count) => string.Concat(Enumerable.Range(0, count).Select(_ => RandomNumberGenerator.GetInt32(10)));
    }
}
