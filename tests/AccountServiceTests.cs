/*
 * Checks AccountService's sign-in call against canned HTTP replies, with no network: each
 * service's HttpClient runs on Handler, which answers from a lambda. One test asserts the method,
 * path and exact JSON body sent and the name and ticket read back. The other asserts that rate
 * limiting, a server refusal and a plain-HTTP base each come out as InvalidOperationException with
 * their message.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Ralvalia;
using Xunit;

public sealed class AccountServiceTests
{
    /// <summary>
    /// apiBase defaults to HTTPS, so only the plain-HTTP refusal case changes it.
    /// </summary>
    static AccountService Service(Func<HttpRequestMessage, HttpResponseMessage> answer, string apiBase = "https://accounts.test") =>
        new AccountService(new HttpClient(new Handler(answer)), new LauncherConfiguration { apiBase = apiBase });

    static HttpResponseMessage Reply(HttpStatusCode status, string json) =>
        new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    [Theory]
    [InlineData(false, "/auth/login")]
    [InlineData(true, "/auth/register")]
    public void PostsTheCredentialsAndReturnsTheTicket(bool register, string path)
    {
        string posted = null;
        var reply = Service(request =>
        {
            Assert.Equal(HttpMethod.Post, request.Method);
            Assert.Equal(path, request.RequestUri.AbsolutePath);
            posted = request.Content.ReadAsStringAsync().Result;
            return Reply(HttpStatusCode.OK, "{\"ok\":true,\"name\":\"pilot\",\"ticket\":\"t-1\"}");
        }).Authenticate("pilot", "secret123", register, CancellationToken.None).Result;
        // The body must match exactly, field order included.
        Assert.Equal("{\"name\":\"pilot\",\"password\":\"secret123\"}", posted);
        Assert.Equal("t-1", reply.ticket);
        Assert.Equal("pilot", reply.name);
    }

    [Theory]
    [InlineData("https://accounts.test", 429, "{}", "Prea multe încercări. Așteaptă un minut.")]
    [InlineData("https://accounts.test", 401, "{\"ok\":false,\"error\":\"Nume sau parolă greșită.\"}", "Nume sau parolă greșită.")]
    [InlineData("http://accounts.test", 200, "{}", "Autentificarea necesită HTTPS.")]
    public void RefusalsGiveTheirMessage(string apiBase, int status, string json, string message)
    {
        // Reading Result wraps the task's failure in an AggregateException, hence InnerException.
        var error = Assert.Throws<AggregateException>(() => Service(_ => Reply((HttpStatusCode)status, json), apiBase)
            .Authenticate("pilot", "secret123", false, CancellationToken.None).Result).InnerException;
        Assert.IsType<InvalidOperationException>(error);
        Assert.Equal(message, error.Message);
    }
}
