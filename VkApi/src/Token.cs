/*
 * Gets access tokens by password login, with a second step for code checks. GetToken sends the
 * credentials as a password grant to the OAuth host's token path, runs ErrorCheck and deserializes
 * the reply into Token. When the reply asks for validation, ErrorCheck reads a hash from the
 * mobile site's pages and throws NeedValidationException. The caller then passes its
 * AuthcheckHash, the user's code and its ApiHash to AuthcheckCode, which reads the token from the
 * final redirect URI. One HttpClient with the User-Agent header serves every call.
 */
using HtmlAgilityPack;
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace VkApi
{
    /// <summary>
    /// Field names match the reply's JSON keys, so DeserializeObject fills them by name.
    /// </summary>
    public class Token
    {
        public string access_token;
        public uint expires_in;
        public string user_id;
        public string secret;
    }

    public class Oauth
    {
        public enum ValidationType
        {
            unknown, app, sms
        }

        /// <summary>
        /// AuthcheckCode takes AuthcheckHash as hash and ApiHash as apiHash.
        /// </summary>
        public class NeedValidationException : Exception
        {
            public string ApiHash;
            public string AuthcheckHash;
        }

        private HttpClient httpClient = new HttpClient();
        private readonly string host = Environment.GetEnvironmentVariable("VK_HOST") ?? "https://oauth.vk.com";
        /// <summary>
        /// Both hosts read the same variable, so when it is set they point at one address.
        /// </summary>
        private readonly string mHost = Environment.GetEnvironmentVariable("VK_HOST") ?? "https://m.vk.com";
        public Oauth(UserAgent userAgent)
        {
            httpClient.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgent.Generate());
        }

        /// <summary>
        /// Parses the action of the first form in the body as a query string; for
        /// "/login?act=x&amp;hash=abc" the keys are "/login?act" and "hash", giving "abc". A page
        /// with no form throws NullReferenceException.
        /// </summary>
        private string GetHash(string htmlPage)
        {
            HtmlDocument htmlDocument = new HtmlDocument();
            htmlDocument.LoadHtml(htmlPage);

            return System.Web.HttpUtility.ParseQueryString(htmlDocument.DocumentNode.SelectSingleNode("//body//form").Attributes["action"].Value)["hash"];
        }

        /// <summary>
        /// Returns silently when the JSON has no error key; non-JSON text is rethrown as an
        /// Exception holding the raw text.
        /// </summary>
        private void ErrorCheck(string result)
        {
            try
            {
                Newtonsoft.Json.Linq.JObject jo = Newtonsoft.Json.Linq.JObject.Parse(result);
                if (jo.ContainsKey("error"))
                {
                    if (!jo["error"].ToString().Equals("need_validation"))
                        throw new Exception($"{jo["error"]}");

                    Uri url = new Uri(jo["redirect_uri"].ToString());
                    string apiHash = System.Web.HttpUtility.ParseQueryString(url.Query)["api_hash"];
                    string type = jo["validation_type"].ToString();
                    // For app checks it opens the redirect page with help_opened, takes the hash
                    // from the resend link, loads the SMS check page with it and reads that page's
                    // form hash.
                    if (type.Equals("2fa_app"))
                    {
                        string response = httpClient.GetAsync($"{jo["redirect_uri"]}&help_opened").Result.Content.ReadAsStringAsync().Result;

                        HtmlAgilityPack.HtmlDocument htmlDocument = new HtmlAgilityPack.HtmlDocument();
                        htmlDocument.LoadHtml(response);
                        string resendHash = System.Web.HttpUtility.ParseQueryString(htmlDocument.DocumentNode.SelectSingleNode("//span[contains(@class,'_resend_link')]/a").Attributes["href"].Value)["hash"];

                        response = httpClient.GetAsync(mHost + "/login?act=authcheck_sms&hash=" + resendHash).Result.Content.ReadAsStringAsync().Result;
                        string authcheckHash = GetHash(response);
                        throw new NeedValidationException() { ApiHash = apiHash, AuthcheckHash = authcheckHash };
                    }
                    else if (type.Equals("2fa_sms"))
                    {
                        // For SMS checks the redirect page itself holds the form with the hash.
                        string response = httpClient.GetAsync(url).Result.Content.ReadAsStringAsync().Result;
                        string hash = GetHash(response);
                        throw new NeedValidationException() { ApiHash = apiHash, AuthcheckHash = hash };
                    }
                    else throw new Exception("Неизвестный тип проверки: " + type);
                }
            }
            catch (Newtonsoft.Json.JsonException)
            {
                throw new Exception(result);
            }
        }

        private string GetQuery(Uri uri)
        {
            return httpClient.GetAsync(uri).Result.Content.ReadAsStringAsync().Result;
        }

        public Token GetToken(string username, string password)
        {
            UriBuilder uriBuilder = new UriBuilder(host);
            uriBuilder.Path = "token";

            var qs = System.Web.HttpUtility.ParseQueryString(uriBuilder.Query);
            qs["client_secret"] = "CLIENT_SECRET_PLACEHOLDER";
            qs["client_id"] = "CLIENT_ID_PLACEHOLDER";
            qs["grant_type"] = "password";
            qs["username"] = username;
            qs["password"] = password;
            qs["scope"] = "nohttps";
            uriBuilder.Query = qs.ToString();

            string result = GetQuery(uriBuilder.Uri);
            // Runs before deserializing, so error replies raise these exceptions instead of
            // producing a Token with empty fields.
            ErrorCheck(result);
            Token tok = null;
            try
            {
                tok = Newtonsoft.Json.JsonConvert.DeserializeObject<Token>(result);
            }
            catch (Newtonsoft.Json.JsonException)
            {
                throw new Exception(result);
            }
            return tok;
        }

        /// <summary>
        /// Posts the code as a form. HttpClient follows redirects by default, so
        /// RequestMessage.RequestUri is the final URI and its fragment carries the result.
        /// </summary>
        public Token AuthcheckCode(string hash, string code, string apiHash)
        {
            HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, mHost + "/login?act=authcheck_code&hash=" + hash);
            httpRequestMessage.Content = new FormUrlEncodedContent(new KeyValuePair<string, string>[]
            {
                    new KeyValuePair<string, string>("_ajax", "1"),
                    new KeyValuePair<string, string>("code", code),
                    new KeyValuePair<string, string>("remember", "1")
            });
            httpRequestMessage.Headers.Referrer = new Uri(mHost + "/login?act=authcheck&api_hash=" + apiHash);

            var response = httpClient.SendAsync(httpRequestMessage);
            // The "#" becomes "?" so ParseQueryString can read the fragment;
            // "#success=1&access_token=A" yields success "1" and access_token "A". expires_in is
            // not set here and stays 0.
            var nvc = System.Web.HttpUtility.ParseQueryString(response.Result.RequestMessage.RequestUri.Fragment.Replace("#", "?"));
            string success = nvc["success"];
            Token tok = new Token();
            if (success != null && success.Equals("1"))
            {
                tok.access_token = nvc["access_token"];
                tok.secret = nvc["secret"];
                tok.user_id = nvc["user_id"];
            }
            else throw new Exception("Отказано в доступе");

            return tok;
        }
    }
}
