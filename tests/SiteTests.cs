using System;
using EPiServer;
using EPiServer.Core;
using Xunit;

namespace Dorvatix.WebParts.Providers.Tests
{
    public class SiteFixture : IDisposable
    {
        public SiteFixture()
        {
            Site = Site.Start();
        }

        public Site Site { get; private set; }

        public void Dispose()
        {
        }
    }

    public class LoadTests : IClassFixture<SiteFixture>
    {
        private readonly Site _site;

        public LoadTests(SiteFixture fixture)
        {
            _site = fixture.Site;
        }

        [Fact]
        public void PageOpensWithTheLayoutStoredInItsProperty()
        {
            var visitor = new Browser(_site);
            visitor.Get("/Templates/WebPartsPage.aspx?id=1");

            Assert.Equal(new[] { "wp100:TextPart" }, visitor.Zone("Left"));
            Assert.Equal(new[] { "wp200:LinkPart" }, visitor.Zone("Right"));
            Assert.Contains("<p class=\"Highlight\">Welcome</p>", visitor.Html);
            Assert.Contains("href=\"/Templates/WebPartsPage.aspx?id=2&amp;epslanguage=en\">Page without layout property</a>", visitor.Html);
        }
    }
}
