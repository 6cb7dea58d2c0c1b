/*
 * Sends signed GET calls to a JSON method API and returns the parsed replies. Each public method
 * copies a base URI that already holds access_token and v, sets the method path and its own
 * parameters, then hands the builder to ProcessRequest. ProcessRequest paces all calls at least 90
 * ms apart through a static lock and timestamp, adds an MD5 signature and turns error replies into
 * exceptions. List methods go through GetAllData, which repeats the call with a rising offset and
 * joins the item arrays, and the GetAll methods add a second paging loop on top.
 */
using HtmlAgilityPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace VkApi
{
    public class Api
    {
        /// <summary>
        /// Created per instance and given the User-Agent header once in the constructor, so every
        /// request from this instance carries it.
        /// </summary>
        private HttpClient _httpClient;
        /// <summary>
        /// Template URI holding the host plus access_token and v; methods copy it with new
        /// UriBuilder(_uriBuilder.Uri), so the template itself is never changed by a request.
        /// </summary>
        private UriBuilder _uriBuilder;
        public string Token;
        /// <summary>
        /// Appended to the signed string on every call, so a new value applies to later requests;
        /// changing Token has no effect because access_token is already baked into _uriBuilder.
        /// </summary>
        public string Secret;
        /// <summary>
        /// VK_HOST overrides the address; field initializers run before the constructor body, so
        /// host is already set when the builder is made.
        /// </summary>
        private string host = Environment.GetEnvironmentVariable("VK_HOST") ?? "https://api.vk.com";
        public Api(string token, string secret, UserAgent userAgent)
        {
            Token = token;
            Secret = secret;
            _httpClient = new HttpClient();
            _httpClient.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgent.Generate());
            _uriBuilder = new UriBuilder(host);

            // The query of a fresh host URI is empty, so the result holds just these two
            // parameters, which every request then inherits.
            var queryString = HttpUtility.ParseQueryString(_uriBuilder.Query);
            queryString["access_token"] = token;
            queryString["v"] = "5.103";
            _uriBuilder.Query = queryString.ToString();
        }
        /// <summary>
        /// Both fields are static, so the lock and the 90 ms spacing are shared by every Api
        /// instance in the process, not kept per token.
        /// </summary>
        static object objLock = new object();
        static long timeLastRequest = DateTimeOffset.Now.ToUnixTimeMilliseconds();

        private enum VkErorrCodes { USER_AUTH_FAILED = 5, TOO_MANY_REQUESTS_PER_SECOND = 6 }

        /// <summary>
        /// Lets callers tell an error_code of 5 apart from other failures, which all surface as
        /// plain Exception.
        /// </summary>
        public class UserAuthFailedException : Exception { public UserAuthFailedException() : base() { } }

        /// <summary>
        /// Returns the whole parsed reply, not only its response; callers index ["response"]
        /// themselves. The passed builder is changed, since sig is added to its query.
        /// </summary>
        private JObject ProcessRequest(UriBuilder uriBuilder)
        {
            // The lock covers the wait, the send, the read and the timestamp update, so requests
            // run strictly one at a time.
            lock (objLock)
            try
            {
                {
                    int diff;
                    int minTime = 90;
                    // Example: last request ended at 1000 ms, now is 1030 ms, so diff is 30 and it
                    // waits 60 ms, then checks again.
                    while ((diff = (int)(DateTimeOffset.Now.ToUnixTimeMilliseconds() - timeLastRequest)) < minTime)
                        Task.Delay(minTime - diff).Wait();
                }
                // The signed text is path, URL-decoded query with its leading "?" and Secret, e.g.
                // "/method/users.get?access_token=T&v=5.103" followed by the secret; parameter
                // order therefore matters, and sig is added only after hashing.
                string query = $"{uriBuilder.Path}{HttpUtility.UrlDecode(uriBuilder.Query)}{Secret}";
                MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                // Lowercase hex of the 16-byte hash, 32 characters without dashes.
                string signature = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(query))).Replace("-", "").ToLower();
                var queryString = HttpUtility.ParseQueryString(uriBuilder.Query);
                queryString["sig"] = signature;
                uriBuilder.Query = queryString.ToString();

                // Blocks inside the lock; any non-2xx status throws with the status name as
                // message.
                HttpResponseMessage httpResponseMessage = _httpClient.GetAsync(uriBuilder.Uri).Result;
                if (!httpResponseMessage.IsSuccessStatusCode)
                    throw new Exception(httpResponseMessage.StatusCode.ToString());

                JObject jResult = JObject.Parse(httpResponseMessage.Content.ReadAsStringAsync().Result);
                // An error reply with code 5 becomes UserAuthFailedException; any other error
                // throws with the whole JSON as message.
                if (jResult.ContainsKey("error"))
                {
                    if (((JObject)jResult["error"]).ContainsKey("error_code") && ((JObject)jResult["error"])["error_code"].Value<int>() == (int)VkErorrCodes.USER_AUTH_FAILED)
                        throw new UserAuthFailedException();
                    throw new Exception(jResult.ToString());
                }
                // A reply lacking response also throws, so callers can read that key without
                // checking for it.
                if (!jResult.ContainsKey("response"))
                    throw new Exception("В ответе отсутствует тег 'response'");
                return jResult;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Runs on success and on failure alike, so the next call waits 90 ms after any
                // finished attempt.
                timeLastRequest = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            }
        }
        /// <summary>
        /// Adds device_id and lang to the base parameters and returns the response object.
        /// </summary>
        public JObject RefreshToken()
        {
            UriBuilder uriBuilder = new UriBuilder(_uriBuilder.Uri);
            uriBuilder.Path = "/method/auth.refreshToken";
            var qs = HttpUtility.ParseQueryString(uriBuilder.Query);
            qs["device_id"] = "1";
            qs["lang"] = "ru";
            uriBuilder.Query = qs.ToString();
            return ProcessRequest(uriBuilder)["response"] as JObject;
        }

        /// <summary>
        /// Sends funcV as func_v and returns the response object.
        /// </summary>
        public JObject GetUserInfo(int funcV)
        {
            UriBuilder uriBuilder = new UriBuilder(_uriBuilder.Uri);
            uriBuilder.Path = "/method/execute.getUserInfo";
            var qs = HttpUtility.ParseQueryString(uriBuilder.Query);
            qs["func_v"] = funcV.ToString();
            uriBuilder.Query = qs.ToString();
            return ProcessRequest(uriBuilder)["response"] as JObject;
        }

        /// <summary>
        /// Pages through a list. A count of 0 means the first reply's count becomes the target.
        /// Example: count 250 and pages of 100 give offsets 0, 100, 200 and 300 gathered items,
        /// since the loop only stops once the total reaches count. The name parameters let callers
        /// whose reply uses other keys reuse this loop.
        /// </summary>
        private JObject GetAllData(UriBuilder uriBuilder, int count, int offset, string nameParamCount = "count", string nameParamOffset = "offset", string nameItems = "items")
        {
            JObject result = new JObject
            {
                { "count", 0 },
                { "items", new JArray() }
            };

            var queryString = HttpUtility.ParseQueryString(uriBuilder.Query);
            // Added once before the loop with the full count, while offset uses Set so each pass
            // replaces the previous value.
            queryString.Add(nameParamCount, count.ToString());

            while (result["count"].Value<int>() < count)
            {
                queryString.Set(nameParamOffset, offset.ToString());
                // Rebuilding from queryString also drops the sig that the previous ProcessRequest
                // call put on this builder, so each pass is signed afresh.
                uriBuilder.Query = queryString.ToString();

                JObject tmp = ProcessRequest(uriBuilder);
                if (tmp == null) break;

                JObject resultResponse = tmp["response"] as JObject;

                if (count == 0)
                {
                    count = resultResponse["count"].Value<int>();
                }

                // The output always uses "items" and "count" whatever key the reply used.
                JArray response = resultResponse[nameItems] as JArray;
                // A missing or empty page ends the loop even when fewer than count items were
                // gathered.
                if (response == null || response.Count == 0) break;

                for (int i = 0; i < response.Count; i++)
                {
                    (result["items"] as JArray).Add(response[i]);
                }
                result["count"].Replace(result["count"].Value<int>() + response.Count);
                // Advances by the number actually received, not by the requested count.
                offset += response.Count;
            }

            return result;
        }

        /// <summary>
        /// An empty userIds omits user_ids; the response here is an array.
        /// </summary>
        public JArray GetUsers(string userIds)
        {
            UriBuilder uriBuilder = new UriBuilder(_uriBuilder.Uri);
            uriBuilder.Path = "/method/users.get";

            var qs = HttpUtility.ParseQueryString(uriBuilder.Query);
            if (userIds.Length > 0)
                qs.Add("user_ids", userIds);
            uriBuilder.Query = qs.ToString();

            return ProcessRequest(uriBuilder)["response"] as JArray;
        }

        public JArray GetFriends(string userId, string fields, int count, int offset)
        {
            UriBuilder uriBuilder = new UriBuilder(_uriBuilder.Uri);
            uriBuilder.Path = "/method/friends.get";

            var qs = HttpUtility.ParseQueryString(uriBuilder.Query);
            // Empty strings leave the parameter out of the query.
            if (userId.Length > 0)
                qs.Add("user_id", userId);
            if (fields.Length > 0)
                qs.Add("fields", fields);
            uriBuilder.Query = qs.ToString();
            return GetAllData(uriBuilder, count, offset)["items"] as JArray;
        }

        /// <summary>
        /// Asks for 1000 at a time with offset set to the number already collected, stopping when a
        /// call returns an empty array; Merge with default settings appends the new items.
        /// </summary>
        public JArray GetAllFriends(string user_id, string fields)
        {
            int count = 1000;
            int offset = 0;
            JArray response;
            JArray list = new JArray();
            while ((response = GetFriends(user_id, fields, count, offset)).Count != 0)
            {
                list.Merge(response);
                offset = list.Count;
            }
            return list;
        }

        public JArray GetGroups(string user_id, int extended, int count = 1000, int offset = 0)
        {
            UriBuilder uriBuilder = new UriBuilder(_uriBuilder.Uri);
            uriBuilder.Path = "/method/groups.get";
            var qs = HttpUtility.ParseQueryString(uriBuilder.Query);
            if (user_id.Length > 0)
                qs.Add("user_id", user_id);
            // extended is always sent, even when zero.
            qs.Add("extended", extended.ToString());
            uriBuilder.Query = qs.ToString();
            return GetAllData(uriBuilder, count, offset)["items"] as JArray;
        }

        public JArray GetAllGroups(string user_id, int extended)
        {
            int count = 1000;
            int offset = 0;
            JArray response;
            JArray list = new JArray();
            while ((response = GetGroups(user_id, extended, count, offset)).Count != 0)
            {
                list.Merge(response);
                offset = list.Count;
            }
            return list;
        }

        /// <summary>
        /// The default count of 0 fetches every post, using the total from the first reply.
        /// </summary>
        public JArray GetWall(string ownerId, int count = 0, int offset = 0)
        {
            UriBuilder uriBuilder = new UriBuilder(_uriBuilder.Uri);
            uriBuilder.Path = "/method/wall.get";
            var qs = HttpUtility.ParseQueryString(uriBuilder.Query);
            qs.Add("owner_id", ownerId);
            uriBuilder.Query = qs.ToString();
            return GetAllData(uriBuilder, count, offset)["items"] as JArray;
        }

        public JArray GetWallComments(string ownerId, string postId, int count, int offset, bool need_likes)
        {
            UriBuilder uriBuilder = new UriBuilder(_uriBuilder.Uri);
            uriBuilder.Path = "/method/wall.getComments";
            var qs = HttpUtility.ParseQueryString(uriBuilder.Query);
            qs.Add("owner_id", ownerId);
            qs.Add("post_id", postId);
            // Booleans are sent as "1" or "0".
            qs.Add("need_likes", need_likes ? "1" : "0");
            uriBuilder.Query = qs.ToString();
            return GetAllData(uriBuilder, count, offset)["items"] as JArray;
        }

        public JArray GetAudio(string ownerId, string playlistId, bool shuffle, int count = 1000, int offset = 0)
        {
            UriBuilder uriBuilder = new UriBuilder(_uriBuilder.Uri);
            uriBuilder.Path = "/method/audio.get";
            var qs = HttpUtility.ParseQueryString(uriBuilder.Query);
            if (ownerId.Length > 0)
                qs.Add("owner_id", ownerId);
            if (playlistId.Length > 0)
                qs.Add("playlist_id", playlistId);
            // Random.Next gives 0 up to int.MaxValue - 1; a 0 is turned into 1, so the seed sent
            // is never 0.
            if (shuffle)
            {
                Random rnd = new Random();
                int seed = rnd.Next();
                if (seed == 0)
                    seed = 1;
                qs.Add("shuffle_seed", seed.ToString());
            }
            uriBuilder.Query = qs.ToString();
            return GetAllData(uriBuilder, count, offset)["items"] as JArray;
        }

        public JArray AudioSearch(string q, bool searchOwn, bool performerOnly, int count = 300, int offset = 0)
        {
            UriBuilder uriBuilder = new UriBuilder(_uriBuilder.Uri);
            uriBuilder.Path = "/method/audio.search";
            var qs = HttpUtility.ParseQueryString(uriBuilder.Query);
            qs.Add("q", q);
            qs.Add("search_own", searchOwn ? "1" : "0");
            qs.Add("performer_only", performerOnly ? "1" : "0");
            uriBuilder.Query = qs.ToString();
            return GetAllData(uriBuilder, count, offset)["items"] as JArray;
        }

        public int AddAudio(string audioId, string ownerId)
        {
            UriBuilder uriBuilder = new UriBuilder(_uriBuilder.Uri);
            uriBuilder.Path = "/method/audio.add";
            var qs = HttpUtility.ParseQueryString(uriBuilder.Query);
            qs.Add("audio_id", audioId);
            qs.Add("owner_id", ownerId);
            uriBuilder.Query = qs.ToString();
            // The response value is read as an int.
            return ProcessRequest(uriBuilder)["response"].Value<int>();
        }

        public int DeleteAudio(string audioId, string ownerId)
        {
            UriBuilder uriBuilder = new UriBuilder(_uriBuilder.Uri);
            uriBuilder.Path = "/method/audio.delete";
            var qs = HttpUtility.ParseQueryString(uriBuilder.Query);
            qs.Add("audio_id", audioId);
            qs.Add("owner_id", ownerId);
            uriBuilder.Query = qs.ToString();
            return ProcessRequest(uriBuilder)["response"].Value<int>();
        }

        public JArray GetAudioById(string[] audios)
        {
            UriBuilder uriBuilder = new UriBuilder(_uriBuilder.Uri);
            uriBuilder.Path = "/method/audio.getById";
            var qs = HttpUtility.ParseQueryString(uriBuilder.Query);
            // All ids go in one comma-joined audios parameter, so a single request covers the
            // whole array.
            qs.Add("audios", string.Join(",", audios));
            uriBuilder.Query = qs.ToString();
            return ProcessRequest(uriBuilder)["response"] as JArray;
        }

        //--------------Playlists-----------------
        public JArray GetPlaylists(string ownerId, int count = 200, int offset = 0)
        {
            UriBuilder uriBuilder = new UriBuilder(_uriBuilder.Uri);
            uriBuilder.Path = "/method/audio.getPlaylists";
            var qs = HttpUtility.ParseQueryString(uriBuilder.Query);
            qs.Add("owner_id", ownerId);
            uriBuilder.Query = qs.ToString();
            return GetAllData(uriBuilder, count, offset)["items"] as JArray;
        }

        public JArray GetPlaylist(string ownerId, string id, int count = 200, int offset = 0)
        {
            UriBuilder uriBuilder = new UriBuilder(_uriBuilder.Uri);
            uriBuilder.Path = "/method/execute.getPlaylist";
            var qs = HttpUtility.ParseQueryString(uriBuilder.Query);
            qs.Add("owner_id", ownerId);
            qs.Add("id", id);
            uriBuilder.Query = qs.ToString();
            // This reply pages with audio_count and audio_offset and lists items under audios.
            return GetAllData(uriBuilder, count, offset, "audio_count", "audio_offset", "audios")["items"] as JArray;
        }

        //----------Recommendations---------------
        public JArray GetRecommendations(int count = 200, int offset = 0)
        {
            UriBuilder uriBuilder = new UriBuilder(_uriBuilder.Uri);
            uriBuilder.Path = "/method/audio.getRecommendations";
            var qs = HttpUtility.ParseQueryString(uriBuilder.Query);
            // Parsing and writing back the query leaves only the base parameters.
            uriBuilder.Query = qs.ToString();
            return GetAllData(uriBuilder, count, offset)["items"] as JArray;
        }

        //----------Popular---------------
        public JArray AudioGetCatalog(int count = 15)
        {
            // Counts above 15 are capped to 15; paging always starts at offset 0.
            if (count > 15) count = 15;
            UriBuilder uriBuilder = new UriBuilder(_uriBuilder.Uri);
            uriBuilder.Path = "/method/audio.getCatalog";
            var qs = HttpUtility.ParseQueryString(uriBuilder.Query);
            uriBuilder.Query = qs.ToString();
            return GetAllData(uriBuilder, count, 0)["items"] as JArray;
        }
    }
}
