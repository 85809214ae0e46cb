/*
 * Drives the portal's HTTP endpoints directly with JSON posts, the way the app does, and checks
 * the replies field by field. Post serializes an anonymous object, sends it to the test host and
 * parses the body. Get reads one property as text or null, so each test detects a refusal by
 * whether an "Error" field is present. The first test walks the username path from a wrong
 * password through an authenticator challenge, device registration and a PIN check, then asks for
 * memorable-word letters. The second walks the registration-PIN path, where a response code must
 * be entered on the account side before the device can register, and the registration is then
 * refused a second time.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace Alnovo.App.Tests
{
    /// <summary>The portal stand-in, posted to as the app posts.</summary>
    public class PortalTests
    {
        /// <summary>
        /// One client serves every post in the class, so connections can be reused instead of being
        /// opened per request.
        /// </summary>
        static readonly HttpClient http = new HttpClient();

        internal static async Task<JsonElement> Post(string path, object body)
        {
            var reply = await http.PostAsync(TestApp.Host + path, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
            // Any non-success status throws here, so a refusal the tests expect has to arrive as
            // an "Error" field inside a successful reply.
            reply.EnsureSuccessStatusCode();
            return JsonDocument.Parse(await reply.Content.ReadAsStringAsync()).RootElement;
        }

        /// <summary>
        /// ToString gives a JSON string without its quotes and any other value as its raw text, so
        /// a numeric PinLength of 6 compares equal to "6".
        /// </summary>
        internal static string Get(JsonElement e, string name) => e.TryGetProperty(name, out var v) ? v.ToString() : null;

        [Fact]
        public async Task Registration_checks_password_second_factor_and_pin()
        {
            var device = Guid.NewGuid().ToString("N");
            Assert.NotNull(Get(await Post("Device/CheckDeviceRegistration", new { Username = "carol", Password = "wrong", DeviceId = device }), "Error"));

            var challenge = await Post("Device/CheckDeviceRegistration", new { Username = "carol", Password = "carol-pass-1", DeviceId = device });
            Assert.Equal("Authenticator", Get(challenge, "MfaType"));
            // A wrong code gets a fresh challenge with a new token rather than an error. The next
            // post reuses the first token, without a device id, and gets an error.
            var wrong = await Post("Device/CheckDeviceRegistration", new { Username = "carol", MfaToken = Get(challenge, "MfaToken"), MfaResponse = "000000", DeviceId = device });
            Assert.Equal("Authenticator", Get(wrong, "MfaType"));
            Assert.NotEqual(Get(challenge, "MfaToken"), Get(wrong, "MfaToken"));
            Assert.NotNull(Get(await Post("Device/CheckDeviceRegistration", new { Username = "carol", MfaToken = Get(challenge, "MfaToken"), MfaResponse = "000000" }), "Error"));

            var token = Get(wrong, "MfaToken");
            // The time step is Unix seconds divided by 30, so 1 700 000 000 seconds gives step 56
            // 666 666; Totp turns the secret string and that step into the code.
            var code = Portal.PortalServer.Totp("JBSWY3DPEHPK3PXP", DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
            var through = await Post("Device/CheckDeviceRegistration", new { Username = "carol", MfaToken = token, MfaResponse = code, DeviceId = device });
            Assert.Null(Get(through, "Error"));
            // A passed check carries neither an error nor a login reference, so no login exists
            // until the device registers.
            Assert.Null(Get(through, "LoginRef"));

            var credentials = new { Username = "carol", Password = "carol-pass-1", MfaToken = token, MfaResponse = code, DeviceId = device, Pin = "12345" };
            // The same credentials are refused with PIN "12345" and accepted with "246810";
            // PinLength in the reply is the accepted PIN's length, 6.
            Assert.NotNull(Get(await Post("Device/RegisterDevice", credentials), "Error"));
            var registered = await Post("Device/RegisterDevice", credentials with { Pin = "246810" });
            Assert.Equal("Carol Cole", Get(registered, "ClientName"));
            Assert.Equal("6", Get(registered, "PinLength"));
            var loginRef = Get(registered, "LoginRef");

            Assert.NotNull(Get(await Post("Device/ValidatePin", new { LoginRef = loginRef, DeviceId = device, Pin = "246811" }), "Error"));
            Assert.Null(Get(await Post("Device/ValidatePin", new { LoginRef = loginRef, DeviceId = device, Pin = "246810" }), "Error"));

            var memorable = await Post("Device/CheckDeviceRegistration", new { Username = "bob", Password = "bob-pass-1" });
            // The asserts require three distinct positions, each between 1 and 7, the length of
            // "harbour".
            var positions = JsonSerializer.Deserialize<int[]>(memorable.GetProperty("LetterPositions").GetRawText());
            Assert.Equal(3, new System.Collections.Generic.HashSet<int>(positions).Count);
            Assert.All(positions, p => Assert.InRange(p, 1, "harbour".Length));
        }

        [Fact]
        public async Task Dashboard_pin_registration_waits_for_the_response_code_and_is_used_once()
        {
            // The account side issues the registration PIN and confirmation code the device then
            // presents.
            var codes = await Post("Account/RegisterNewDevice", new { Username = "alice" });
            var pin = new { RegistrationPin = Get(codes, "RegistrationPin"), ConfirmationCode = Get(codes, "ConfirmationCode") };
            Assert.NotNull(Get(await Post("Device/CheckDeviceRegistration", pin with { ConfirmationCode = "999999" }), "Error"));

            var response = await Post("Device/CheckDeviceRegistration", pin);
            Assert.Matches("^[0-9]{9}$", Get(response, "ResponseCode"));
            var check = new { pin.RegistrationPin, pin.ConfirmationCode, LoginRef = Get(response, "LoginRef") };
            // The check names the pending step. ResponseEntryRequired holds until the response
            // code is entered on the account side, CompletionEntryRequired holds until the device
            // registers, and RegistrationUsed follows after that.
            Assert.Equal("ResponseEntryRequired", Get(await Post("Device/CheckDevicePinRegistration", check), "Error"));

            Assert.Null(Get(await Post("Account/EnterResponseCode", new { ResponseCode = Get(response, "ResponseCode") }), "Error"));
            Assert.Equal("CompletionEntryRequired", Get(await Post("Device/CheckDevicePinRegistration", check), "Error"));

            var register = new { LoginRef = Get(response, "LoginRef"), ResponseCode = Get(response, "ResponseCode"), Pin = "1357924", DeviceId = "d1" };
            Assert.Equal("Alice Able", Get(await Post("Device/RegisterDevice", register), "ClientName"));
            // Posting the same login reference and response code again is refused.
            Assert.NotNull(Get(await Post("Device/RegisterDevice", register), "Error"));
            Assert.Equal("RegistrationUsed", Get(await Post("Device/CheckDevicePinRegistration", check), "Error"));
        }
    }
}
