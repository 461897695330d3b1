/*
 * Calls a REST API on the host in AppData.ApiServerAddress and turns its JSON answers into model
 * objects. Each endpoint method builds an HTTPS URL, joins a query string from
 * GetCredentialsUriParameters and, for some endpoints, GetUriParameters, sends it through
 * HttpCall.Get, and deserializes the body. GetServerConfig differs: it fetches a given URL
 * unchanged and returns the raw text. Every method catches exceptions, logs them and returns null.
 * A 401 body is always logged at debug level; for authentication, remote address, update info and
 * data usage it is also deserialized and returned, so the caller sees the server's reply.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using NLog;
using Newtonsoft.Json;
using BelreVan.Model;
using BelreVan.Util;

namespace BelreVan.Service
{
    class DravirioAPI
    {
        /// <summary>
        /// Sent as the p field to the authentication and shadow proxy endpoints.
        /// </summary>
        const int WindowsPlatformId = 5;

        static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Used for the single-object responses, while the two list responses are parsed with
        /// default settings. JSON members the model lacks are skipped, and JSON nulls leave the
        /// model property at its default instead of being assigned.
        /// </summary>
        static readonly JsonSerializerSettings JsonSerializerSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore
        };

        /// <summary>
        /// Produces the 'email=...&amp;password=...' pair with no leading ampersand, so it has to
        /// be the first part of any query string it is joined with.
        /// </summary>
        static string GetCredentialsUriParameters(string email, string password)
        {
            // Only the WinHash.Ntlm result goes into the query, never the password as passed in.
            password = WinHash.Ntlm(password);
            // A null email becomes an empty value instead of reaching EscapeDataString.
            return "email=" + Uri.EscapeDataString(email ?? string.Empty) + "&password=" + password;
        }

        /// <summary>
        /// Uses reflection to turn each public property of an anonymous object into
        /// '&amp;name=value'. For example, new { v = "1.2", p = 5 } gives '&amp;v=1.2&amp;p=5', and
        /// a null value gives '&amp;v=' with nothing after it. Values are added as given, so
        /// callers escape any that need it.
        /// </summary>
        static string GetUriParameters(object parametersObject)
        {
            string parameters = string.Empty;

            var param = parametersObject.GetType().GetProperties();

            foreach (PropertyInfo p in param)
            {
                parameters += "&";
                parameters += p.Name;
                parameters += "=";
                parameters += p.GetValue(parametersObject)?.ToString();
            }

            return parameters;
        }

        public static async Task<Authentication> GetAuthentication(string email, string password)
        {
            try
            {
                var url = "https://" + AppData.ApiServerAddress + "/RESTF-1.0.3/rest/api/authentication";
                // The credentials pair comes first and the v, é and p fields follow, each with its
                // own leading ampersand; the device id is escaped before it is added.
                var requestParameters = GetCredentialsUriParameters(email, password) +
                    GetUriParameters(new
                    {
                        v = Versioning.GetAppVersion(),
                        é = Uri.EscapeUriString(Versioning.GetDeviceId()),
                        p = WindowsPlatformId
                    });

                // HttpCall.Get does not throw on transport errors. It returns 503 or 500 instead,
                // and those statuses fall through both branches below to the null return.
                var response = await HttpCall.Get(url, requestParameters);

                if (response.IsSuccessStatusCode)
                {
                    var res = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return JsonConvert.DeserializeObject<Authentication>(res, JsonSerializerSettings);
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // The 401 body is still parsed, so a non-null result can come from a rejected
                    // login as well as from a successful one.
                    var res = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Logger.Debug(res);
                    return JsonConvert.DeserializeObject<Authentication>(res, JsonSerializerSettings);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            // Reached on any status other than success or 401, and after any caught exception,
            // such as a JSON parse failure.
            return null;
        }

        public static async Task<List<ShadowServer>> GetShadowServerList(string email, string password)
        {
            try
            {
                var url = "https://" + AppData.ApiServerAddress + "/RESTF-1.0.3/rest/api/shadow_proxy";
                // This request sends v and p but no device id.
                var requestParameters = GetCredentialsUriParameters(email, password) + GetUriParameters(new
                {
                    v = Versioning.GetAppVersion(),
                    p = WindowsPlatformId
                });

                var response = await HttpCall.Get(url, requestParameters);

                if (response.IsSuccessStatusCode)
                {
                    var res = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Parsed without the shared serializer settings.
                    return JsonConvert.DeserializeObject<List<ShadowServer>>(res);
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // Here a 401 is only logged and the method returns null, unlike
                    // GetAuthentication.
                    var res = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Logger.Debug(res);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return null;
        }


        public static async Task<List<Server>> GetServerList(string email, string password)
        {
            try
            {
                var url = "https://" + AppData.ApiServerAddress + "/RESTF-1.0.3/rest/api/servers";
                // Only the credentials are sent, with no version or platform fields.
                var requestParameters = GetCredentialsUriParameters(email, password);

                var response = await HttpCall.Get(url, requestParameters);

                if (response.IsSuccessStatusCode)
                {
                    var res = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return JsonConvert.DeserializeObject<List<Server>>(res);
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    var res = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Logger.Debug(res);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return null;
        }

        public static async Task<string> GetServerConfig(string configFileUrl)
        {
            try
            {
                // Passing null parameters makes HttpCall.Get request configFileUrl exactly as
                // given, with no credentials added.
                var response = await HttpCall.Get(configFileUrl, null);

                if (response.IsSuccessStatusCode)
                {
                    // Returns the body text without parsing it.
                    return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    var res = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Logger.Debug(res);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return null;
        }

        public static async Task<RemoteAddress> GetRemoteAddress(string email, string password)
        {
            try
            {
                var url = "https://" + AppData.ApiServerAddress + "/RESTF-1.0.3/rest/api/remote_address";
                var requestParameters = GetCredentialsUriParameters(email, password);

                var response = await HttpCall.Get(url, requestParameters);

                if (response.IsSuccessStatusCode)
                {
                    var res = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return JsonConvert.DeserializeObject<RemoteAddress>(res, JsonSerializerSettings);
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // As in GetAuthentication, a 401 body is parsed and returned, so null here
                    // means a transport, status or parse failure.
                    var res = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Logger.Debug(res);
                    return JsonConvert.DeserializeObject<RemoteAddress>(res, JsonSerializerSettings);
                }

            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return null;
        }


        public static async Task<UpdateInfo> GetUpdateInfo(string email, string password, string platform, string version)
        {
            try
            {
                var url = "https://" + AppData.ApiServerAddress + "/RESTF-1.0.3/rest/api/check_updates";
                // The platform and version arguments go out as pkg and ver after the credentials,
                // without escaping.
                var requestParameters = GetCredentialsUriParameters(email, password) +
                    GetUriParameters(new
                    {
                        pkg = platform,
                        ver = version
                    });

                var response = await HttpCall.Get(url, requestParameters);

                if (response.IsSuccessStatusCode)
                {
                    var res = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return JsonConvert.DeserializeObject<UpdateInfo>(res, JsonSerializerSettings);
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    var res = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Logger.Debug(res);
                    return JsonConvert.DeserializeObject<UpdateInfo>(res, JsonSerializerSettings);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return null;
        }

        public static async Task<DataUsage> GetDataUsage(string email, string password)
        {
            try
            {
                var url = "https://" + AppData.ApiServerAddress + "/RESTF-1.0.3/rest/api/data_usage";
                var requestParameters = GetCredentialsUriParameters(email, password);

                var response = await HttpCall.Get(url, requestParameters);

                if (response.IsSuccessStatusCode)
                {
                    var res = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return JsonConvert.DeserializeObject<DataUsage>(res, JsonSerializerSettings);
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // A 401 yields a parsed DataUsage from the error body, not null.
                    var res = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Logger.Debug(res);
                    return JsonConvert.DeserializeObject<DataUsage>(res, JsonSerializerSettings);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return null;
        }
    }
}
