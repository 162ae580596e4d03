/*
 * Posts a name and password as JSON to a login or registration endpoint and turns the reply into
 * an AuthReply. A missing ticket, a failed request or an unexpected reply becomes an
 * InvalidOperationException whose message the caller can show. The same applies when the URL isn't
 * HTTPS, when the server returns 429, or when the body is over 8192 characters.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Ralvalia
{
    [Serializable]
    public sealed class AuthReply
    {
        public bool ok;
        public string name;
        public string ticket;
        public string error;
    }

    [Serializable]
    sealed class Credentials { public string name, password; }

    public sealed class AccountService
    {
        readonly HttpClient http;
        readonly LauncherConfiguration config;
        public AccountService(HttpClient client, LauncherConfiguration configuration)
        { http = client; config = configuration; }

        public async Task<AuthReply> Authenticate(string name, string password, bool register, CancellationToken token)
        {
            var endpoint = new Uri(new Uri(config.apiBase), register ? "/auth/register" : "/auth/login");
            if (endpoint.Scheme != "https") throw new InvalidOperationException("Autentificarea necesită HTTPS.");
            using var content = new StringContent(JsonUtility.ToJson(new Credentials {
                name = name, password = password }), Encoding.UTF8, "application/json");
            using var response = await http.PostAsync(endpoint, content, token);
            if ((int)response.StatusCode == 429) throw new InvalidOperationException("Prea multe încercări. Așteaptă un minut.");
            var text = await response.Content.ReadAsStringAsync();
            // The whole body has already been read, so this cap limits what is parsed rather than
            // what is downloaded.
            if (text.Length > 8192) throw new InvalidOperationException("Răspuns invalid de la server.");
            var reply = JsonUtility.FromJson<AuthReply>(text);
            // A failing status, ok false or an empty ticket are each rejected. The server's error
            // field becomes the message when it is non-null, otherwise the generic text is used.
            if (!response.IsSuccessStatusCode || reply == null || !reply.ok ||
                string.IsNullOrEmpty(reply.ticket))
                throw new InvalidOperationException(reply?.error ?? "Autentificare nereușită.");
            return reply;
        }
    }
}
