/*
 * Checks how EdUrl parses a link: it lowercases the protocol and builds the open request from
 * berater, mandant and the date as dd.MM.yyyy, leaving out url and debug. It also checks the
 * message for a bad date and where the JNLP URL comes from.
 */
using System.Linq;
using Xunit;

namespace velteren
{
    public class EdUrlTests
    {
        [Fact]
        public void OpenRequestHasTheLinksOwnParametersAndTheDateAsDdMmYyyy()
        {
            // The upper-case scheme and the extra url and debug parameters check that only the
            // three request parameters pass.
            var edUrl = new EdUrl("EDREWE://open?berater=1&mandant=2&wirtschaftsjahr=1.1.2024&url=http://localhost/x.jnlp&debug=1");

            Assert.Equal("edrewe", edUrl.GetProtocol());
            Assert.True(edUrl.isStartingOk);
            var open = edUrl.GetOpenUrlForApp();
            Assert.StartsWith("/open?", open);
            Assert.Equal(new[] { "berater=1", "mandant=2", "wirtschaftsjahr=01.01.2024" },
                open.Substring("/open?".Length).Split('&').OrderBy(p => p));
            Assert.True(EdUrl.IsOpenUrlForAppValid(open));
        }

        [Fact]
        public void MalformedDateIsRefusedWithItsMessage()
        {
            var edUrl = new EdUrl("edrewe://open?berater=1&wirtschaftsjahr=2024-01-01");

            Assert.False(edUrl.isStartingOk);
            Assert.Equal("Malformed 'wirtschaftsjahr' date '2024-01-01' - is not 'dd.MM.yyyy'.", Assert.Single(edUrl.errorMessages));
        }

        [Theory]
        [InlineData("edrewe://")]
        [InlineData("edrewe://open")]
        public void LinkWithoutParametersHasNoOpenRequest(string link)
        {
            // Neither a bare scheme nor "open" without '?' yields a valid request.
            Assert.False(EdUrl.IsOpenUrlForAppValid(new EdUrl(link).GetOpenUrlForApp()));
        }

        [Fact]
        public void JnlpUrlComesFromTheLinkOrTheSetting()
        {
            // Without url the setting's default applies; with url, that value wins.
            Assert.Equal("http://localhost/edlohn.jnlp", new EdUrl("edlohn://open?berater=1").GetJnlpUrl("edlohn"));
            Assert.Equal("http://host/app.jnlp", new EdUrl("edlohn://open?berater=1&url=http://host/app.jnlp").GetJnlpUrl("edlohn"));
        }
    }
}
