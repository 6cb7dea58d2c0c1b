using System;
using VkApi;
using Xunit;

namespace Tests
{
    public class OauthTests
    {
        static Oauth NewOauth()
        {
            // Reading Address first makes sure the test server is set up before Oauth is built.
            _ = TestServer.Address;
            return new Oauth(TestServer.UserAgent);
        }

        [Fact]
        public void PasswordGivesAWorkingToken()
        {
            var token = NewOauth().GetToken("anna", "anna-pass");
            Assert.Equal("1", token.user_id);
            Assert.Equal("Anna", new Api(token.access_token, token.secret, TestServer.UserAgent).GetUsers("")[0]["first_name"].ToString());
        }

        [Fact]
        public void WrongPasswordShowsTheServersError()
        {
            // The server's error text becomes the exception's message.
            Assert.Equal("invalid_client", Assert.Throws<Exception>(() => NewOauth().GetToken("anna", "nope")).Message);
        }

        [Theory]
        [InlineData("boris", "12345", "2")]
        [InlineData("vera", "54321", "3")]
        public void TwoFactorCodeStep(string login, string code, string userId)
        {
            var oauth = NewOauth();
            // The two-factor accounts throw instead of returning a token. The exception carries
            // both hashes that AuthcheckCode needs.
            var need = Assert.Throws<Oauth.NeedValidationException>(() => oauth.GetToken(login, login + "-pass"));
            Assert.False(string.IsNullOrEmpty(need.ApiHash));
            Assert.False(string.IsNullOrEmpty(need.AuthcheckHash));
            // A wrong code throws with the server's text, and the same hashes still accept the
            // right code afterwards.
            Assert.Equal("Отказано в доступе", Assert.Throws<Exception>(() => oauth.AuthcheckCode(need.AuthcheckHash, "000", need.ApiHash)).Message);
            var token = oauth.AuthcheckCode(need.AuthcheckHash, code, need.ApiHash);
            Assert.Equal(userId, token.user_id);
            Assert.Equal(userId, new Api(token.access_token, token.secret, TestServer.UserAgent).GetUsers("")[0]["id"].ToString());
        }
    }
}
